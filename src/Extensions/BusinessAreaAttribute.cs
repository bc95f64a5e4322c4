/*
 * Marks a class, but not classes derived from it, with a business area name given at construction.
 */
using System;

namespace Sap.Plc.Common.Utilities.Extensions
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class BusinessAreaAttribute : Attribute
    {
        public string Name { get; }

        public BusinessAreaAttribute(string name)
        {
            Name = name;
        }
    }
}

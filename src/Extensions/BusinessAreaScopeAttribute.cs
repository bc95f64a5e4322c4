/*
 * Tags an interface with a scope name; Inherited is false, so types inheriting from the interface
 * do not pick up the tag.
 */
using System;

namespace Sap.Plc.Common.Utilities.Extensions
{
    [AttributeUsage(AttributeTargets.Interface, Inherited = false)]
    public sealed class BusinessAreaScopeAttribute : Attribute
    {
        public string Name { get; }

        public BusinessAreaScopeAttribute(string name)
        {
            Name = name;
        }
    }
}

/*
 * Attaches a string to an enum member or other field; EnumExtension.ToValue reads it back.
 */
using System;

namespace Sap.Plc.Common.Utilities.Extensions
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ValueAttribute : Attribute
    {
        public string Value { get; }

        public ValueAttribute(string value)
        {
            Value = value;
        }
    }
}

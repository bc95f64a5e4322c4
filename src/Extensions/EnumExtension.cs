/*
 * Converts enum values to text in several casings, splits a flags value into the members it
 * contains, and reads the string attached to a member by ValueAttribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class EnumExtension
    {
        public static string ToStringUpperCase(this Enum value)
        {
            return value.ToString().ToUpperInvariant();
        }

        public static string ToStringLowerCase(this Enum value)
        {
            return value.ToString().ToLowerInvariant();
        }

        public static string ToStringInitialLowerCase(this Enum value)
        {
            var memberName = value.ToString();
            // Lowers only the first character, so a member named ReadOnly becomes readOnly and the
            // rest keeps its casing.
            return memberName.Substring(0, 1).ToLowerInvariant() + memberName.Substring(1);
        }

        public static IEnumerable<Enum> GetFlags(this Enum input)
        {
            foreach (Enum value in Enum.GetValues(input.GetType()))
            {
                // HasFlag with a zero member is true for every input, so a member whose hash code
                // is zero, as a zero-valued member's is, is returned only when the input's is too;
                // with A=1, B=2, None=0, input A|B yields A and B, and input None yields only
                // None.
                if (value.GetHashCode() == 0)
                {
                    if (input.GetHashCode() == value.GetHashCode())
                    {
                        yield return value;
                    }
                }
                else if (input.HasFlag(value))
                {
                    yield return value;
                }
            }
        }

        public static string ToValue(this Enum value)
        {
            // Finds the enum field named after the member and returns its ValueAttribute text, or
            // an empty string when that field carries no such attribute.
            return (value.GetType().GetField(Enum.GetName(value.GetType(), value))
                .GetCustomAttribute(typeof(ValueAttribute)) as ValueAttribute)?.Value ?? string.Empty;
        }
    }
}

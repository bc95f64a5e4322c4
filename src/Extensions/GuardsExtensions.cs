/*
 * Argument guards that throw ArgumentNullException or ArgumentException when a value is null,
 * blank or an empty sequence, so callers can validate in one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sap.Plc.Common.Utilities.Extensions
{
    public static class GuardsExtensions
    {
        public static void ThrowIfNull<T>(this T obj, string parameterName)
        {
            // For non-nullable value types this comparison is never true, so the guard never
            // throws for them.
            if (obj == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        public static T ThrowIfNull<T>(this T obj)
        {
            // No name is passed, so the type's ToString text stands in as the parameter name in
            // the exception.
            obj.ThrowIfNull(typeof(T).ToString());
            return obj;
        }

        public static void ThrowIfNullOrWhiteSpace(this string source, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                throw new ArgumentException($"Value cannot be null or empty.{Environment.NewLine}Parameter name: {propertyName}");
            }
        }

        public static void ThrowIfNullOrEmpty<T>(this IEnumerable<T> source, string propertyName)
        {
            // Any() pulls at most one element, so a lazy sequence is started but not fully
            // enumerated.
            if (source == null || !source.Any())
            {
                throw new ArgumentException($"The list cannot be null or empty.{Environment.NewLine}Parameter name: {propertyName}");
            }
        }
    }
}

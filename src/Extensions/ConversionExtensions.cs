/*
 * Turns an arbitrary object into a member of a given enum type. A string matches a member by its
 * name, and a primitive number or another enum matches by its numeric value. Members are checked
 * in the order that GetEnumValues returns them. The first member that matches is returned.
 */
using System;
using System.Reflection;

namespace Coinage.Extensions;

internal static class ConversionExtensions
{
    public static object ToEnum(this object source, Type enumType, bool ignoreCase = true)
    {
        // Null input gives null rather than an exception.
        if (source == null) return null;

        foreach (object value in enumType.GetTypeInfo().GetEnumValues())
        {
            // With ignoreCase true the name is compared ignoring case, and an exact-case match is
            // accepted in both modes.
            if (source is string && (ignoreCase && ((string)source).Equals(value.ToString(),
                                  StringComparison.OrdinalIgnoreCase) ||
                              ((string)source).Equals(value.ToString())))
            {
                return value;

            }

            // Numbers are compared as Int64, so an int 2, a byte 2 or a long 2 all match the
            // member whose value is 2.
            if ((source.GetType().IsPrimitive && Convert.ToInt64(source) == Convert.ToInt64(value)) ||
                (source is Enum && (int)source == (int)value))
            {
                return value;
            }

        }

        // Reached only when no member matched by name or by value.
        throw new InvalidOperationException("conversion failed because the input did not match any enum values");
    }

    public static T ToEnum<T>(this object source, bool ignoreCase = true)
    {
        return (T)source.ToEnum(typeof(T), ignoreCase);
    }
}

/*
 * Attaches display text to enum fields and reads it back by reflection, falling back to the
 * member's name when no text is attached.
 */
using System;
using System.Reflection;

namespace HSUtils
{
    // Text that describes an enum member, read back with ToStringValue().
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public static class StringValueExtensions
    {
        public static string ToStringValue(this Enum value)
        {
            // For a value with no single named field, such as a flag combination or an undefined
            // number, GetField returns null and ToString's text is returned.
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<StringValueAttribute>()?.Value ?? value.ToString();
        }
    }
}

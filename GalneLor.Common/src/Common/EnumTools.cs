/*
 * Extension that returns the text of an enum value's Description attribute, or the value's own
 * name when it has no such attribute.
 */
using System;
using System.ComponentModel;

namespace GalneLor.Common
{
    public static class EnumTools
    {
        public static string GetDescription(this Enum value)
        {
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            return value.ToString();
        }
    }
}

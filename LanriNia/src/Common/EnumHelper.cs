/*
 * Extension method that returns the text of an enum value's DescriptionAttribute, looked up on the
 * field named by the value. When that field has no such attribute, it returns the value's name
 * instead.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;

namespace LanriNia.Common
{
    internal static class EnumHelper
    {
        public static string GetDescription(this Enum value)
        {
            DescriptionAttribute[] attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }
            return value.ToString();
        }
    }
}

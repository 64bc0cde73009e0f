/*
 * Parses a string into the enum member of that name; Enum.Parse is case-sensitive and throws on
 * null or unknown text.
 */
using System;

namespace SYS_Tools
{
    public static class EnumHelper
    {

        /// <summary>
        /// 将字符串类型转为枚举
        /// </summary>
        public static T ToEnum<T>(this string str)
        {
            return (T)Enum.Parse(typeof(T), str);
        }

    }
}

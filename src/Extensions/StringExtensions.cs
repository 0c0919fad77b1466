/*
 * Thin extension wrappers over framework string calls: URL unescaping, an emptiness test and
 * splitting into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EInvoiceTools.Extensions
{
    public static class StringExtensions
    {
        public static string DecodeUrl(this string value)
        {
            return Uri.UnescapeDataString(value);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Empty entries are kept, so "a,,b" split on ',' gives three items, the middle one empty.
        /// </summary>
        public static List<string> ConvertToList(this string value, char separator)
        {
            return value.Split(separator).ToList();
        }
    }
}

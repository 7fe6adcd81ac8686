/*
 * String helpers that replace only the first match of a substring and turn underscore-separated
 * names into PascalCase.
 */
using System;
using System.Globalization;

namespace Renlelix
{
    internal static class StringExtensionMethods
    {
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            // IndexOf(string) compares by current culture; when search is absent, the text comes
            // back unchanged.
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// Camelize("example_method_name")
        /// => "ExampleMethodName"
        /// </summary>
        public static string Camelize(this string text)
        {
            // Lowercasing first lets ToTitleCase capitalize each word by current-culture rules.
            return CultureInfo
                .CurrentCulture
                .TextInfo
                .ToTitleCase(text.ToLower())
                .Replace("_", String.Empty);
        }
    }
}

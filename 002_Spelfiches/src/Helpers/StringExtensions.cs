/*
 * Extension that upper-cases only the first character of a string, keeps the rest unchanged, and
 * returns an empty string for null or empty input.
 */
using System;
using Xamarin.Forms;
using Spelfiches.Controls;
using System.Linq;

namespace Spelfiches.Helpers
{
    public static class StringExtensions
    {
        public static string Capitalize(this string input)
        {
            if (string.IsNullOrEmpty(input))
               return string.Empty;

            char firstChar = input.First();
            return firstChar.ToString().ToUpper() + input.Substring(1);
        }
    }
}

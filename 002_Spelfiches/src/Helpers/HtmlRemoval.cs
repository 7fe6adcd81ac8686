using System.Net;
using System.Text.RegularExpressions;

namespace Spelfiches.Helpers
{
    /// <summary>
    /// Turns the simple HTML of a game's description into plain text.
    /// </summary>
    public static class HtmlRemoval
    {
        static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// All tags dropped, entities decoded: "&lt;p&gt;A &amp;amp; B&lt;/p&gt;" gives "A &amp; B".
        /// </summary>
        public static string StripTags(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            return WebUtility.HtmlDecode(Tags.Replace(html, string.Empty)).Trim();
        }

        /// <summary>
        /// Keeps the text's shape: a line break for &lt;br&gt;, a blank line after each paragraph,
        /// a bullet for each list item.
        /// </summary>
        public static string SimpleFormatting(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            var text = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</p\s*>", "\n\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<li[^>]*>", " • ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</li\s*>", "\n", RegexOptions.IgnoreCase);
            return StripTags(text);
        }
    }
}

/*
 * Turns server HTML snippets into one line of plain text: line breaks become spaces, tags are
 * dropped, entities are decoded and whitespace is collapsed.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace LormeMex.Core.Text
{
    public static class HtmlText
    {
        private static readonly Regex LineBreakTag = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AnyTag = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);

        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            // Line breaks become spaces before the other tags are dropped, so "a<br/>b" gives "a
            // b" and not "ab".
            var withoutLineBreakTags = LineBreakTag.Replace(html, " ");
            var withoutTags = AnyTag.Replace(withoutLineBreakTags, string.Empty);
            // Decoding after stripping keeps "&lt;b&gt;" as literal text. For example,
            // "Hola<br>mundo &amp; más" ends as "Hola mundo & más".
            var decoded = WebUtility.HtmlDecode(withoutTags);
            // Any run of spaces, tabs or newlines becomes one space and the ends are trimmed, so
            // input made only of tags ends as an empty string.
            return Whitespace.Replace(decoded, " ").Trim();
        }
    }
}

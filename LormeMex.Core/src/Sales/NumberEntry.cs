/*
 * Normalizes typed bet numbers: commas become dots and every other non-digit is dropped, so
 * "12,345;6" becomes "12.3456".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LormeMex.Core.Sales
{
    public static class NumberEntry
    {
        private static readonly Regex NotDigitOrDot = new Regex("[^0-9.]", RegexOptions.Compiled);

        public static string Sanitize(string? text)
        {
            return NotDigitOrDot.Replace((text ?? string.Empty).Replace(',', '.'), string.Empty);
        }

        public static IReadOnlyList<string> PlayableNumbers(string? text)
        {
            // Only tokens of terminal or triple length survive, and duplicates are kept, so a
            // number typed twice reaches the ticket twice.
            return Sanitize(text).Split('.').Where(item => item.Length is PlayGenerators.TerminalLength or PlayGenerators.TripleLength).ToList();
        }
    }
}

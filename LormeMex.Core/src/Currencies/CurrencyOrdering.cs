/*
 * Orders currencies by a fixed preference list and picks a default one. A code's rank is its
 * position in PreferredOrder, ignoring case. Codes not in that list all share one rank after the
 * listed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeMex.Core.Currencies
{
    public static class CurrencyOrdering
    {
        public const string DefaultCurrencyCode = "VES";

        private static readonly string[] PreferredOrder = { "VES", "USD", "COP", "BRL" };

        public static List<Currency> Sort(IEnumerable<Currency> currencies)
        {
            return SortBy(currencies, currency => currency.Code);
        }

        public static List<T> SortBy<T>(IEnumerable<T> items, Func<T, string> codeOf)
        {
            // Original position breaks ties, so unlisted codes keep their input order. For
            // example, EUR, usd, GBP, VES sorts to VES, usd, EUR, GBP.
            return items
                .Select((item, position) => new { item, position })
                .OrderBy(entry => RankOf(codeOf(entry.item)))
                .ThenBy(entry => entry.position)
                .Select(entry => entry.item)
                .ToList();
        }

        public static Currency PickDefault(IReadOnlyList<Currency> currencies)
        {
            // Falls back to the first currency when none has the default code, and returns null
            // for an empty list.
            return currencies.FirstOrDefault(currency =>
                       string.Equals(currency.Code, DefaultCurrencyCode, StringComparison.OrdinalIgnoreCase))
                   ?? currencies.FirstOrDefault();
        }

        private static int RankOf(string code)
        {
            var index = Array.FindIndex(PreferredOrder, preferred =>
                string.Equals(preferred, code, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? PreferredOrder.Length : index;
        }
    }
}

/*
 * Maps a currency code to its display name after uppercasing it. Unknown codes come back
 * unchanged, so "usd" gives "DOLARES" and "EUR" stays "EUR".
 */
using System.Collections.Generic;

namespace LormeMex.Core.Currencies
{
    public static class CurrencyNames
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "VES", "BOLIVARES" },
            { "USD", "DOLARES" },
            { "COP", "PESOS" },
            { "BRL", "REALES" }
        };

        public static string DisplayName(string code)
        {
            return Names.TryGetValue(code.ToUpperInvariant(), out var name) ? name : code;
        }
    }
}

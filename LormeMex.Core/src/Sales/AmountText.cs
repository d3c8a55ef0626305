/*
 * Converts between decimal amounts and invariant-culture text. Parse reads typed or received
 * amounts without throwing, and the formatters always use a dot as decimal separator whatever the
 * machine culture.
 */
using System;
using System.Globalization;

namespace LormeMex.Core.Sales
{
    public static class AmountText
    {
        /// <summary>Parses an amount with either a dot or a comma as decimal separator.</summary>
        public static decimal Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0m;
            }
            // Commas become dots, so "12,50" and " 12.50 " both parse as 12.50. Text that still
            // does not parse gives 0, just like null or blank input.
            var normalized = text.Trim().Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0m;
        }

        public static string Fixed2(this decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Grouped2(decimal amount)
        {
            return amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Shortest invariant form of an amount.</summary>
        public static string Plain(this decimal amount)
        {
            // Keeps up to twelve decimals and drops trailing zeros: 12.50 gives "12.5" and 12.00
            // gives "12".
            return amount.ToString("0.############", CultureInfo.InvariantCulture);
        }
    }
}

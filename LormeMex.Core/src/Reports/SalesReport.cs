/*
 * Holds the two sales reports the server returns and lays each out as text. One is a summary per
 * currency; the other breaks each currency down by product. The summary totals add animals,
 * terminal, triple and parley. In the breakdown, a product of modality 3 or above counts only its
 * terminal figures. SalesReportText.Summary skips currencies without sales, and Detailed skips
 * currencies with no products. Each detailed currency ends with totals summed over its products.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LormeMex.Core.Sales;

namespace LormeMex.Core.Reports
{
    /// <summary>
    /// Ventas consolidadas por moneda: how much was sold, with its commission,
    /// split between the triple lottery and the animals.
    /// </summary>
    public sealed class SalesSummaryReport
    {
        public List<CurrencySalesSummary> Data { get; set; } = new List<CurrencySalesSummary>();
    }

    public sealed class CurrencySalesSummary
    {
        public string Currency { get; set; } = string.Empty;

        public SalesTotals Data { get; set; } = new SalesTotals();
    }

    public sealed class SalesTotals
    {
        public decimal SalesAni { get; set; }

        public decimal ComiAni { get; set; }

        public decimal SalesTp { get; set; }

        public decimal ComiTp { get; set; }

        public decimal SalesTm { get; set; }

        public decimal ComiTm { get; set; }

        public decimal SalesParley { get; set; }

        public decimal ComiParley { get; set; }

        /// <summary>
        /// Animals, terminal, triple and parley together.
        /// </summary>
        public decimal TotalSales
        {
            // Parley is part of this total, but Summary prints no parley row. With terminal 10,
            // triple 20, animal 5 and parley 3, the printed Total is 38 while the rows shown add
            // up to 35.
            get { return SalesAni + SalesTm + SalesTp + SalesParley; }
        }

        public decimal TotalCommission
        {
            get { return ComiAni + ComiTm + ComiTp + ComiParley; }
        }

        public bool HasSales
        {
            // Summary skips a currency whose four sales are all zero, whatever its commission.
            get { return SalesTp != 0 || SalesTm != 0 || SalesAni != 0 || SalesParley != 0; }
        }
    }

    /// <summary>
    /// Ventas por producto y modalidad por moneda.
    /// </summary>
    public sealed class SalesDetailReport
    {
        public List<CurrencyProductSales> Data { get; set; } = new List<CurrencyProductSales>();
    }

    public sealed class CurrencyProductSales
    {
        public string Currency { get; set; } = string.Empty;

        public List<ProductSales> Data { get; set; } = new List<ProductSales>();

        public decimal TotalSales
        {
            // Sums each product's own total, so the triple figures of animals are left out here
            // too.
            get { return Data.Sum(product => product.TotalSales); }
        }

        public decimal TotalCommission
        {
            get { return Data.Sum(product => product.TotalCommission); }
        }
    }

    public sealed class ProductSales
    {
        public string Name { get; set; } = string.Empty;

        public int Modality { get; set; }

        public decimal SalesTp { get; set; }

        public decimal SalesTm { get; set; }

        public decimal ComiTp { get; set; }

        public decimal ComiTm { get; set; }

        /// <summary>
        /// The animals count only their terminal sales and commission.
        /// </summary>
        public bool IsAnimal
        {
            get { return Modality >= 3; }
        }

        public decimal TotalSales
        {
            // An animal with SalesTm 50 and SalesTp 20 totals 50; a lottery with the same figures
            // totals 70.
            get { return SalesTm + (IsAnimal ? 0 : SalesTp); }
        }

        public decimal TotalCommission
        {
            get { return ComiTm + (IsAnimal ? 0 : ComiTp); }
        }
    }

    /// <summary>
    /// Lays the summary and the detailed sales reports out as text.
    /// </summary>
    public static class SalesReportText
    {
        private const string SummaryRule = "------------------------------------------";
        private const string DetailRule = "----------------------------------------";
        /// <summary>
        /// Type labels are padded to 9 columns and amounts right-aligned in 10, which matches the
        /// Detailed header "Tipo     |    Ventas".
        /// </summary>
        private const int TypeWidth = 9;
        private const int AmountWidth = 10;

        public static string Summary(IEnumerable<CurrencySalesSummary> currencies)
        {
            var text = new StringBuilder();
            foreach (CurrencySalesSummary item in currencies)
            {
                SalesTotals totals = item.Data;
                if (!totals.HasSales) continue;

                text.Append(item.Currency).Append('\n');
                text.Append("Tipo     | Ventas | Comisión\n");
                text.Append(SummaryRule).Append('\n');
                // These rows use fixed spacing, not padding, so the columns line up only while the
                // amounts have the same width.
                text.Append("Terminal   " + AmountText.Fixed2(totals.SalesTm) + " | " + AmountText.Fixed2(totals.ComiTm) + "\n");
                text.Append("Triple     " + AmountText.Fixed2(totals.SalesTp) + " | " + AmountText.Fixed2(totals.ComiTp) + "\n");
                text.Append("Animal     " + AmountText.Fixed2(totals.SalesAni) + " | " + AmountText.Fixed2(totals.ComiAni) + "\n");
                text.Append("Total      " + AmountText.Fixed2(totals.TotalSales) + " | " + AmountText.Fixed2(totals.TotalCommission) + "\n");
                text.Append(SummaryRule).Append('\n');
            }
            return text.ToString();
        }

        public static string Detailed(IEnumerable<CurrencyProductSales> currencies)
        {
            var text = new StringBuilder();
            foreach (CurrencyProductSales currency in currencies)
            {
                if (currency.Data.Count == 0) continue;

                text.Append(currency.Currency).Append('\n');
                foreach (ProductSales product in currency.Data)
                {
                    text.Append(product.Name).Append('\n');
                    text.Append("Tipo     |    Ventas| Comisión\n");
                    text.Append(DetailRule).Append('\n');
                    // An animal gets a single row labelled Animal with its terminal figures, and a
                    // lottery adds Triple and Total rows.
                    AppendRow(text, product.IsAnimal ? "Animal" : "Terminal", product.SalesTm, product.ComiTm);
                    if (!product.IsAnimal)
                    {
                        AppendRow(text, "Triple", product.SalesTp, product.ComiTp);
                        AppendRow(text, "Total", product.TotalSales, product.TotalCommission);
                    }
                    text.Append(DetailRule).Append('\n');
                }
                // These footers add up the product totals, so they equal the lotteries' Total rows
                // plus the animals' single rows.
                text.Append("Total ventas: ").Append(AmountText.Plain(currency.TotalSales)).Append('\n');
                text.Append("Total comisiones: ").Append(AmountText.Plain(currency.TotalCommission)).Append('\n');
                text.Append(DetailRule).Append('\n');
            }
            return text.ToString();
        }

        private static void AppendRow(StringBuilder text, string type, decimal sales, decimal commission)
        {
            // PadRight and PadLeft never shorten a value, so a label over 9 or an amount over 10
            // characters pushes the later columns right.
            text.Append(type.PadRight(TypeWidth))
                .Append('|')
                .Append(AmountText.Plain(sales).PadLeft(AmountWidth))
                .Append('|')
                .Append(AmountText.Plain(commission).PadLeft(AmountWidth))
                .Append('\n');
        }
    }
}

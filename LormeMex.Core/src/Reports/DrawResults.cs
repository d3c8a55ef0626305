using System.Collections.Generic;
using System.Linq;
using System.Text;
using LormeMex.Core.Text;

namespace LormeMex.Core.Reports
{
    /// <summary>
    /// The results of a date, grouped by lottery.
    /// </summary>
    public sealed class DrawResults
    {
        public string Time { get; set; }

        public List<ResultProduct> Data { get; set; } = new List<ResultProduct>();
    }

    public sealed class ResultProduct
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public int Modality { get; set; }

        public List<ResultRaffle> Raffles { get; set; } = new List<ResultRaffle>();

        public bool IsAnimal
        {
            // Modality 3 and above is an animal game, the same rule SalesReport and ReplenishLine
            // use.
            get { return Modality >= 3; }
        }
    }

    public sealed class ResultRaffle
    {
        public string Number { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Wildcard { get; set; }

        public int? Order { get; set; }

        /// <summary>
        /// The number with its wildcard letter, such as "09-U".
        /// </summary>
        public string Label
        {
            // A null or empty wildcard gives the bare number. Otherwise the letter is upper-cased,
            // so "09" with "u" gives "09-U".
            get { return Number + (string.IsNullOrEmpty(Wildcard) ? string.Empty : "-" + Wildcard.ToUpperInvariant()); }
        }
    }

    /// <summary>
    /// Lays out the drawn numbers of a date as text.
    /// </summary>
    public static class ResultsText
    {
        /// <summary>
        /// The products in the order they are printed: when shown in columns the lotteries
        /// come first and the animals last, otherwise the server's order is kept.
        /// </summary>
        public static IEnumerable<ResultProduct> OrderForPrinting(IReadOnlyList<ResultProduct> products, bool showInColumns)
        {
            // The same list is returned, so the server's order is kept.
            if (!showInColumns) return products;

            // Where preserves order, so products keep their server order within each group.
            return products.Where(product => !product.IsAnimal)
                .Concat(products.Where(product => product.IsAnimal));
        }

        public static string Build(DrawResults results, DateTime date, bool showInColumns)
        {
            var text = new StringBuilder();
            text.Append(SpanishDate.Long(date)).Append('\n');
            text.Append("Hora de Impresion: ").Append(results.Time).Append('\n');

            // The date and print time are still printed before the empty message.
            if (results.Data.Count == 0)
            {
                return text.Append("No hay resultados para esta fecha\n").ToString();
            }

            foreach (ResultProduct product in OrderForPrinting(results.Data, showInColumns))
            {
                text.Append(product.Name).Append('\n');
                foreach (ResultRaffle raffle in product.Raffles)
                {
                    text.Append(' ').Append(raffle.Name).Append(" - ").Append(raffle.Label).Append('\n');
                }
                text.Append('\n');
            }
            return text.ToString();
        }
    }
}

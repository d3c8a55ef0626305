using System.Collections.Generic;
using System.Linq;
using LormeMex.Core.Tickets;

namespace LormeMex.Core.Reports
{
    /// <summary>
    /// Spanish names of the ticket statuses the API answers in.
    /// </summary>
    public static class TicketStatusNames
    {
        /// <summary>
        /// These are the raw API values and also the keys of Names.
        /// </summary>
        public const string Paid = "paid";
        public const string Winner = "winner";
        public const string Pending = "pending";
        public const string Annulled = "annulled";
        public const string Deleted = "deleted";

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { Pending, "Pendiente" },
            { "completed", "Completada" },
            { Annulled, "Anulado" },
            { Deleted, "Eliminada" },
            { "loser", "Perdedor" },
            { Winner, "Ganador" },
            { Paid, "Pagado" },
            { "partial_winner", "Ganador/Parcial" }
        };

        public static string For(string status)
        {
            // A null status prints as an empty string.
            if (status == null) return string.Empty;
            string name;
            // Unknown statuses are returned as they are. The lookup uses the default
            // case-sensitive comparer, so "Paid" is not translated.
            return Names.TryGetValue(status, out name) ? name : status;
        }
    }

    /// <summary>
    /// A ticket returned by the winners report.
    /// </summary>
    public sealed class WinnerTicket
    {
        public long Id { get; set; }

        public string CreatedAt { get; set; }

        public int CurrencyId { get; set; }

        public string Status { get; set; }

        public List<TicketDetailLine> TicketsLotteryDetails { get; set; } = new List<TicketDetailLine>();

        /// <summary>
        /// Sum of the amounts won on all the plays of the ticket.
        /// </summary>
        public decimal TotalWin
        {
            // Plays with no win amount count as zero, and a ticket without details totals 0.
            get { return TicketsLotteryDetails.Sum(detail => detail.WinAmount ?? 0); }
        }
    }
}

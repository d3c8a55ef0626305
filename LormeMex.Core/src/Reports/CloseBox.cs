/*
 * Turns a close-box report from the server, plus the money the operator counted per currency, into
 * a 31-column text summary. CloseBoxText.Build writes a centered header and the period, then one
 * block per currency in the order of report.Data, looking up that currency's CloseBoxCash and
 * using zeros when none was counted. After the blocks come the paid tickets, the costs and the
 * money sent for all currencies together. The printed closing balance is not the server's Balance
 * as it stands but CloseBoxCash.Balance, which nets the counted money against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeMex.Core.Currencies;
using LormeMex.Core.Sales;
using LormeMex.Core.Text;

namespace LormeMex.Core.Reports
{
    /// <summary>
    /// What the box counted for one currency: physical cash and the mobile or card total.
    /// </summary>
    public sealed class CloseBoxCash
    {
        /// <summary>
        /// Bolivares are paid by mobile payment, dollars by Zelle.
        /// </summary>
        public const string MobilePaymentCurrency = "VES";
        public const string ZelleCurrency = "USD";

        public decimal Cash { get; set; }

        /// <summary>
        /// The mobile-payment or Zelle total. It is printed only for VES and USD, but Balance adds
        /// it for any currency.
        /// </summary>
        public decimal Extra { get; set; }

        /// <summary>
        /// The name of the extra payment column, which depends on the currency.
        /// </summary>
        public static string ExtraLabel(string currency)
        {
            // Any currency other than these two has no extra column, so callers get null for it.
            switch (currency)
            {
                case MobilePaymentCurrency: return "Pag/M";
                case ZelleCurrency: return "Zelle";
                default: return null;
            }
        }

        /// <summary>
        /// The closing balance once the counted money is taken into account, rounded to two decimals.
        /// </summary>
        public static decimal Balance(decimal balance, CloseBoxCash cash)
        {
            decimal counted = cash.Cash + cash.Extra;
            // A negative balance moves toward zero by the counted amount, and a positive one is
            // reduced by it. With 30 cash and 20 extra, a balance of 100 gives 50 and a balance of
            // -100 gives -50.
            decimal result = balance < 0 ? balance + counted : balance - counted;
            // AwayFromZero turns 12.345 into 12.35 and -12.345 into -12.35, where the default
            // banker's rounding would give 12.34.
            return Math.Round(result, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// The summary of one cash register (caja) for a period, i.e. the "Cuadre de caja".
    /// </summary>
    public sealed class CloseBoxReport
    {
        public string Name { get; set; }

        public string User { get; set; }

        /// <summary>
        /// ReportsService.CloseBoxAsync replaces this with a list sorted by currency before the
        /// text is built.
        /// </summary>
        public List<CloseBoxCurrency> Data { get; set; } = new List<CloseBoxCurrency>();
    }

    public sealed class CloseBoxCurrency
    {
        public int CurrencyId { get; set; }

        public string Currency { get; set; } = string.Empty;

        public decimal SalesNow { get; set; }

        public decimal Sales { get; set; }

        public decimal SalesAni { get; set; }

        public decimal SalesTp { get; set; }

        public decimal Win { get; set; }

        public decimal Comi { get; set; }

        public decimal ComiAni { get; set; }

        public decimal ComiTp { get; set; }

        public decimal Paid { get; set; }

        public decimal BillsSum { get; set; }

        public decimal SendMoneySum { get; set; }

        /// <summary>
        /// The server's balance before the counted money; the text prints CloseBoxCash.Balance of
        /// it, not this value directly.
        /// </summary>
        public decimal Balance { get; set; }

        public List<CloseBoxEntry> Bills { get; set; } = new List<CloseBoxEntry>();

        public List<CloseBoxEntry> SendMoney { get; set; } = new List<CloseBoxEntry>();

        public List<PaidTicket> TicketsPaid { get; set; } = new List<PaidTicket>();
    }

    /// <summary>
    /// A cost or money that was sent, with the concept that explains it.
    /// </summary>
    public sealed class CloseBoxEntry
    {
        public string Detail { get; set; } = string.Empty;

        public decimal Amount { get; set; }

        public string Currency { get; set; } = string.Empty;
    }

    public sealed class PaidTicket
    {
        public long TicketsLotteryId { get; set; }

        public decimal WinAmount { get; set; }
    }

    /// <summary>
    /// Formats the close-box summary as plain text, 31 characters wide.
    /// </summary>
    public static class CloseBoxText
    {
        private const int LineWidth = 31;
        private static readonly string Rule = new string('-', LineWidth);

        public static string Build(CloseBoxReport report, DateTime from, DateTime to,
                                   ModalityFilter filter, IReadOnlyDictionary<string, CloseBoxCash> cashByCurrency)
        {
            var text = new System.Text.StringBuilder();
            // Null names become empty because AppendCentered reads value.Length.
            AppendCentered(text, report.Name ?? string.Empty);
            AppendCentered(text, report.User ?? string.Empty);
            AppendCentered(text, "Resumen de Cuadre");
            string modality = filter.Label();
            // Label returns null for the unfiltered case, so no modality line is printed then.
            if (modality != null) AppendCentered(text, "(" + modality + ")");

            text.Append(Rule).Append('\n');
            text.Append("Desde: ").Append(SpanishDate.Short(from)).Append('\n');
            text.Append("Hasta: ").Append(SpanishDate.Short(to)).Append('\n');
            text.Append(Rule).Append('\n');

            foreach (CloseBoxCurrency item in report.Data)
            {
                CloseBoxCash cash;
                // The lookup is by currency code. A currency with nothing counted prints zero cash
                // and its server balance, rounded.
                if (!cashByCurrency.TryGetValue(item.Currency, out cash))
                {
                    cash = new CloseBoxCash();
                }
                AppendCurrency(text, item, filter, cash);
            }

            text.Append("Tickets Pagados\n").Append(Rule).Append('\n');
            // Paid tickets of all currencies go under one heading, each tagged with its own
            // currency. The heading is printed even when there are none.
            foreach (CloseBoxCurrency item in report.Data)
            {
                foreach (PaidTicket ticket in item.TicketsPaid)
                {
                    text.Append(string.Format("Ticket ID: {0}, {1} {2}\n",
                        ticket.TicketsLotteryId, AmountText.Fixed2(ticket.WinAmount), item.Currency));
                }
            }

            // This sum adds amounts in different currencies only to decide whether the section
            // appears. If the sums come to zero or less, the section is left out even when it has
            // entries.
            if (report.Data.Sum(item => item.BillsSum) > 0)
            {
                text.Append("Gastos\n").Append(Rule).Append('\n');
                AppendEntries(text, report.Data.SelectMany(item => item.Bills));
            }

            if (report.Data.Sum(item => item.SendMoneySum) > 0)
            {
                text.Append(Rule).Append("\nEnvios de dinero\n").Append(Rule).Append('\n');
                AppendEntries(text, report.Data.SelectMany(item => item.SendMoney));
            }

            return text.ToString();
        }

        private static void AppendCurrency(System.Text.StringBuilder text, CloseBoxCurrency item,
                                           ModalityFilter filter, CloseBoxCash cash)
        {
            text.Append("Moneda: ").Append(item.Currency).Append('\n');

            // The animal lines are hidden under the lotteries filter and the lottery lines under
            // the animals filter; any other filter shows both.
            if (filter != ModalityFilter.Lotteries)
            {
                AppendAmount(text, "Ventas/Ani", item.SalesAni);
                AppendAmount(text, "Comi/Ani", item.ComiAni);
            }
            if (filter != ModalityFilter.Animals)
            {
                AppendAmount(text, "Ventas/Lot", item.SalesTp);
                AppendAmount(text, "Comi/lot", item.ComiTp);
            }
            AppendAmount(text, "Ventas/Gral", item.Sales);
            AppendAmount(text, "Premios", item.Win);
            AppendAmount(text, "Comision", item.Comi);
            AppendAmount(text, "Gastos", item.BillsSum);
            AppendAmount(text, "Envios", item.SendMoneySum);

            // The extra amount gets a currency-specific label, and only these two currencies show
            // it.
            if (item.Currency == CloseBoxCash.MobilePaymentCurrency) AppendAmount(text, "Pago Movil", cash.Extra);
            if (item.Currency == CloseBoxCash.ZelleCurrency) AppendAmount(text, "Zelle", cash.Extra);

            AppendAmount(text, "Monto en Caja", cash.Cash);
            AppendAmount(text, "Saldo", CloseBoxCash.Balance(item.Balance, cash));
            text.Append(Rule).Append('\n');
        }

        private static void AppendEntries(System.Text.StringBuilder text, IEnumerable<CloseBoxEntry> entries)
        {
            foreach (CloseBoxEntry entry in entries)
            {
                text.Append(entry.Detail + ", " + AmountText.Fixed2(entry.Amount) + " " + entry.Currency + "\n");
            }
        }

        private static void AppendAmount(System.Text.StringBuilder text, string label, decimal amount)
        {
            text.Append(label).Append(": ").Append(AmountText.Fixed2(amount)).Append('\n');
        }

        private static void AppendCentered(System.Text.StringBuilder text, string value)
        {
            // The left padding is half the free space, rounded down: a 17-character value gets
            // (31-17)/2 = 7 spaces. A value longer than 31 gets none and is not cut.
            text.Append(new string(' ', Math.Max(0, (LineWidth - value.Length) / 2))).Append(value).Append('\n');
        }
    }
}

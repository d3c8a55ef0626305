/*
 * Holds per-currency betting minimums taken from the session. For picks the first bet entry and
 * the first ticket entry whose currency id matches, and falls back to zero, which SalesTicket
 * treats as no minimum for line amounts.
 */
using System.Linq;
using LormeMex.Core.Currencies;
using LormeMex.Core.Session;

namespace LormeMex.Core.Sales
{
    public sealed class BetMinimums
    {
        public BetMinimums(decimal minLottery, decimal minAnimal, decimal minTicket, string currencyCode)
        {
            MinLottery = minLottery;
            MinAnimal = minAnimal;
            MinTicket = minTicket;
            CurrencyCode = currencyCode;
        }

        public decimal MinLottery { get; }
        public decimal MinAnimal { get; }
        public decimal MinTicket { get; }
        public string CurrencyCode { get; }

        public static BetMinimums For(UserSession session, Currency currency)
        {
            var bet = session.MinimumBets.FirstOrDefault(item => item.CurrencyId == currency.Id);
            var ticket = session.MinimumTickets.FirstOrDefault(item => item.CurrencyId == currency.Id);
            return new BetMinimums(bet?.MinLottery ?? 0, bet?.MinAnimal ?? 0, ticket?.Amount ?? 0, currency.Code);
        }

        /// <summary>
        /// Modalities below 3 use the lottery minimum and 3 and above the animal minimum, which
        /// matches TicketLine.IsAnimal.
        /// </summary>
        public decimal MinimumFor(int modality) => modality < 3 ? MinLottery : MinAnimal;
    }
}

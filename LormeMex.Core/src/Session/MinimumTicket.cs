using LormeMex.Core.Currencies;
using Newtonsoft.Json;

namespace LormeMex.Core.Session
{
    /// <summary>Minimum ticket amount of a structure for one currency.</summary>
    public sealed class MinimumTicket
    {
        public int CurrencyId { get; set; }

        /// <summary>
        /// Null when the server sends no minimum for this currency.
        /// </summary>
        public decimal? Amount { get; set; }
    }
}

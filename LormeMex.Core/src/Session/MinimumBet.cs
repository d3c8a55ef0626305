using Newtonsoft.Json;

namespace LormeMex.Core.Session
{
    /// <summary>Minimum bet amounts of a structure for one currency.</summary>
    public sealed class MinimumBet
    {
        public int CurrencyId { get; set; }

        /// <summary>
        /// Null when the server sends no minimum for that kind of bet.
        /// </summary>
        public decimal? MinLottery { get; set; }

        public decimal? MinAnimal { get; set; }
    }
}

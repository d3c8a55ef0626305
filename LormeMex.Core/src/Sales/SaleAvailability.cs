/*
 * Per-line availability from a limited sale, matched to TicketLine.Index.
 */
using Newtonsoft.Json;

namespace LormeMex.Core.Sales
{
    public sealed class SaleAvailability
    {
        [JsonProperty("i")] public int Index { get; set; }
        [JsonProperty("m")] public decimal Available { get; set; }
    }
}

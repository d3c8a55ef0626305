/*
 * Holds one bill's fields, plus the response shape that pairs a status message with a bill list.
 */
namespace LormeMex.Core.Bills
{
    public sealed class Bill
    {
        public long Id { get; set; }

        public string Detail { get; set; } = string.Empty;

        public decimal Amount { get; set; }

        public int CurrencyId { get; set; }
    }

    public sealed class BillsResponse
    {
        public string Msg { get; set; }

        public List<Bill> Bills { get; set; }
    }
}

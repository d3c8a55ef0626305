/*
 * Immutable outcome of a sale submission. As SubmitAsync fills it, TicketId and TicketText are set
 * for completed and limited sales and Message for in-progress ones, and a null availability
 * becomes an empty list.
 */
using System.Collections.Generic;

namespace LormeMex.Core.Sales
{
    public sealed class SaleResult
    {
        public SaleResult(
            SaleOutcome outcome,
            long? ticketId = null,
            string? ticketText = null,
            IReadOnlyList<SaleAvailability>? availability = null,
            string? message = null)
        {
            Outcome = outcome;
            TicketId = ticketId;
            TicketText = ticketText;
            Availability = availability ?? new List<SaleAvailability>();
            Message = message;
        }

        public SaleOutcome Outcome { get; }
        public long? TicketId { get; }
        public string? TicketText { get; }
        public IReadOnlyList<SaleAvailability> Availability { get; }
        public string? Message { get; }
    }
}

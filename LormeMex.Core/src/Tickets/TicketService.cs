/*
 * Wraps the ticket endpoints used at the terminal: reprinting the last sale, voiding and paying
 * tickets, listing a day's sold or deleted tickets, and reading ticket details. Voiding and paying
 * take two steps. A Find call looks the ticket up and returns a candidate holding the server's id
 * and serial, and DeleteAsync or PayAsync sends that candidate back to confirm. Ticket text
 * arrives compressed and goes through ZlibBase64, and an empty text is reported as an
 * invalid-response API error. The session supplies the structure and station ids where a request
 * needs them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using LormeMex.Core.Compression;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using Newtonsoft.Json;

namespace LormeMex.Core.Tickets
{
    /// <summary>
    /// Result of the deletion lookup: the server's id and serial plus the decompressed ticket text,
    /// handed unchanged to DeleteAsync.
    /// </summary>
    public sealed class DeletionCandidate
    {
        public DeletionCandidate(long ticketId, string serial, string text)
        {
            TicketId = ticketId;
            Serial = serial;
            Text = text;
        }

        public long TicketId { get; }
        public string Serial { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Result of the payment lookup. PayAsync sends back only TicketId and Serial; the prize values
    /// are there for display.
    /// </summary>
    public sealed class PaymentCandidate
    {
        public PaymentCandidate(long ticketId, string serial, decimal winAmount, string currency, string winDetail)
        {
            TicketId = ticketId;
            Serial = serial;
            WinAmount = winAmount;
            Currency = currency;
            WinDetail = winDetail;
        }

        public long TicketId { get; }
        public string Serial { get; }
        public decimal WinAmount { get; }
        public string Currency { get; }
        public string WinDetail { get; }
    }

    /// <summary>
    /// One line of a ticket as returned by the replenish endpoint; Number and RaffleName start
    /// empty rather than null.
    /// </summary>
    public sealed class TicketDetailLine
    {
        public long Id { get; set; }
        public long TicketsLotteryId { get; set; }
        public int RaffleId { get; set; }
        public string RaffleName { get; set; } = string.Empty;
        public string Wildcard { get; set; }
        public string Number { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int Modality { get; set; }
        public string NumberName { get; set; }
        public string WildcardName { get; set; }
        public decimal? WinAmount { get; set; }
        public string Status { get; set; }
        public int? ProductId { get; set; }
        public int? ProductModality { get; set; }
    }

    /// <summary>
    /// Data carries the last-sale text and Details the detail text, both compressed.
    /// </summary>
    public sealed class CompressedTicketResponse
    {
        public string Data { get; set; }
        public string Details { get; set; }
    }

    public sealed class TicketLookupResponse
    {
        public string Msg { get; set; }
        public string Data { get; set; }
        public long TicketId { get; set; }
        public string Serial { get; set; }
        public string WinDetail { get; set; }
        public decimal WinAmount { get; set; }
        public string Currency { get; set; }
    }

    public sealed class TicketListResponse
    {
        public List<TicketSummary> Tickets { get; set; }
    }

    public sealed class TicketSummary
    {
        public long Id { get; set; }
        public string Currency { get; set; } = string.Empty;
        public decimal Amount { get; set; }
    }

    public sealed class TicketService
    {
        /// <summary>
        /// Both list kinds use the same endpoint; this typeTicket value selects the sold or the
        /// deleted list.
        /// </summary>
        private const string SoldTicketsType = "get_tickets_sales";
        private const string DeletedTicketsType = "get_tickets_deleted";
        private const string OkMessage = "OK";

        private readonly PriroriaApiClient client;

        public TicketService(PriroriaApiClient client)
        {
            this.client = client;
        }

        /// <summary>Decompressed text of the last sold ticket.</summary>
        public async Task<string> LastTicketAsync(UserSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            // structureId and station identify the terminal whose last sale is wanted.
            var response = await client.PostAsync<CompressedTicketResponse>(
                "api/v1/sales/last_ticket",
                new { structureId = session.StructureId, station = session.UserId },
                cancellationToken).ConfigureAwait(false);
            return Decompress(response.Data, "last_ticket");
        }

        /// <summary>Finds a sold ticket by id and serial.</summary>
        public async Task<DeletionCandidate> FindForDeletionAsync(UserSession session, string ticketId, string serial, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The ticket id is sent as the entered string; the lookup returns it as a number.
            var lookup = await client.PostAsync<TicketLookupResponse>(
                "api/v1/tickets/eliminar_ticket",
                new { ticketId = ticketId, serial = serial, structureId = session.StructureId },
                cancellationToken).ConfigureAwait(false);
            // When the server omits the serial, the one the user entered is kept.
            return new DeletionCandidate(lookup.TicketId, lookup.Serial ?? serial, Decompress(lookup.Data, "eliminar_ticket"));
        }

        /// <summary>Voids the ticket.  Returns null on success, otherwise Spanish text.</summary>
        public async Task<string> DeleteAsync(DeletionCandidate candidate, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await client.PostAsync<StatusResponse>(
                "api/v1/sales/confirm_eliminar_ticket",
                new { ticketId = candidate.TicketId, serial = candidate.Serial },
                cancellationToken).ConfigureAwait(false);
            // Only "OK", in any letter case, counts as success and gives null. Any other message
            // is returned as it is, and a missing message becomes the default Spanish error.
            return string.Equals(response.Msg, OkMessage, StringComparison.OrdinalIgnoreCase)
                ? null
                : response.Msg ?? "Error al eliminar el ticket";
        }

        public async Task<PaymentCandidate> FindForPaymentAsync(UserSession session, string ticketId, string serial, CancellationToken cancellationToken = default(CancellationToken))
        {
            var lookup = await client.PostAsync<TicketLookupResponse>(
                "api/v1/tickets/pagar_ticket",
                new { structureId = session.StructureId, ticketId = ticketId, serial = serial },
                cancellationToken).ConfigureAwait(false);
            // A missing serial falls back to the typed one, and a missing currency or prize detail
            // becomes an empty string, so the candidate holds no null text.
            return new PaymentCandidate(lookup.TicketId, lookup.Serial ?? serial, lookup.WinAmount, lookup.Currency ?? string.Empty, lookup.WinDetail ?? string.Empty);
        }

        public Task PayAsync(PaymentCandidate candidate, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns the client's task directly; no response body is read.
            return client.PostAsync(
                "api/v1/tickets/confir_pagar_ticket",
                new { ticketId = candidate.TicketId, serial = candidate.Serial },
                cancellationToken);
        }

        /// <summary>Sold or deleted tickets of a sale date.</summary>
        public async Task<IReadOnlyList<TicketSummary>> ListAsync(UserSession session, TicketListKind kind, DateTime date, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await client.PostAsync<TicketListResponse>(
                "api/v1/get_tickets_sales",
                new
                {
                    typeTicket = kind == TicketListKind.Sold ? SoldTicketsType : DeletedTicketsType,
                    date = ApiDate.Format(date),
                    structureId = session.StructureId,
                    station = session.UserId
                },
                cancellationToken).ConfigureAwait(false);
            // A response without a tickets list gives an empty list rather than null.
            return response.Tickets ?? new List<TicketSummary>();
        }

        public async Task<string> DetailAsync(long ticketId, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await client.PostAsync<CompressedTicketResponse>(
                "api/v1/get_ticket_detail",
                new { ticketId = ticketId },
                cancellationToken).ConfigureAwait(false);
            return Decompress(response.Details, "get_ticket_detail");
        }

        public async Task<IReadOnlyList<TicketDetailLine>> ReplenishLinesAsync(string ticketId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The only GET in this service: the ticket id travels as the ticket_id query value,
            // and the JSON array is returned as it is.
            return await client.GetAsync<List<TicketDetailLine>>(
                "api/v1/tickets/reponer_ticket",
                new Dictionary<string, string> { { "ticket_id", ticketId } },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The endpoint name only labels the error message.
        /// </summary>
        private static string Decompress(string compressed, string endpoint)
        {
            // Null and empty text both throw, so an empty answer surfaces as an InvalidResponse
            // error instead of an empty ticket.
            if (string.IsNullOrEmpty(compressed))
            {
                throw new PriroriaApiException(
                    PriroriaErrorKind.InvalidResponse,
                    "PRIRORIA " + endpoint + " answered without ticket text");
            }
            return ZlibBase64.Decompress(compressed);
        }
    }
}

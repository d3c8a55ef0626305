/*
 * Sends a ticket's bets to the sales API and turns the reply into a SaleResult, and offers confirm
 * and reverse calls that take the ticket id a completed or limited sale returned. SubmitAsync
 * compresses the bets built by BuildBets, posts them with the caller's request id, and switches on
 * the reply code. BuildBets is also the output that SaleRequest puts into its signature.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using LormeMex.Core.Compression;
using LormeMex.Core.Currencies;
using LormeMex.Core.Session;
using Newtonsoft.Json;

namespace LormeMex.Core.Sales
{
    public sealed class SalesService
    {
        private readonly PriroriaApiClient client;

        public SalesService(PriroriaApiClient client) => this.client = client;

        public async Task<SaleResult> SubmitAsync(
            SalesTicket ticket,
            UserSession session,
            Currency currency,
            string requestId,
            CancellationToken cancellationToken = default)
        {
            // The bets are serialized as JSON, zlib-compressed and base64-encoded, with compress
            // set so the server decodes them; station carries the session's user id.
            var body = new
            {
                requestId,
                structureId = session.StructureId,
                station = session.UserId,
                bets = ZlibBase64.Compress(JsonConvert.SerializeObject(BuildBets(ticket))),
                compress = true,
                currencyId = currency.Id
            };
            var response = await client.PostAsync<NewSaleResponse>("api/v1/sales/new_sales", body, cancellationToken).ConfigureAwait(false);
            // Any reply code other than the four named constants, including null, maps to
            // NotProcessed.
            switch (response.Cmd)
            {
                case CompletedCode:
                    return new SaleResult(SaleOutcome.Completed, RequireTicketId(response), ReadTicketText(response));
                case LimitedCode:
                    // A limited sale still has a ticket. Negados holds the compressed per-line
                    // availability, and a null deserialization result becomes an empty list.
                    var availability = JsonConvert.DeserializeObject<List<SaleAvailability>>(ZlibBase64.Decompress(response.Negados ?? string.Empty))
                        ?? new List<SaleAvailability>();
                    return new SaleResult(SaleOutcome.Limited, RequireTicketId(response), ReadTicketText(response), availability);
                case NoneAvailableCode:
                    return new SaleResult(SaleOutcome.NoneAvailable);
                case InProgressCode:
                    return new SaleResult(SaleOutcome.InProgress, message: response.Msg);
                default:
                    return new SaleResult(SaleOutcome.NotProcessed);
            }
        }

        /// <summary>
        /// Returns null when Status equals ConfirmedStatus ignoring case, and otherwise the
        /// server's Msg or a fixed fallback message.
        /// </summary>
        public async Task<string?> ConfirmAsync(long ticketId, CancellationToken cancellationToken = default)
        {
            var status = await client.PostAsync<StatusResponse>(
                "api/v1/sales/confirm_sale",
                new { ticketId },
                cancellationToken).ConfigureAwait(false);
            return string.Equals(status.Status, ConfirmedStatus, StringComparison.OrdinalIgnoreCase)
                ? null
                : status.Msg ?? "No se pudo confirmar la jugada.";
        }

        /// <summary>
        /// The reply's Status is not examined here.
        /// </summary>
        public Task ReverseAsync(long ticketId, CancellationToken cancellationToken = default) =>
            client.PostAsync<StatusResponse>(
                "api/v1/sales/reverse_sale",
                new { ticketId },
                cancellationToken);

        /// <summary>
        /// The short keys are the wire format. Because SaleRequest signs this same output, changing
        /// a key, a value or the line order changes the request id.
        /// </summary>
        public static IReadOnlyList<Dictionary<string, object?>> BuildBets(
            SalesTicket ticket)
        {
            return ticket.Lines.Select(line => new Dictionary<string, object?>
            {
                ["i"] = line.Index,
                ["c"] = line.RaffleId,
                ["n"] = line.Number,
                ["s"] = line.WildcardId,
                ["m"] = line.Amount,
                ["md"] = line.Modality
            }).ToList();
        }

        /// <summary>
        /// Completed and limited replies must carry Nt; without it an InvalidResponse exception is
        /// thrown.
        /// </summary>
        private static long RequireTicketId(NewSaleResponse response) =>
            response.Nt ?? throw new PriroriaApiException(
                PriroriaErrorKind.InvalidResponse,
                "Sale response " + response.Cmd + " without ticket id");

        /// <summary>
        /// The header, body and footer are decompressed separately and joined; a null or empty part
        /// adds nothing.
        /// </summary>
        private static string? ReadTicketText(NewSaleResponse response)
        {
            static string Decode(string? compressed) =>
                string.IsNullOrEmpty(compressed) ? string.Empty : ZlibBase64.Decompress(compressed!);

            return Decode(response.Cabeza) + Decode(response.Cuerpo) + Decode(response.Pie);
        }

        private const string CompletedCode = "C10";
        private const string LimitedCode = "C11";
        private const string NoneAvailableCode = "C12";
        private const string InProgressCode = "C15";
        private const string ConfirmedStatus = "OK";
    }
}

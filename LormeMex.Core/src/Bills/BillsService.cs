/*
 * Lists, adds and removes bills for the session's structure and user through the API client. Every
 * call sends the session's StructureId, and its UserId as "station". Listing uses a GET query and
 * changes use POST bodies. Add and remove return the whole bill list from the response. Both pass
 * through RequireOk, which turns a non-OK message or a missing list into an exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using LormeMex.Core.Session;

namespace LormeMex.Core.Bills
{
    public sealed class BillsService
    {
        public const int MaxDescriptionLength = 20;
        private const string OkMessage = "OK";

        private readonly PriroriaApiClient client;

        public BillsService(PriroriaApiClient client)
        {
            this.client = client;
        }

        public async Task<IReadOnlyList<Bill>> ListAsync(
            UserSession session,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new Dictionary<string, string>
            {
                ["structure_id"] = session.StructureId.ToString(CultureInfo.InvariantCulture),
                ["station"] = session.UserId.ToString(CultureInfo.InvariantCulture)
            };
            var response = await client
                .GetAsync<BillsResponse>("api/v1/bills", query, cancellationToken)
                .ConfigureAwait(false);
            // A missing list from the list endpoint yields an empty list rather than an error,
            // unlike add and remove.
            return response.Bills ?? new List<Bill>();
        }

        public async Task<IReadOnlyList<Bill>> AddAsync(
            UserSession session,
            string description,
            decimal amount,
            int currencyId,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var body = new
            {
                description = description,
                amount = amount,
                currency = currencyId,
                structureId = session.StructureId,
                station = session.UserId
            };
            var response = await client
                .PostAsync<BillsResponse>("api/v1/add_bills", body, cancellationToken)
                .ConfigureAwait(false);
            // Returns the bill list the server reports after the add, not just the new bill.
            return RequireOk(response, "add_bills");
        }

        public async Task<IReadOnlyList<Bill>> RemoveAsync(
            UserSession session,
            long billId,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var body = new
            {
                id = billId,
                structureId = session.StructureId,
                station = session.UserId
            };
            var response = await client
                .PostAsync<BillsResponse>("api/v1/bills/remove", body, cancellationToken)
                .ConfigureAwait(false);
            // As with add, the caller gets the remaining list from the server instead of removing
            // the bill locally.
            return RequireOk(response, "bills/remove");
        }

        private static IReadOnlyList<Bill> RequireOk(BillsResponse response, string endpoint)
        {
            // Msg must equal "OK" ignoring case, so "ok" passes. A null Msg fails, and so does an
            // OK message with a null list. The exception is tagged ServerError, which
            // UserErrorMessages maps to its generic server-error text.
            if (!string.Equals(response.Msg, OkMessage, StringComparison.OrdinalIgnoreCase)
                || response.Bills == null)
            {
                throw new PriroriaApiException(
                    PriroriaErrorKind.ServerError,
                    "CENTI " + endpoint + " answered " + response.Msg,
                    serverMessage: response.Msg);
            }
            return response.Bills;
        }
    }
}

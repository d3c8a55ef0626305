/*
 * Builds the request body for each report endpoint and posts it through the shared API client,
 * returning the deserialized answer. Dates pass through ApiDate.Format, and the session supplies
 * the structure id and the station. Both sales reports share the body built by SalesBody. Only the
 * close-box answer is changed after it arrives: its per-currency data is sorted with
 * CurrencyOrdering before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using LormeMex.Core.Currencies;
using LormeMex.Core.Session;

namespace LormeMex.Core.Reports
{
    /// <summary>
    /// The report endpoints: winning tickets, lottery results, sales and the close-box summary.
    /// </summary>
    public sealed class ReportsService
    {
        private readonly PriroriaApiClient client;

        public ReportsService(PriroriaApiClient client)
        {
            this.client = client;
        }

        public async Task<IReadOnlyList<WinnerTicket>> WinnersAsync(
            UserSession session, DateTime date, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The station field carries the session's user id, as in every session-based body
            // here.
            var body = new
            {
                date = ApiDate.Format(date),
                structureId = session.StructureId,
                station = session.UserId
            };

            // This call is awaited so that the List result can be returned as an IReadOnlyList.
            // The other methods hand back the client's task directly.
            return await client.PostAsync<List<WinnerTicket>>("api/v1/reports/tickets_winners", body, cancellationToken).ConfigureAwait(false);
        }

        public Task<DrawResults> ResultsAsync(ModalityFilter filter, DateTime date,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Results need no session: only the filter in its API spelling and the date are sent.
            var body = new { option = filter.ToApiValue(), date = ApiDate.Format(date) };
            return client.PostAsync<DrawResults>("api/v1/request_results", body, cancellationToken);
        }

        public Task<SalesSummaryReport> SalesSummaryAsync(
            UserSession session, DateTime start, DateTime end, CancellationToken cancellationToken = default(CancellationToken))
        {
            return client.PostAsync<SalesSummaryReport>("api/v1/reports/query_sales", SalesBody(session, start, end), cancellationToken);
        }

        public Task<SalesDetailReport> SalesDetailAsync(
            UserSession session, DateTime start, DateTime end, CancellationToken cancellationToken = default(CancellationToken))
        {
            return client.PostAsync<SalesDetailReport>("api/v1/reports/query_sales_details", SalesBody(session, start, end), cancellationToken);
        }

        /// <summary>
        /// The summary of a cash register for a period.
        /// </summary>
        public async Task<CloseBoxReport> CloseBoxAsync(
            UserSession session, DateTime from, DateTime to, ModalityFilter filter,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The filter value is sent twice, under both option and filter.
            var body = new
            {
                fromDate = ApiDate.Format(from),
                toDate = ApiDate.Format(to),
                structureId = session.StructureId,
                station = session.UserId,
                option = filter.ToApiValue(),
                filter = filter.ToApiValue()
            };

            CloseBoxReport report = await client.PostAsync<CloseBoxReport>("api/v1/reports/close_box", body, cancellationToken).ConfigureAwait(false);
            // Data is replaced by a sequence sorted on the currency code, so text built from it
            // follows that order rather than the server's.
            report.Data = CurrencyOrdering.SortBy(report.Data, item => item.Currency);
            return report;
        }

        /// <summary>
        /// Returns object because the body is an anonymous type.
        /// </summary>
        private static object SalesBody(UserSession session, DateTime start, DateTime end)
        {
            return new
            {
                startDate = ApiDate.Format(start),
                endDate = ApiDate.Format(end),
                structureId = session.StructureId,
                station = session.UserId
            };
        }
    }
}

/*
 * Runs the report commands: each public method asks for query parameters through a dialog, calls
 * the report service and either shows the outcome or reports the failure. Winners and results run
 * their query directly behind a busy indicator and turn any exception into a log entry plus an
 * alert. Sales and close box hand a callback to their query dialog, which runs the request through
 * RunQueryAsync and gets back null or an error text. Results, sales and close box print the built
 * report text when their display dialog asks for it, while winners hands its list back to the
 * caller instead of showing it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Errors;
using LormeMex.Core.Reports;
using LormeMex.Core.Session;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Dialogs;

namespace LormeMex.Desktop.Ui.Operations
{
    /// <summary>
    /// The report panels: winners, results, sales and close box. Each one gathers its query,
    /// runs it behind a "Espere, Buscando información..." busy dialog and shows the outcome;
    /// any of them may print the report text.
    /// </summary>
    internal sealed class ReportsFlow
    {
        /// <summary>
        /// Milliseconds passed to Alerts.Message with the empty-result warning.
        /// </summary>
        private const int NoticeMs = 1500;

        private readonly Form owner;
        private readonly AppServices services;
        private readonly UserSession session;
        private readonly PrintFlow printFlow;

        public ReportsFlow(Form owner, AppServices services, UserSession session, PrintFlow printFlow)
        {
            this.owner = owner;
            this.services = services;
            this.session = session;
            this.printFlow = printFlow;
        }

        /// <summary>
        /// Uses the service clock's date with the time stripped, so every query dialog defaults to
        /// the current day.
        /// </summary>
        private DateTime Today => services.Clock.Now.Date;

        /// <summary>
        /// Returns null when the date dialog is cancelled, when the query throws (after logging and
        /// alerting) or when no ticket won, and otherwise a non-empty list, so callers must handle
        /// null.
        /// </summary>
        public async Task<IReadOnlyList<WinnerTicket>> FindWinnersAsync()
        {
            DateTime? date = AskDate("Seleccione fecha");
            if (date is null)
                return null;
            IReadOnlyList<WinnerTicket> winners;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so disposing the busy indicator
                // and showing alerts afterwards touch the form from its own thread.
                using (BusyIndicator.Show(owner, "Espere, Buscando información..."))
                    winners = await services.Reports.WinnersAsync(session, date.Value).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Winners report failed", ex);
                Alerts.Error(owner, "No se pudieron consultar los ganadores", ex);
                return null;
            }

            if (winners.Count == 0)
            {
                Alerts.Message(owner, "No hay tickets ganadores para esta fecha", null, DialogIcon.Warning, NoticeMs);
                return null;
            }

            return winners;
        }

        public async Task ShowResultsAsync()
        {
            // A null query means the user cancelled the dialog.
            var query = ResultsDialog.AskQuery(owner, Today);
            if (query is null)
                return;
            DrawResults results;
            try
            {
                using (BusyIndicator.Show(owner, "Espere, Buscando información..."))
                    results = await services.Reports.ResultsAsync(query.Value.Modality, query.Value.Date).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLog.Error("Results report failed", ex);
                Alerts.Message(owner, "Error", "Algo salió mal. Por favor, inténtelo de nuevo más tarde.", DialogIcon.Error);
                return;
            }

            // The same date and column choice feed both the dialog and the text builder, so the
            // printout matches what was shown; printing happens only when Show returns true.
            if (ResultsDialog.Show(owner, results, query.Value.Date, query.Value.InColumns))
                await printFlow.PrintAsync(owner, ResultsText.Build(results, query.Value.Date, query.Value.InColumns)).ConfigureAwait(true);
        }

        public async Task ShowSalesAsync()
        {
            // Both results are captured by the callback and reset at the start of each run, so at
            // most one of them, the one matching the last detailed flag, is set.
            SalesSummaryReport? summary = null;
            SalesDetailReport? detail = null;
            bool ok = SalesReportDialog.AskQuery(owner, Today, async (start, end, detailed) =>
                await RunQueryAsync("Sales report", async () =>
                {
                    summary = null;
                    detail = null;
                    if (detailed)
                        detail = await services.Reports.SalesDetailAsync(session, start, end).ConfigureAwait(false);
                    else
                        summary = await services.Reports.SalesSummaryAsync(session, start, end).ConfigureAwait(false);
                }).ConfigureAwait(true));
            // False means the query dialog was dismissed, so any result is discarded.
            if (!ok)
                return;

            // Detail is checked first; only one of the two can be non-null here.
            if (detail is not null && SalesReportDialog.ShowDetail(owner, detail))
                await printFlow.PrintAsync(owner, SalesReportText.Detailed(detail.Data)).ConfigureAwait(true);
            else if (summary is not null && SalesReportDialog.ShowSummary(owner, summary))
                await printFlow.PrintAsync(owner, SalesReportText.Summary(summary.Data)).ConfigureAwait(true);
        }

        public async Task CloseBoxAsync()
        {
            CloseBoxReport? report = null;
            (DateTime From, DateTime To, ModalityFilter Filter) range = default;
            bool ok = CloseBoxDialog.AskQuery(owner, Today, async (from, to, filter) =>
                await RunQueryAsync("Close box report", async () =>
                {
                    report = await services.Reports.CloseBoxAsync(session, from, to, filter).ConfigureAwait(false);
                    // Assigned only after the service call returns, so a failed run leaves the
                    // previous range untouched.
                    range = (from, to, filter);
                }).ConfigureAwait(true));
            // Stops when the dialog was dismissed or no run produced a report.
            if (!ok || report is null)
                return;

            // A null dictionary means the dialog closed without asking to print; otherwise its
            // amounts go into the printed text.
            IReadOnlyDictionary<string, CloseBoxCash> amounts = CloseBoxDialog.Show(owner, report, range.Filter);
            if (amounts is not null)
                await printFlow.PrintAsync(owner, CloseBoxText.Build(report, range.From, range.To, range.Filter, amounts)).ConfigureAwait(true);
        }

        private DateTime? AskDate(string title)
        {
            using var dialog = new DarkDialog(title, icon: DialogIcon.None, width: 520);
            var date = DialogInputs.Date(Today, dialog.ContentWidth);
            dialog.AddInput(date);
            Alerts.AddConfirmButtons(dialog, "Consultar", "Cancelar", Alerts.ConfirmGreen);
            // Focus is set once the dialog is shown, when the input is visible and can take it.
            dialog.Shown += (_, _) => date.Focus();
            // Returns only the date part of the picked value, or null when the dialog is not
            // confirmed with OK.
            return dialog.ShowDialog(owner) == DialogResult.OK ? date.Value.Date : null;
        }

        /// <summary>
        /// Runs the query; returns null when it ran, otherwise the message to show below the
        /// window title.
        /// </summary>
        private static async Task<string?> RunQueryAsync(string description, Func<Task> query)
        {
            // Every exception is caught, so the calling dialog never sees a throw, only the
            // message.
            try
            {
                await query().ConfigureAwait(false);
                return null;
            }
            catch (Exception ex)
            {
                AppLog.Error(description + " failed", ex);
                // The message is prefixed with "Solicitud fallida: " and built from the exception
                // by UserErrorMessages.For.
                return "Solicitud fallida: " + UserErrorMessages.For(ex);
            }
        }
    }
}

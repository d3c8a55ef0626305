using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Api;
using LormeMex.Core.Currencies;
using LormeMex.Core.Errors;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Core.Tickets;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Dialogs;

namespace LormeMex.Desktop.Ui.Operations
{
    /// <summary>
    /// Orchestrates the UI-driven ticket operations behind the cards grid: find and print the last
    /// ticket, look up a ticket for deletion or for payment (confirming against the totalizer
    /// lines), and browse the sold or deleted tickets of a day. Each step shows a branded dialog or
    /// the busy overlay and reports results and failures through the shared dialog helpers.
    /// </summary>
    internal sealed class TicketOperationsFlow
    {
        /// <summary>
        /// Success notices close by themselves after 1500 ms (1.5 s) so the cashier can go on
        /// without pressing Aceptar.
        /// </summary>
        private const int SuccessNoticeMs = 1500;
        private const string MissingTicketOrSerial = "Por favor, ingrese un número de ticket y un serial válidos.";

        private readonly Form owner;
        private readonly AppServices services;
        private readonly UserSession session;
        private readonly PrintFlow printFlow;

        public TicketOperationsFlow(Form owner, AppServices services, UserSession session, PrintFlow printFlow)
        {
            this.owner = owner;
            this.services = services;
            this.session = session;
            this.printFlow = printFlow;
        }

        /// <summary>
        /// Fetches the last ticket while showing a busy indicator, then hands it to the print flow.
        /// </summary>
        public async Task LastTicketAsync()
        {
            // Assigned only inside the try; both catch blocks return, so the print step below
            // always has a receipt.
            string receipt;
            try
            {
                // The using block closes the busy indicator before any catch runs, so error
                // dialogs never open under it.
                using (BusyIndicator.Show(owner, "Espere, Buscando información..."))
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the dialogs and the
                    // print flow below need.
                    receipt = await services.Tickets.LastTicketAsync(session).ConfigureAwait(true);
                }
            }
            catch (PriroriaApiException ex) when (ex.Kind == PriroriaErrorKind.EmptyResult)
            {
                Alerts.Message(owner, "Información", "No se encontraron tickets", DialogIcon.Error);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("Last ticket lookup failed", ex);
                Alerts.Error(owner, "No se pudo consultar el último ticket", ex);
                return;
            }

            await printFlow.PreviewAndPrintAsync(owner, receipt).ConfigureAwait(true);
        }

        /// <summary>
        /// Looks up a ticket by number and serial, shows the confirmation with its totalizer lines,
        /// and cancels it on confirmation. Every failure mode surfaces as a themed dialog.
        /// </summary>
        public async Task DeleteAsync()
        {
            // The lookup inside the prompt validates the serial against the API, so a mismatched
            // ticket fails here with a themed dialog instead of the confirmation dialog.
            DeletionCandidate candidate = null;
            // Null means the prompt was cancelled. A failed lookup never closes the prompt; its
            // message shows inside the prompt instead.
            if (AskTicketAndSerial("Ingrese número de ticket y serial", "Deletion",
                async (ticketId, serial) =>
                {
                    candidate = await services.Tickets.FindForDeletionAsync(session, ticketId, serial).ConfigureAwait(true);
                }) == null)
            {
                return;
            }

            // The prompt was accepted but the lookup produced no candidate, so there is nothing to
            // confirm.
            if (candidate == null)
            {
                return;
            }

            if (!TicketDialogs.ShowTicket(owner, "Confirmar eliminación", candidate.Text,
                "Sí, eliminar", Alerts.ConfirmGreen, "Cancelar"))
            {
                return;
            }

            // The delete call returns null on success or a user-facing message. Exceptions are
            // mapped into the same variable so one dialog reports both.
            string error;
            try
            {
                using (BusyIndicator.Show(owner, "Eliminando ticket..."))
                {
                    error = await services.Tickets.DeleteAsync(candidate).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error($"Ticket deletion failed for {candidate.TicketId}", ex);
                error = UserErrorMessages.For(ex);
            }

            if (error != null)
            {
                Alerts.Message(owner, error);
            }
            else
            {
                AppLog.Info($"Ticket deleted {candidate.TicketId}");
                Alerts.Message(owner, "Ticket eliminado con éxito", icon: DialogIcon.Success, autoCloseMs: SuccessNoticeMs);
            }
        }

        /// <summary>
        /// Looks up a ticket for payment, shows the confirmation with the ticket detail and the
        /// prize amount, and pays it on confirmation.
        /// </summary>
        public async Task PayAsync()
        {
            // The lookup inside the prompt validates the serial against the API, so a mismatched
            // ticket fails here with a themed dialog instead of the confirmation dialog.
            PaymentCandidate candidate = null;
            if (AskTicketAndSerial("Ticket y serial a pagar", "Payment",
                async (ticketId, serial) =>
                {
                    candidate = await services.Tickets.FindForPaymentAsync(session, ticketId, serial).ConfigureAwait(true);
                }) == null)
            {
                return;
            }

            if (candidate == null)
            {
                return;
            }

            // Extra line shown below the ticket detail in the confirmation, so the cashier sees
            // the prize before paying.
            var winAmount = $"Ticket premiado con: {AmountText.Plain(candidate.WinAmount)} {candidate.Currency}";
            if (!TicketDialogs.ShowTicket(owner, "Confirmar pagar ticket", candidate.WinDetail,
                "Sí, pagar", Alerts.ConfirmGreen, "Cancelar", winAmount))
            {
                return;
            }

            // Unlike deletion, payment reports failure only by exception.
            try
            {
                using (BusyIndicator.Show(owner, "Pagando ticket..."))
                {
                    await services.Tickets.PayAsync(candidate).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error($"Ticket payment failed for {candidate.TicketId}", ex);
                Alerts.Error(owner, "Error", ex);
                return;
            }

            AppLog.Info($"Ticket paid {candidate.TicketId}");
            Alerts.Message(owner, "Ticket pagado con exito", icon: DialogIcon.Success, autoCloseMs: SuccessNoticeMs);
        }

        /// <summary>
        /// Asks for sold or deleted tickets and a day, queries them under a busy indicator, and opens
        /// the results list. A failed query reports the themed "no hay tickets" note.
        /// </summary>
        public async Task ShowTicketsAsync()
        {
            // The picker starts at today's date from the app clock. Null means the cashier
            // cancelled.
            var query = TicketListDialog.AskQuery(owner, services.Clock.Now.Date);
            if (query == null)
            {
                return;
            }

            IReadOnlyList<TicketSummary> tickets;
            try
            {
                using (BusyIndicator.Show(owner, "Espere, Buscando información..."))
                {
                    tickets = await services.Tickets.ListAsync(session, query.Value.Kind, query.Value.Date)
                        .ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Ticket list failed", ex);
                // Any failure, including a connection error, is titled as "no tickets for that
                // date"; the mapped reason goes in the body.
                Alerts.Message(owner, "No hay tickets con la fecha seleccionada", UserErrorMessages.For(ex));
                return;
            }

            // The list dialog calls back with itself as owner, so detail dialogs open above the
            // list and not the main form.
            TicketListDialog.Show(owner, query.Value.Kind, tickets, ShowDetailAsync);
        }

        /// <summary>
        /// Shows a ticket's text report in the branded confirmation dialog, drawn over the list
        /// dialog. A failed lookup alerts and leaves the list open for another pick.
        /// </summary>
        private async Task ShowDetailAsync(IWin32Window listDialog, long ticketId)
        {
            string detail;
            try
            {
                // Owned by the list dialog so the indicator stays above it while the list remains
                // open.
                using (BusyIndicator.Show(listDialog, "Espere, Buscando información..."))
                {
                    detail = await services.Tickets.DetailAsync(ticketId).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error($"Ticket detail failed for {ticketId}", ex);
                Alerts.Message(listDialog, "Oops...", "Algo salió mal. Por favor, inténtelo de nuevo más tarde.");
                return;
            }

            TicketDialogs.ShowTicket(listDialog, "Detalle del Ticket", detail, "OK", Alerts.ConfirmBlue);
        }

        /// <summary>
        /// Returns the trimmed [ticket number, serial], or null on cancel. The lookup writes the
        /// candidate into the caller's closure, so a non-null return means the candidate was set
        /// during validation.
        /// </summary>
        private string[] AskTicketAndSerial(string title, string operationName, Func<string, string, Task> lookup)
        {
            return Alerts.Prompt(owner, title,
                new[]
                {
                    new PromptField("Número de ticket", digitsOnly: true), new PromptField("Serial"),
                },
                "Aceptar",
                validate: values => values[0].Length == 0 || values[1].Length == 0
                    ? MissingTicketOrSerial
                    : null,
                validateAsync: async values =>
                {
                    try
                    {
                        // Returning null accepts the values and lets the prompt close with OK.
                        await lookup(values[0], values[1]).ConfigureAwait(true);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error($"{operationName} lookup failed for ticket {values[0]}", ex);
                        // The returned text is shown inside the prompt, which stays open so the
                        // cashier can correct the number or serial.
                        return UserErrorMessages.For(ex);
                    }
                });
        }
    }
}

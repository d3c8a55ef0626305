/*
 * Drives one sale from submission through the server and out to the printer. ProcessAsync
 * validates the ticket against the session's minimums, asks for confirmation and submits with a
 * request id kept in saleRequest; HandleResultAsync then branches on the outcome. A Limited
 * outcome goes through HandleLimitedAsync, which confirms or reverses the held server ticket.
 * Connection-type failures lock the ticket. Reset runs through the clearTicket callback once a
 * sale ends and forgets both the request and the lock.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Api;
using LormeMex.Core.Currencies;
using LormeMex.Core.Errors;
using LormeMex.Core.Sales;
using LormeMex.Core.Session;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Dialogs;

namespace LormeMex.Desktop.Ui;

/// <summary>
/// Coordinates submitting a sale and everything around it: availability checks,
/// confirmation, printing and ambiguous-outcome guards.
/// </summary>
internal sealed class SaleFlow
{
    public const string TicketLockedMessage =
        "La venta anterior no se pudo confirmar, por eso el ticket no se puede modificar. " +
        "Vuelva a procesarlo sin cambios (F4) o revise el último ticket procesado con el " +
        "botón Último. Si refresca la taquilla (↻), el ticket se limpia.";

    private const int SuccessNoticeMs = 1_000;

    private const string UnconfirmedSaleMessage =
        "No se pudo confirmar si la venta se registró. El ticket queda bloqueado: vuelva a " +
        "procesarlo sin cambios (F4) y, si ya se había registrado, se mostrará el mismo " +
        "ticket. Para estar seguro, revise el último ticket procesado con el botón Último.";

    private readonly Form owner;
    private readonly SalesService salesService;
    private readonly PrintFlow printFlow;
    /// <summary>
    /// Request from the last submission. It survives failed or unfinished attempts and is handed
    /// back to SaleRequest.For, so a resend can keep its id. Only Reset clears it.
    /// </summary>
    private SaleRequest? saleRequest;

    public SaleFlow(Form owner, SalesService salesService, PrintFlow printFlow)
    {
        this.owner = owner;
        this.salesService = salesService;
        this.printFlow = printFlow;
    }

    /// <summary>
    /// Stops ProcessAsync from running twice while a submission is awaited. It is set only after
    /// validation and confirmation pass, and the finally block clears it.
    /// </summary>
    public bool IsProcessing { get; private set; }

    /// <summary>
    /// True after a sale whose registration could not be confirmed (a connection or server
    /// failure). Resending the same ticket reuses the same request id, so the server either
    /// registers it or returns the original outcome instead of duplicating it.
    /// </summary>
    public bool IsTicketLocked { get; private set; }

    /// <summary>
    /// Runs after a sale is completed, confirmed or reversed, so the next ticket gets a fresh
    /// request and can be edited again.
    /// </summary>
    public void Reset()
    {
        saleRequest = null;
        IsTicketLocked = false;
    }

    public async Task ProcessAsync(SalesTicket ticket, UserSession session, Currency currency, Action clearTicket)
    {
        if (IsProcessing)
            return;

        // A non-null problem stops the sale before anything is sent. When the problem has no
        // title, its message becomes the dialog title and the dialog has no body.
        if (ticket.ValidateForProcessing(BetMinimums.For(session, currency)) is { } problem)
        {
            Alerts.Message(owner, problem.Title ?? problem.Message,
                problem.Title is null ? null : problem.Message, DialogIcon.Warning);
            return;
        }

        if (!SaleDialogs.ConfirmSale(owner, currency, ticket.Total))
            return;

        IsProcessing = true;
        // The previous request is passed in so that the same ticket, resent after a failure, can
        // keep its id.
        var request = SaleRequest.For(saleRequest, ticket, currency);
        saleRequest = request;

        try
        {
            SaleResult result;
            using (BusyIndicator.Show(owner, "Procesando jugada..."))
            {
                result = await salesService.SubmitAsync(ticket, session, currency, request.Id);
            }

            AppLog.Info($"Sale result {result.Outcome} ticket {result.TicketId} request {request.Id}");
            // One callback both resets this flow and clears the caller's ticket, so a single call
            // ends the sale on both sides.
            await HandleResultAsync(ticket, result, () =>
            {
                Reset();
                clearTicket();
            });
        }
        catch (Exception exception)
        {
            // Exceptions thrown while handling the result, such as a failing confirm call, also
            // land here and are judged the same way.
            AppLog.Error("Sale failed for request " + request.Id, exception);

            // Only an unknown outcome locks the ticket. Other errors leave IsTicketLocked and
            // saleRequest as they were.
            if (IsOutcomeUnknown(exception))
            {
                IsTicketLocked = true;
                Alerts.Message(owner, "Error de conexión",
                    UserErrorMessages.For(exception) + Environment.NewLine + Environment.NewLine + UnconfirmedSaleMessage,
                    DialogIcon.Error);
            }
            else
            {
                Alerts.Message(owner, "No se pudo procesar la venta",
                    UserErrorMessages.For(exception), DialogIcon.Error);
            }
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private async Task HandleResultAsync(SalesTicket ticket, SaleResult result, Action clearTicket)
    {
        switch (result.Outcome)
        {
            case SaleOutcome.Completed:
                await PreviewAndPrintAsync(result.TicketText!);
                // The ticket is cleared after the print step whatever the clerk chose in the
                // preview or retry dialog.
                clearTicket();
                break;

            case SaleOutcome.Limited:
                await HandleLimitedAsync(ticket, result, clearTicket);
                break;

            case SaleOutcome.NoneAvailable:
                // The server gave a definite answer and nothing was sold, so the ticket may be
                // edited again. The request is kept.
                IsTicketLocked = false;
                Alerts.Message(owner, "Ningún número disponible",
                    "Números agotados o bloqueados.", DialogIcon.Error);
                break;

            // Neither the lock nor the request changes here, so a later resend carries the same
            // id.
            case SaleOutcome.InProgress:
                Alerts.Message(owner, "Venta en proceso",
                    result.Message ?? "La venta anterior todavía se está procesando. Revise el último ticket antes de intentar de nuevo.",
                    DialogIcon.Warning);
                break;

            default:
                IsTicketLocked = false;
                Alerts.Message(owner, "No se pudo procesar la venta",
                    "El servidor no pudo validar los límites de la jugada. Intente de nuevo.", DialogIcon.Error);
                break;
        }
    }

    private async Task HandleLimitedAsync(SalesTicket ticket, SaleResult result, Action clearTicket)
    {
        // The ticket lines are updated to the server's availability before the clerk reviews them
        // in the confirmation dialog.
        ticket.ApplyAvailability(result.Availability);

        // A Limited sale always carries the server-side ticket id to confirm or reverse.
        var ticketId = result.TicketId!.Value;

        if (!SaleDialogs.ConfirmLimitedSale(owner, ticket.Lines))
        {
            // ReverseAsync handles its own failures, so the ticket is cleared even when the
            // reversal fails.
            await ReverseAsync(ticketId);
            clearTicket();
            return;
        }

        string? confirmError;
        using (BusyIndicator.Show(owner, "Confirmando jugada..."))
        {
            confirmError = await salesService.ConfirmAsync(ticketId);
        }

        // On a confirm error the ticket, the request and the held server ticket are all left as
        // they are; nothing is printed or cleared.
        if (confirmError is not null)
        {
            Alerts.Message(owner, "Error", confirmError, DialogIcon.Error);
            return;
        }

        await PreviewAndPrintAsync(result.TicketText!);
        clearTicket();
    }

    private async Task ReverseAsync(long ticketId)
    {
        try
        {
            await salesService.ReverseAsync(ticketId);
            Alerts.Message(owner, "Anulado", null, DialogIcon.Info, SuccessNoticeMs);
        }
        catch (Exception exception)
        {
            // The failure is only logged and reported. The message tells the clerk the pending
            // ticket will be voided on the next sale.
            AppLog.Error("Could not reverse pending ticket " + ticketId, exception);
            Alerts.Message(owner, "No se pudo anular la jugada pendiente",
                "Se anulará automáticamente en la próxima venta. " + UserErrorMessages.For(exception),
                DialogIcon.Warning);
        }
    }

    /// <summary>
    /// True when the failure means nothing about the sale itself: it may or may not have been
    /// registered. Timeouts and network failures count, unlike business errors which the
    /// server answers deliberately.
    /// </summary>
    private static bool IsOutcomeUnknown(Exception exception) => exception is PriroriaApiException api &&
        api.Kind is PriroriaErrorKind.Timeout or PriroriaErrorKind.Network
            or PriroriaErrorKind.RateLimited or PriroriaErrorKind.ServerError;

    /// <summary>
    /// Every print in this class follows a registered sale, so a print failure adds a note saying
    /// the sale was already registered.
    /// </summary>
    private Task PreviewAndPrintAsync(string ticketText)
    {
        return printFlow.PreviewAndPrintAsync(owner, ticketText, "La venta ya fue registrada.");
    }
}

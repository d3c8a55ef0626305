/*
 * Sends ticket text to the printer and keeps the clerk in a loop until printing ends without an
 * error or the clerk gives up. PreviewAndPrintAsync shows a preview before PrintAsync. PrintAsync
 * logs every failure and offers a retry dialog whose body is the exception message plus an
 * optional caller note.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Infrastructure.Printing;
using LormeMex.Desktop.Ui.Dialogs;

namespace LormeMex.Desktop.Ui;

/// <summary>Prints tickets, offering preview and retry on error.</summary>
internal sealed class PrintFlow
{
    private const int SuccessNoticeMs = 1_000;
    private readonly TicketPrinter printer;

    public PrintFlow(TicketPrinter printer)
    {
        this.printer = printer;
    }

    /// <summary>Shows the preview first and prints unless it is declined.</summary>
    public async Task PreviewAndPrintAsync(IWin32Window owner, string text, string? failureNote = null)
    {
        if (TicketDialogs.PreviewForPrinting(owner, text))
            await PrintAsync(owner, text, failureNote);
    }

    public async Task PrintAsync(IWin32Window owner, string text, string? failureNote = null)
    {
        // Each pass is one print attempt. The loop ends only when an attempt finishes without
        // throwing or when the clerk picks Cerrar.
        while (true)
        {
            try
            {
                // A false result returns at once, with no success notice and no retry.
                if (await printer.PrintAsync(owner, text))
                    Alerts.Message(owner, "Listo", null, DialogIcon.Success, SuccessNoticeMs);

                return;
            }
            catch (Exception exception)
            {
                AppLog.Error("Printing failed", exception);

                // A note such as "La venta ya fue registrada." is placed on its own line under the
                // exception message.
                var note = failureNote is null
                    ? exception.Message
                    : exception.Message + Environment.NewLine + failureNote;

                var retry = Alerts.Confirm(
                    owner,
                    "No se pudo imprimir",
                    note,
                    "Reintentar",
                    "Cerrar",
                    Alerts.ConfirmBlue,
                    DialogIcon.Error,
                    cancelFirst: false);

                if (!retry)
                    return;
            }
        }
    }
}

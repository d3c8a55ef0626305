/*
 * Shows ticket text as black monospace on a white, scrollable "paper" panel inside a DarkDialog.
 * ShowTicket returns true only when the accept button closes the dialog with OK.
 * PreviewForPrinting is ShowTicket preset with Imprimir and Cerrar buttons.
 */
using LormeMex.Core.Reports;
using LormeMex.Core.Tickets;
using LormeMex.Desktop.Ui.Controls;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Dialogs;

internal static class TicketDialogs
{
    public static readonly Color SwalPurple = ColorTranslator.FromHtml("#7066e0");
    private const int PreviewWidth = 720;
    private const int PreviewMaxHeight = 420;

    public static bool ShowTicket(IWin32Window owner, string title, string ticketText,
        string acceptText, Color acceptColor, string? cancelText = null, string? header = null)
    {
        using var dialog = new DarkDialog(title, header, width: PreviewWidth);
        dialog.AddBody(Paper(ticketText, dialog.ContentWidth));
        // The last flag goes to the accept button only when there is no cancel button; otherwise
        // the cancel button below receives it.
        dialog.AddButton(acceptText, DialogResult.OK, acceptColor, true, cancelText is null);
        if (cancelText is not null)
            dialog.AddButton(cancelText, DialogResult.Cancel, Alerts.CancelGray, false, true);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    public static bool PreviewForPrinting(IWin32Window owner, string ticketText)
    {
        return ShowTicket(owner, "Ticket", ticketText, "Imprimir", SwalPurple, "Cerrar");
    }

    private static Control Paper(string ticketText, int width)
    {
        var label = new Label
        {
            Text = ticketText.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            Font = Theme.Mono(13f),
            ForeColor = Color.Black,
            BackColor = Color.White,
            AutoSize = true,
            Padding = new Padding(8),
        };
        return new Panel
        {
            BackColor = Color.White,
            AutoScroll = true,
            Width = width,
            Controls = { label },
            Height = Math.Min(PreviewMaxHeight, label.PreferredHeight + 8),
        };
    }
}

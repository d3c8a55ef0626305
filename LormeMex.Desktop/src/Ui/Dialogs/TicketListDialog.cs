/*
 * Asks which ticket list to show and then displays it. AskQuery returns the chosen kind and date,
 * or null when cancelled. Show lists tickets in a two-column table, with each id as a link that
 * calls openDetail using the list dialog as owner. OpenDetailAsync logs and reports failures in an
 * error alert, so they do not escape the link's event handler.
 */
using LormeMex.Core.Sales;
using LormeMex.Core.Tickets;
using LormeMex.Desktop.Infrastructure;
using LormeMex.Desktop.Ui.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Dialogs;

internal static class TicketListDialog
{
    private const int ListWidth = 420;

    public static (TicketListKind Kind, DateTime Date)? AskQuery(IWin32Window owner, DateTime today)
    {
        using var dialog = new DarkDialog("Seleccione una opción", width: 520);
        var group = new ChoiceGroup<TicketListKind>(new[]
        {
            ("Tickets Vendidos", TicketListKind.Sold),
            ("Tickets Eliminados", TicketListKind.Deleted),
        }, TicketListKind.Sold);
        var date = DialogInputs.Date(today, dialog.ContentWidth);
        dialog.AddBody(group);
        dialog.AddInput(date);
        Alerts.AddConfirmButtons(dialog, "Consultar", "Cancelar", Alerts.ConfirmGreen, false);
        dialog.Shown += (_, _) => date.Focus();
        // .Date drops the time of day from the picked value.
        return dialog.ShowDialog(owner) == DialogResult.OK ? (group.Selected, date.Value.Date) : null;
    }

    public static void Show(IWin32Window owner, TicketListKind kind,
        IReadOnlyList<TicketSummary> tickets, Func<IWin32Window, long, Task> openDetail)
    {
        using var dialog = new DarkDialog("Resultados", width: 520);
        dialog.AddBody(DialogInputs.Caption(
            kind == TicketListKind.Sold ? "Tickets Vendidos" : "Tickets Eliminados", null, 22f, FontStyle.Bold));
        // Two 210 px columns add up to ListWidth.
        var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Width = ListWidth, BackColor = Theme.Slate900 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210f));
        table.Controls.Add(Cell("Ticket No.", AnchorStyles.Left));
        table.Controls.Add(Cell("Monto", AnchorStyles.Right));
        foreach (var ticket in tickets)
        {
            var link = new LinkLabel
            {
                Text = ticket.Id.ToString(CultureInfo.InvariantCulture),
                AutoSize = true,
                Font = Theme.Sans(16f),
                LinkColor = Theme.Sky400,
                ActiveLinkColor = Color.White,
                Anchor = AnchorStyles.Left,
            };
            // The handler is an async lambda, which behaves like async void. That is why every
            // exception is caught inside OpenDetailAsync: one escaping the handler could not be
            // awaited by any caller.
            link.LinkClicked += async (_, _) => await OpenDetailAsync(dialog, ticket.Id, openDetail);
            table.Controls.Add(link);
            table.Controls.Add(Cell(ticket.Amount.Plain() + " " + ticket.Currency, AnchorStyles.Right));
        }
        // Adding the scrollbar width keeps a vertical scrollbar from covering the right-aligned
        // Monto column.
        dialog.AddBody(DialogInputs.ScrollArea(table, ListWidth + SystemInformation.VerticalScrollBarWidth));
        // With no tickets, the header row still shows, and this caption is added below it.
        if (tickets.Count == 0)
            dialog.AddBody(DialogInputs.Caption("Sin tickets", Theme.Slate400));
        dialog.AddButton("OK", DialogResult.OK, Alerts.ConfirmBlue, true, true);
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// The list dialog is both the owner of the detail window and the owner of the error alert, so
    /// both appear over the list.
    /// </summary>
    private static async Task OpenDetailAsync(
        DarkDialog dialog, long ticketId, Func<IWin32Window, long, Task> openDetail)
    {
        try
        {
            await openDetail(dialog, ticketId);
        }
        catch (Exception ex)
        {
            AppLog.Error("Ticket detail dialog failed for " + ticketId, ex);
            Alerts.Error(dialog, "No se pudo abrir el ticket", ex);
        }
    }

    /// <summary>
    /// Builds a non-link table cell. The anchor decides alignment, and amounts are right-aligned.
    /// </summary>
    private static Label Cell(string text, AnchorStyles anchor) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.Sans(16f),
        ForeColor = Color.White,
        Anchor = anchor,
        Margin = new Padding(4, 2, 4, 2),
    };
}

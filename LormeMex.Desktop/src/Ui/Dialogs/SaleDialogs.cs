/*
 * Provides two yes/no sale confirmations built on DarkDialog. ConfirmSale shows the currency's
 * flag when one is available, then the total, and asks the user to process the sale.
 * ConfirmLimitedSale lists the ticket lines whose Amount differs from Available and cancels on its
 * own after LimitedSaleSeconds. Both return true only when the dialog closes with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LormeMex.Core.Currencies;
using LormeMex.Core.Sales;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>The two sale confirmation dialogs.</summary>
internal static class SaleDialogs
{
    /// <summary>Seconds the limited-numbers sale stays open before resolving to Cancelar on its own.</summary>
    public const int LimitedSaleSeconds = 30;

    private static readonly Color CancelSaleGray = ColorTranslator.FromHtml("#4b5563");

    /// <summary>"Processing sale" confirmation: flag, big total, Cancel/Process. true = Process.</summary>
    public static bool ConfirmSale(IWin32Window? owner, Currency currency, decimal total)
    {
        using var dialog = new DarkDialog("Procesar Venta en " + CurrencyNames.DisplayName(currency.Code), width: 520);
        var flag = EmbeddedImages.Flag(currency.Code);
        // If the currency has no flag image, no picture is added.
        if (flag is not null)
        {
            dialog.AddBody(new PictureBox { Image = flag, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(100, 65), Margin = new Padding(0, 4, 0, 8) });
        }

        // The total is shown with AmountText.Fixed2 in a large white font.
        dialog.AddBody(new Label
        {
            Text = AmountText.Fixed2(total),
            Font = Theme.Sans(36, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
        });
        dialog.AddBody(new Label { Text = "¿Está seguro de completar la venta?", Font = Theme.Sans(14), ForeColor = Theme.Slate400, AutoSize = true });

        // Cancel left / Process right, Process default.
        dialog.AddButton("Cancelar", DialogResult.Cancel, CancelSaleGray, isDefault: false, isCancel: true);
        dialog.AddButton("Procesar", DialogResult.OK, Theme.Blue600, isDefault: true, isCancel: false);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>30 s countdown (ticks at 1000 ms): Cancelar shows remaining and auto-resolves at 0. true = Aceptar (sell available).</summary>
    public static bool ConfirmLimitedSale(IWin32Window? owner, IReadOnlyList<TicketLine> lines)
    {
        using var dialog = new DarkDialog("Números Limitados", width: 520);
        dialog.AddBody(BuildLimitedTable(lines, dialog.ContentWidth));
        dialog.AddButton("Aceptar (Vender Disponibles)", DialogResult.OK, TicketDialogs.SwalPurple, isDefault: true, isCancel: false);
        // The reference is kept so that the countdown can rewrite this button's text on each tick.
        var cancel = dialog.AddButton($"Cancelar ({LimitedSaleSeconds})", DialogResult.Cancel, Alerts.CancelGray, isDefault: false, isCancel: true);

        var remaining = LimitedSaleSeconds;
        // A Windows Forms timer raises Tick on the UI thread, so the handler can change controls
        // directly. The using statement disposes the timer after ShowDialog returns.
        using var countdown = new System.Windows.Forms.Timer { Interval = 1000 };
        countdown.Tick += (_, _) =>
        {
            // The count is decremented before it is shown: the first tick, about one second in,
            // shows 29, and the thirtieth tick shows 0 and closes the dialog.
            cancel.Text = $"Cancelar ({--remaining})";
            if (remaining <= 0)
            {
                countdown.Stop();
                // The Cancel result makes the method return false, just as pressing Cancelar
                // would.
                dialog.DialogResult = DialogResult.Cancel; // programmatic resolution → the sale is cancelled
                dialog.Close();
            }
        };
        // Starting on Shown means the count does not run before the dialog is on screen.
        dialog.Shown += (_, _) => countdown.Start();

        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Header + one row per inadequate line (Amount != Available). 3 columns 40/35/25.</summary>
    private static Control BuildLimitedTable(IReadOnlyList<TicketLine> lines, int width)
    {
        var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Width = width, BackColor = Theme.Slate900 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

        AddRow(table, "Sorteo", "Num", "Disp", Color.White, FontStyle.Bold);
        // Lines whose Amount equals Available are left out of the table, so only the lines that
        // are limited get a row.
        foreach (var line in lines.Where(line => line.Amount != line.Available))
        {
            AddRow(table, line.RaffleShortName, line.DisplayName, AmountText.Plain(line.Available), Theme.Red400, FontStyle.Regular);
        }

        return table;
    }

    private static void AddRow(TableLayoutPanel table, string raffle, string number, string available, Color availableColor, FontStyle style)
    {
        // One font is shared by the three labels of a row; the header passes bold, and the data
        // rows pass regular.
        var font = Theme.Sans(14, style);
        table.Controls.Add(new Label { Text = raffle, Font = font, ForeColor = Theme.Slate200, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(new Label { Text = number, Font = font, ForeColor = Theme.Slate200, AutoSize = true, Anchor = AnchorStyles.Left });
        // The header's third cell is white, while data rows use the colour passed in (red). This
        // column is right-aligned.
        table.Controls.Add(new Label { Text = available, Font = font, ForeColor = style == FontStyle.Bold ? Color.White : availableColor, AutoSize = true, Anchor = AnchorStyles.Right });
    }
}

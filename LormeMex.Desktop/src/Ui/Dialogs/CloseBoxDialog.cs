/*
 * Builds the two dialogs of the cash close. AskQuery collects a modality filter and a date range,
 * and runs the caller's fetch as the dialog's async accept step. Show lays out each currency's
 * figures from the report next to editable fields for the money counted, and every edit updates
 * that currency's balance line. Show fills one CloseBoxCash per currency as the user types and
 * returns those objects only when Imprimir closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>The "Cierre de caja": the period to query, then each currency's figures and the money counted.</summary>
internal static class CloseBoxDialog
{
    private const int DialogWidth = 640;

    /// <summary>
    /// The query runs as the dialog's async accept check, as in <see cref="SalesReportDialog.AskQuery"/>.
    /// True only when the dialog ends with OK.
    /// </summary>
    public static bool AskQuery(IWin32Window owner, DateTime today, Func<DateTime, DateTime, ModalityFilter, Task<string>> fetch)
    {
        // Narrower than DialogWidth, which only the results dialog uses.
        using var dialog = new DarkDialog("Cierre de Caja", width: 520);
        var filter = new ChoiceGroup<ModalityFilter>(new[]
        {
            ("Todos", ModalityFilter.All), ("Loterías", ModalityFilter.Lotteries), ("Animalitos", ModalityFilter.Animals),
        }, ModalityFilter.All);
        // Both pickers start on today, so a single-day query needs no change.
        var from = DialogInputs.Date(today, dialog.ContentWidth);
        var to = DialogInputs.Date(today, dialog.ContentWidth);
        dialog.AddBody(filter);
        dialog.AddBody(DialogInputs.Caption("Desde:"));
        dialog.AddInput(from);
        dialog.AddBody(DialogInputs.Caption("Hasta:"));
        dialog.AddInput(to);
        // Compares dates only, so the pickers' time of day never matters and equal days pass.
        dialog.ValidateAccept = () => from.Value.Date > to.Value.Date
            ? "La fecha inicio no puede ser mayor que la fecha fin" : null;
        // Reads the pickers and the filter at accept time, not when the dialog is built.
        dialog.ValidateAcceptAsync = () => fetch(from.Value.Date, to.Value.Date, filter.Selected);
        Alerts.AddConfirmButtons(dialog, "Consultar", "Cerrar", Alerts.ConfirmGreen, false);
        dialog.Shown += (_, _) => from.Focus();
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>The counted cash and extra payment by currency code when Imprimir is chosen; null on Cerrar.</summary>
    public static IReadOnlyDictionary<string, CloseBoxCash> Show(IWin32Window owner, CloseBoxReport report, ModalityFilter filter)
    {
        using var dialog = new DarkDialog("Cierre de Caja", report.Name + " - " + report.User, width: DialogWidth);
        // Keyed by currency code; a code repeated in the report would replace the earlier entry,
        // so only the last one is returned.
        var counted = new Dictionary<string, CloseBoxCash>();
        var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        foreach (var item in report.Data)
        {
            // The same object is changed by this currency's text box handlers and returned as is,
            // so the result holds what was typed last.
            var cash = new CloseBoxCash();
            counted[item.Currency] = cash;
            content.Controls.Add(DialogInputs.Caption(item.Currency, null, 18f, FontStyle.Bold));
            // Animal sales show for All and Animals, lottery sales for All and Lotteries; the
            // general total always shows.
            if (filter != ModalityFilter.Lotteries)
                content.Controls.Add(Figure("Ventas/Ani", item.SalesAni));
            if (filter != ModalityFilter.Animals)
                content.Controls.Add(Figure("Ventas/Lot", item.SalesTp));
            content.Controls.Add(Figure("Ventas/Gral", item.Sales));
            content.Controls.Add(Figure("Premios", item.Win));
            content.Controls.Add(Figure("Pagados", item.Paid));
            content.Controls.Add(Figure("Comision", item.Comi));
            content.Controls.Add(Figure("Gastos", item.BillsSum));
            content.Controls.Add(Figure("Envios", item.SendMoneySum));
            // Created before the inputs but added after them, so the balance sits below the fields
            // that change it.
            var balance = Figure("Saldo", item.Balance);
            var cashBox = DialogInputs.Text(new PromptField("Monto en caja", numeric: true), 300);
            cashBox.TextChanged += (_, _) =>
            {
                // Every keystroke reparses the box and recomputes the balance from the report's
                // balance, not from the previous text.
                cash.Cash = AmountText.Parse(cashBox.Text);
                balance.Text = Row("Saldo", CloseBoxCash.Balance(item.Balance, cash));
            };
            content.Controls.Add(DialogInputs.Caption("Monto en caja:", Theme.Slate400));
            content.Controls.Add(cashBox);
            var extraLabel = CloseBoxCash.ExtraLabel(item.Currency);
            // Currencies without an extra label get no second field, so Extra is never set for
            // them here.
            if (extraLabel != null)
            {
                var extraBox = DialogInputs.Text(new PromptField(extraLabel, numeric: true), 300);
                extraBox.TextChanged += (_, _) =>
                {
                    cash.Extra = AmountText.Parse(extraBox.Text);
                    balance.Text = Row("Saldo", CloseBoxCash.Balance(item.Balance, cash));
                };
                content.Controls.Add(DialogInputs.Caption(extraLabel + ":", Theme.Slate400));
                content.Controls.Add(extraBox);
            }

            content.Controls.Add(balance);
        }

        dialog.AddBody(DialogInputs.ScrollArea(content, dialog.ContentWidth));
        dialog.AddButton("Imprimir", DialogResult.OK, Alerts.ConfirmGreen, true, false);
        dialog.AddButton("Cerrar", DialogResult.Cancel, Alerts.CancelGray, false, true);
        // The dictionary is returned on Imprimir even if no box was touched; Cerrar gives null.
        return dialog.ShowDialog(owner) == DialogResult.OK ? counted : null;
    }

    private static Label Figure(string label, decimal amount) => DialogInputs.Caption(Row(label, amount), Theme.Slate200);

    private static string Row(string label, decimal amount) => label + ": " + amount.Fixed2();
}

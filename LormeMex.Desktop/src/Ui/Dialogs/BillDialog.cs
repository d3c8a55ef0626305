using System.Collections.Generic;
using System.Windows.Forms;
using LormeMex.Core.Currencies;
using LormeMex.Core.Sales;

namespace LormeMex.Desktop.Ui.Dialogs
{
    /// <summary>
    /// Themed popup that asks for the details of an expense: a description (at most 20 characters),
    /// an amount, and the currency of the shown currency catalog. Returns null when cancelled; the
    /// cashier
    /// submits with Enter or the save button once every field holds a value.
    /// </summary>
    internal static class BillDialog
    {
        /// <summary>
        /// Returns the entered (description, amount, currency), or null when cancelled.
        /// </summary>
        public static (string description, decimal amount, Currency currency)? Ask(IWin32Window owner,
            IReadOnlyList<Currency> currencies)
        {
            const int ContentWidth = 520;
            using (var dialog = new DarkDialog("Nuevo Gasto", width: ContentWidth))
            {
                // The 20-character limit matches the "Max 20" shown in the placeholder.
                var description = DialogInputs.Text(new PromptField("Descripción (Max 20 car.)", maxLength: 20), dialog.ContentWidth);
                var amount = DialogInputs.Text(new PromptField("Monto", numeric: true), dialog.ContentWidth);
                var currency = DialogInputs.Select(currencies, dialog.ContentWidth);
                dialog.AddInput(description);
                dialog.AddInput(amount);
                dialog.AddBody(DialogInputs.Caption("Seleccione moneda", Theme.Slate400));
                dialog.AddInput(currency);
                dialog.ValidateAccept = () =>
                {
                    // An amount that parses to zero or less is rejected with the same generic "all
                    // fields required" message as an empty field.
                    var filled = description.Text.Trim().Length > 0
                                 && AmountText.Parse(amount.Text) > 0
                                 && currency.SelectedItem != null;
                    return filled ? null : "Todos los campos son requeridos";
                };
                Alerts.AddConfirmButtons(dialog, "Guardar", "Cancelar", Alerts.ConfirmGreen, false);
                dialog.Shown += (_, _) => { description.Focus(); };

                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return null;
                }

                // The amount is parsed again from the same text that passed validation.
                return (description.Text.Trim(), AmountText.Parse(amount.Text), (Currency)currency.SelectedItem);
            }
        }
    }
}

/*
 * Builds the expense-control screen as a panel with three docked parts: a header, a full-width
 * bottom bar, and a bill list that fills the rest. User actions leave the view as events. The host
 * pushes data in through SetBills, which sets the record count and passes the bills and a
 * currency-code lookup to the list. Clicks on Agregar Gasto and Salir, and removal requests from
 * the list, come back as AddRequested, CloseRequested and RemoveRequested, with this view as
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Bills;
using LormeMex.Desktop.Ui.Controls;

namespace LormeMex.Desktop.Ui.Views
{
    // Pantalla "Control de Gastos": la lista de salidas de caja con la
    // cantidad de registros arriba y la barra inferior con Salir y
    // Agregar Gasto.
    internal sealed class BillsView : Panel
    {
        private readonly BillsList list = new BillsList { Dock = DockStyle.Fill };

        private readonly Label countLabel = new Label
        {
            AutoSize = true,
            Font = Theme.Sans(13f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Theme.Slate900,
            Padding = new Padding(10, 4, 10, 4)
        };

        public BillsView()
        {
            BackColor = Theme.Slate950;
            Padding = new Padding(16);

            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Slate950 };

            var icon = new Label
            {
                Text = "$",
                AutoSize = true,
                Font = Theme.Sans(24f, FontStyle.Bold),
                ForeColor = Theme.Amber400,
                Location = new Point(0, 2)
            };

            var title = new Label
            {
                Text = "Control de Gastos",
                AutoSize = true,
                Font = Theme.Sans(20f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 4)
            };

            var caption = new Label
            {
                Text = "Listado de salidas de caja",
                AutoSize = true,
                Font = Theme.Sans(12f, FontStyle.Regular),
                ForeColor = Theme.Slate500,
                Location = new Point(0, 36)
            };

            header.Controls.Add(icon);
            header.Controls.Add(title);
            header.Controls.Add(caption);
            header.Controls.Add(countLabel); // recuadro a la derecha
            // Pins the count box to the header's right edge at y 8. A header 800 wide with a label
            // 140 wide puts the box at x 660.
            header.Resize += (_, _) => countLabel.Location = new Point(header.Width - countLabel.Width, 8);
            // Also repositions on SizeChanged because the AutoSize label widens as the count gains
            // digits, which would otherwise push it past the edge.
            countLabel.SizeChanged += (_, _) => countLabel.Location = new Point(header.Width - countLabel.Width, 8);

            // Barra inferior a ancho completo.
            var bottomRow = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Slate950, Padding = new Padding(0, 12, 0, 0) };
            var exitButton = Button("Salir", Theme.Slate800, Theme.Slate700, Theme.Slate400);
            exitButton.Dock = DockStyle.Right;
            exitButton.Width = 140;
            var addButton = Button("+  Agregar Gasto", Theme.Emerald600, Theme.Emerald500, Color.White);
            addButton.Dock = DockStyle.Fill;
            // The same docking rule applies inside the bar: the exit button, added last, docks at
            // the far right, the 12-pixel spacer sits to its left, and the Fill add button takes
            // the rest.
            bottomRow.Controls.Add(addButton);
            bottomRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12, BackColor = Theme.Slate950 });
            bottomRow.Controls.Add(exitButton);

            addButton.Click += (_, _) => AddRequested?.Invoke(this, EventArgs.Empty);
            exitButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
            // Re-raises the list's removal request with this view as sender and the same bill, so
            // the host only subscribes here.
            list.RemoveRequested += (_, bill) => RemoveRequested?.Invoke(this, bill);

            // WinForms docks the last-added control first, so the header takes the top, the bottom
            // bar takes the bottom, and the Fill list, added first, gets what is left.
            Controls.Add(list);
            Controls.Add(bottomRow);
            Controls.Add(header);

            // Starts with an empty list so the count reads "REGISTROS: 0" and the label has a size
            // before the host supplies data. The lookup returns an empty code for any id.
            SetBills(new List<Bill>(), _ => string.Empty);
        }

        public event EventHandler? AddRequested;

        public event EventHandler<Bill>? RemoveRequested;

        public event EventHandler? CloseRequested;

        /// <summary>
        /// Sets the count and the list together, so the number shown is the size of the same list
        /// passed in.
        /// </summary>
        public void SetBills(IReadOnlyList<Bill> bills, Func<int, string> currencyCodeOf)
        {
            countLabel.Text = "REGISTROS: " + bills.Count;
            list.SetBills(bills, currencyCodeOf);
        }

        // Botón pill de la barra inferior.
        private static PillButton Button(string text, Color fill, Color hover, Color textColor) => new()
        {
            Text = text,
            Font = Theme.Sans(15f, FontStyle.Bold),
            FillColor = fill,
            HoverFillColor = hover,
            BorderColor = hover,
            TextColor = textColor,
            HoverTextColor = Color.White,
            CornerRadius = 12f
        };
    }
}

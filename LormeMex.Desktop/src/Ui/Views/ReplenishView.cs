/*
 * Shows a ticket's plays for replenishment and lets the user pick a new raffle and amount per
 * play, or for all plays of one source raffle at once. ShowPlan stores the ReplenishPlan and
 * rebuilds the source selector and one row per plan line. Each row's combo writes its choice
 * straight into its line. The bulk bar calls the plan's ApplyBulkChange and then makes every row
 * reread its line. Procesar and Cancelar only raise events, and the host reads the edited plan
 * through Plan; bulk controls do nothing until ShowPlan has supplied a plan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Replenish;
using LormeMex.Core.Sales;
using LormeMex.Desktop.Ui.Controls;

namespace LormeMex.Desktop.Ui.Views
{
    // Pantalla Reponer Ticket en azul/blanco: título con la cantidad de
    // jugadas, barra de cambio en lote (sorteo a cambiar → nuevo sorteo →
    // monto, con Cambiar) y la tabla de jugadas con sorteo,
    // número/animal-combinación, monto y su propio selector de sorteo. Los
    // cambios quedan en el plan hasta Procesar Reposición.
    internal sealed class ReplenishView : Panel
    {
        /// <summary>
        /// Label of the no-change entry in each row's raffle combo, passed as the first argument of
        /// SetOptions.
        /// </summary>
        private const string KeepOriginalText = "Mantener Original";
        /// <summary>
        /// Counterpart label for the no-change entry of the bulk target combo.
        /// </summary>
        private const string KeepRaffleText = "Mantener Sorteo";

        // Tiempo visible del aviso de cambio en lote.
        private const int BulkNoticeMs = 2000;

        /// <summary>
        /// Null until ShowPlan runs; LoadBulkTargets and ApplyBulkChange check it before touching
        /// the plan.
        /// </summary>
        private ReplenishPlan? plan;

        private readonly Label countLabel = new()
        {
            AutoSize = true,
            Font = Theme.Sans(13f, FontStyle.Bold),
            ForeColor = Theme.Blue800,
            BackColor = Theme.Blue50,
            Padding = new Padding(10, 4, 10, 4)
        };

        // Cambio en lote: cada cambio individual sigue disponible luego.
        private readonly ComboBox bulkSource = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = Theme.Sans(13f, FontStyle.Regular),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Theme.Blue800
        };

        /// <summary>
        /// Stays disabled until a real source raffle is picked; LoadBulkTargets toggles it.
        /// </summary>
        private readonly GroupedComboBox bulkTarget = new() { Enabled = false };

        /// <summary>
        /// The KeyPress filter set in BuildBulkBar limits typed input to digits, '.', ',' and
        /// control keys. The text is read with AmountText.Parse.
        /// </summary>
        private readonly TextBox bulkAmount = new()
        {
            Font = Theme.Sans(13f, FontStyle.Regular),
            ForeColor = Theme.Blue800,
            BorderStyle = BorderStyle.FixedSingle,
            Text = "0"
        };

        private readonly PillButton bulkApply = BlueButton("Cambiar");

        private readonly Label bulkNotice = new()
        {
            AutoSize = true,
            Font = Theme.Sans(12f, FontStyle.Bold),
            ForeColor = Theme.Emerald600,
            BackColor = Theme.Blue50,
            Visible = false
        };

        /// <summary>
        /// Acts as a one-shot timer: the Tick handler stops it and hides the notice.
        /// </summary>
        private readonly Timer noticeTimer = new() { Interval = BulkNoticeMs };

        private readonly Panel rowsPanel = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        /// <summary>
        /// Holds only the data rows, not the column header, so ShowPlan can dispose them and
        /// ApplyBulkChange can refresh them.
        /// </summary>
        private readonly List<ReplenishRow> rows = [];

        public ReplenishView()
        {
            BackColor = Color.White;
            Padding = new Padding(16);

            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
            var title = new Label
            {
                Text = "Reponer Ticket",
                AutoSize = true,
                Font = Theme.Sans(20f, FontStyle.Bold),
                ForeColor = Theme.Blue700,
                Location = new Point(0, 2)
            };
            var caption = new Label
            {
                Text = "Revise y modifique los sorteos antes de procesar",
                AutoSize = true,
                Font = Theme.Sans(12f, FontStyle.Regular),
                ForeColor = Theme.Blue500,
                Location = new Point(0, 36)
            };
            header.Controls.Add(title);
            header.Controls.Add(caption);
            header.Controls.Add(countLabel); // recuadro a la derecha
            header.Resize += (_, _) => countLabel.Location = new Point(header.Width - countLabel.Width, 8);
            countLabel.SizeChanged += (_, _) => countLabel.Location = new Point(header.Width - countLabel.Width, 8);

            // Barra inferior a ancho completo (Procesar grande) + Cancelar.
            var bottomRow = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White, Padding = new Padding(0, 12, 0, 0) };
            var processButton = BlueButton("Procesar Reposición");
            processButton.Dock = DockStyle.Fill;
            var cancelButton = new PillButton
            {
                Text = "Cancelar",
                Font = Theme.Sans(15f, FontStyle.Bold),
                FillColor = Theme.Blue50,
                HoverFillColor = Theme.Blue100,
                BorderColor = Theme.Blue200,
                TextColor = Theme.Blue600,
                HoverTextColor = Theme.Blue800,
                CornerRadius = 12f,
                Dock = DockStyle.Right,
                Width = 150
            };
            bottomRow.Controls.Add(processButton);
            bottomRow.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12, BackColor = Color.White });
            bottomRow.Controls.Add(cancelButton);

            processButton.Click += (_, _) => ProcessRequested?.Invoke(this, EventArgs.Empty);
            cancelButton.Click += (_, _) => CancelRequested?.Invoke(this, EventArgs.Empty);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            content.Controls.Add(rowsPanel);
            // The header row has no line, so it shows captions instead of a combo. It is Dock Top
            // and added after the Fill rowsPanel, so it docks above the scrolling rows.
            content.Controls.Add(new ReplenishRow()); // cabecera de columnas
            Controls.Add(content);
            Controls.Add(new Panel { Dock = DockStyle.Top, Height = 12, BackColor = Color.White }); // aire bajo la barra de cambio en lote
            // WinForms docks the last-added control first, so read these adds backwards. The
            // bottom bar goes to the bottom and the header to the very top. The bulk bar sits
            // under the header, the 12-pixel spacer under that, and the content fills the rest.
            Controls.Add(BuildBulkBar());
            Controls.Add(header);
            Controls.Add(bottomRow);

            // Stopping inside Tick makes the timer fire once per Start.
            noticeTimer.Tick += (_, _) =>
            {
                noticeTimer.Stop();
                bulkNotice.Visible = false;
            };
        }

        public event EventHandler? ProcessRequested;

        public event EventHandler? CancelRequested;

        /// <summary>
        /// Exposes the same plan instance ShowPlan received, carrying the edits made by the rows
        /// and the bulk bar.
        /// </summary>
        public ReplenishPlan? Plan => plan;

        public void ShowPlan(ReplenishPlan replenishPlan)
        {
            plan = replenishPlan;
            countLabel.Text = "JUGADAS: " + plan.Lines.Count;

            // Item 0 is a placeholder with raffle id 0, which SelectedSource treats as no source,
            // so Cambiar stays disabled until a real source raffle is chosen.
            bulkSource.Items.Clear();
            bulkSource.Items.Add(new SourceOption(0, "Seleccione un sorteo del ticket"));
            foreach (var (raffleId, name) in plan.SourceRaffles)
                bulkSource.Items.Add(new SourceOption(raffleId, name));
            // Resetting the selection to the placeholder and the amount to "0" returns the bulk
            // bar to its idle state for the new plan.
            bulkSource.SelectedIndex = 0;
            bulkAmount.Text = "0";

            // Suspends layout while rows are swapped, so the panel lays out once instead of after
            // every add.
            rowsPanel.SuspendLayout();
            // Disposing a control also removes it from its parent, so old rows leave rowsPanel
            // here.
            foreach (var old in rows)
                old.Dispose();
            rows.Clear();
            // Each Dock Top row added later docks above the earlier ones, so adding in reverse
            // puts the first line on top. Lines A, B, C are added as C, B, A and shown as A, B, C.
            foreach (var line in plan.Lines.Reverse()) // Add apila abajo: se ve en orden de venta
            {
                // Each row's combo offers only the target groups the plan allows for that line.
                var row = new ReplenishRow(line, Options(plan.TargetsFor(line)));
                rows.Add(row);
                rowsPanel.Controls.Add(row);
            }
            rowsPanel.ResumeLayout();
            // Scrolls back to the top so a new plan does not open at the previous scroll offset.
            rowsPanel.AutoScrollPosition = Point.Empty;
        }

        // El timer del aviso no puede disparar sobre un handle ya libre.
        protected override void Dispose(bool disposing)
        {
            // The timer is not in Controls, so it is not disposed with the child controls and is
            // released here explicitly.
            if (disposing)
                noticeTimer.Dispose();
            base.Dispose(disposing);
        }

        // Barra de cambio en lote: sorteo a cambiar, nuevo sorteo, monto,
        // Cambiar y aviso; disponible sólo con una fuente real elegida y algo
        // para cambiar.
        private Control BuildBulkBar()
        {
            // Five columns: source and target split the free width 50/50, the amount gets 100 px,
            // Cambiar 130 px, and the notice sizes to its text. Row 0 is a 22 px caption row and
            // row 1 takes the rest.
            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 72,
                ColumnCount = 5,
                RowCount = 2,
                BackColor = Theme.Blue50,
                Padding = new Padding(8, 4, 8, 4)
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            bar.Controls.Add(SmallCaption("SORTEO A CAMBIAR"), 0, 0);
            bar.Controls.Add(SmallCaption("NUEVO SORTEO"), 1, 0);
            bar.Controls.Add(SmallCaption("MONTO"), 2, 0);
            foreach (var (control, column) in new (Control Control, int Column)[]
            {
                (bulkSource, 0), (bulkTarget, 1), (bulkAmount, 2), (bulkApply, 3), (bulkNotice, 4)
            })
            {
                // Leaves the notice undocked so the AutoSize label keeps its own size instead of
                // stretching across its cell.
                control.Dock = control == bulkNotice ? DockStyle.None : DockStyle.Fill;
                control.Margin = new Padding(4, 2, 4, 6);
                bar.Controls.Add(control, column, 1);
            }

            // Rejects any typed character that is not a control key, a digit, '.' or ','.
            // Backspace passes because it counts as a control key.
            bulkAmount.KeyPress += (_, e) =>
                e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != ',';
            bulkAmount.TextChanged += (_, _) => UpdateBulkButton();
            bulkTarget.SelectedIndexChanged += (_, _) => UpdateBulkButton();
            // Choosing a new source reloads the target list, which also re-evaluates the Cambiar
            // button.
            bulkSource.SelectedIndexChanged += (_, _) => LoadBulkTargets();
            bulkApply.Click += (_, _) => ApplyBulkChange();
            // Sets the button's initial state; with no source chosen it starts disabled.
            UpdateBulkButton();
            return bar;
        }

        /// <summary>
        /// Source 0 disables the target combo and gives it no raffle entries. Otherwise the combo
        /// lists the raffles the plan allows for that source, with the keep entry (value 0)
        /// selected.
        /// </summary>
        private void LoadBulkTargets()
        {
            var source = SelectedSource();
            bulkTarget.Enabled = source != 0;
            bulkTarget.SetOptions(
                KeepRaffleText,
                plan is not null && source != 0 ? Options(plan.TargetsForRaffle(source)) : Enumerable.Empty<(string, IEnumerable<(string, int)>)>(),
                0);
            UpdateBulkButton();
        }

        /// <summary>
        /// Cambiar needs a real source plus something to change: a new raffle or an amount above
        /// zero. With source 5, keep-raffle and "0" it stays disabled; typing "10" enables it.
        /// </summary>
        private void UpdateBulkButton() =>
            bulkApply.Enabled = SelectedSource() != 0
                && (bulkTarget.SelectedOptionValue != 0 || AmountText.Parse(bulkAmount.Text) > 0);

        private void ApplyBulkChange()
        {
            // Rechecks the same rule as the button state, so a click without a plan or a valid
            // selection changes nothing.
            if (plan is null || !bulkApply.Enabled)
                return;
            plan.ApplyBulkChange(SelectedSource(), bulkTarget.SelectedOptionValue, AmountText.Parse(bulkAmount.Text));
            // The rows show values copied from their lines, so each row must reread its line after
            // the plan changes it.
            foreach (var row in rows)
                row.RefreshValues();
            bulkNotice.Text = "Cambios aplicados en lote";
            bulkNotice.Visible = true;
            // Stopping before Start restarts the countdown, so repeated changes keep the notice up
            // for 2000 ms after the last one.
            noticeTimer.Stop();
            noticeTimer.Start();
        }

        /// <summary>
        /// Yields 0 both when nothing is selected and when the placeholder is selected.
        /// </summary>
        private int SelectedSource() => bulkSource.SelectedItem is SourceOption option ? option.RaffleId : 0;

        /// <summary>
        /// Converts the plan's target groups into the (product name, (short name, id)) tuples that
        /// GroupedComboBox takes.
        /// </summary>
        private static IEnumerable<(string, IEnumerable<(string, int)>)> Options(IReadOnlyList<ReplenishTargetGroup> groups) =>
            groups.Select(group => (group.Product.Name, group.Raffles.Select(raffle => (raffle.ShortName, raffle.Id))));

        private static Label SmallCaption(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Font = Theme.Sans(11f, FontStyle.Bold),
            ForeColor = Theme.Blue600,
            Margin = new Padding(6, 4, 0, 0)
        };

        private static PillButton BlueButton(string text) => new()
        {
            Text = text,
            Font = Theme.Sans(15f, FontStyle.Bold),
            FillColor = Theme.Blue500,
            HoverFillColor = Theme.Blue600,
            BorderColor = Theme.Blue600,
            TextColor = Color.White,
            HoverTextColor = Color.White,
            CornerRadius = 12f
        };

        // Ítem del selector de sorteo a cambiar (Id 0 = "Seleccione un sorteo...").
        private sealed class SourceOption(int raffleId, string name)
        {
            public int RaffleId { get; } = raffleId;

            public string Name { get; } = name;

            /// <summary>
            /// The combo box shows each item by its ToString, so this supplies the visible raffle
            /// name.
            /// </summary>
            public override string ToString() => Name;
        }

        // Una jugada del ticket (cabecera de la tabla cuando line es null).
        private sealed class ReplenishRow : Panel
        {
            private const int RowHeight = 40;
            private const int WildcardNameLength = 3;

            /// <summary>
            /// Null marks the column header row, and the steps that need a play check it.
            /// </summary>
            private readonly ReplenishLine? line;
            private readonly Label raffle;
            private readonly Label number;
            private readonly Label amount;
            /// <summary>
            /// Holds a Label in the header row and a GroupedComboBox in data rows. RefreshValues
            /// casts it to the combo, which is why it returns early for the header.
            /// </summary>
            private readonly Control target;

            public ReplenishRow() : this(null, Enumerable.Empty<(string, IEnumerable<(string, int)>)>())
            {
            }

            public ReplenishRow(ReplenishLine? line, IEnumerable<(string ProductName, IEnumerable<(string ShortName, int Id)> Raffles)> targets)
            {
                this.line = line;
                var header = line is null;
                BackColor = header ? Theme.Blue50 : Color.White;
                var cellFont = header ? Theme.Sans(11f, FontStyle.Bold) : Theme.Sans(13f, FontStyle.Regular);
                var cellColor = header ? Theme.Blue600 : Theme.Blue800;
                raffle = Cell(header ? "SORTEO ORIGINAL" : line!.Source.RaffleName, cellFont, cellColor, ContentAlignment.MiddleLeft);
                number = Cell(header ? "NUM/ANI-COM" : NumberText(line!), cellFont, cellColor, ContentAlignment.MiddleLeft);
                amount = Cell(string.Empty, header ? cellFont : Theme.Mono(13f, FontStyle.Regular), cellColor, ContentAlignment.MiddleRight);
                if (header)
                {
                    amount.Text = "MONTO";
                    target = Cell("CAMBIAR SORTEO", cellFont, cellColor, ContentAlignment.MiddleLeft);
                }
                else
                {
                    var combo = new GroupedComboBox();
                    combo.SetOptions(KeepOriginalText, targets, line!.TargetRaffleId);
                    // Writes the selection straight into the line, so a single-play change reaches
                    // the plan with no further call.
                    combo.SelectedIndexChanged += (_, _) => line.TargetRaffleId = combo.SelectedOptionValue;
                    target = combo;
                }
                Controls.AddRange(new Control[] { raffle, number, amount, target });
                Dock = DockStyle.Top;
                Height = RowHeight;
                // Fills the amount and combo from the line. For the header it returns at once,
                // leaving "MONTO" in place.
                RefreshValues();
            }

            // Tras un cambio en lote: sorteo elegido y monto.
            public void RefreshValues()
            {
                if (line is null)
                    return;
                amount.Text = AmountText.Plain(line.Amount);
                ((GroupedComboBox)target).SelectValue(line.TargetRaffleId);
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                // Lays the cells on a 12-unit grid: raffle 3 units, number 3, amount 2, target 4.
                // At width 960 a unit is 80, giving raffle x 8 w 232, number x 240 w 240, amount x
                // 480 w 160, and target x 656 w 296.
                var columnWidth = Width / 12f;
                raffle.SetBounds(8, 0, (int)(columnWidth * 3) - 8, Height);
                number.SetBounds((int)(columnWidth * 3), 0, (int)(columnWidth * 3), Height);
                amount.SetBounds((int)(columnWidth * 6), 0, (int)(columnWidth * 2), Height);
                // The target keeps its own height, capped at the row's 40, and is centred
                // vertically.
                var comboHeight = Math.Min(Height, target.Height);
                target.SetBounds((int)(columnWidth * 8) + 16, (Height - comboHeight) / 2, (int)(columnWidth * 4) - 24, comboHeight);
                base.OnLayout(levent);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using var pen = new Pen(Theme.Blue100);
                // Draws a one-pixel separator along the bottom edge of the row.
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }

            // Modalidad 2: el número más las 3 primeras letras del comodín.
            private static string NumberText(ReplenishLine line)
            {
                // Only the stylized lottery modality appends a wildcard; other plays show their
                // display name alone.
                if (line.Source.Modality != (int)ProductKind.StylizedLottery)
                    return line.DisplayName;
                var wildcard = line.Source.WildcardName ?? string.Empty;
                // Cuts the wildcard to its first 3 characters: display name "12" with wildcard
                // "Abcdef" gives "12 - Abc", and a null wildcard gives "12 - ".
                return line.DisplayName + " - " + (wildcard.Length > WildcardNameLength ? wildcard.Substring(0, WildcardNameLength) : wildcard);
            }

            /// <summary>
            /// AutoEllipsis trims overflowing text with an ellipsis, and the transparent background
            /// lets the row's colour show through.
            /// </summary>
            private static Label Cell(string text, Font font, Color color, ContentAlignment alignment) => new()
            {
                Text = text,
                Font = font,
                ForeColor = color,
                TextAlign = alignment,
                AutoEllipsis = true,
                BackColor = Color.Transparent
            };
        }
    }
}

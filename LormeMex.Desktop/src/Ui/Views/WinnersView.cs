/*
 * Paints a scrolling list of winning tickets by hand: a title, a column header, then one block per
 * ticket that grows into a details panel when its id is in the expanded set. BlockHeight is the
 * one height rule shared by painting, click hit testing and UpdateLayout, which keeps the three in
 * step. Painting shifts the graphics by the scroll offset, so drawing and hit testing work in
 * content coordinates, while the close button is a real child control placed in client coordinates
 * below the last block. ShowWinners replaces the data, collapses every row and scrolls back to the
 * top, and a click on a row toggles it and lays everything out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using LormeMex.Core.Reports;
using LormeMex.Core.Sales;
using LormeMex.Core.Tickets;
using LormeMex.Desktop.Ui.Controls;
using WinForms = System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Views
{
    /// <summary>
    /// Winning tickets of the day: rows that expand into their per-line prizes, a close button pinned
    /// under the list, and the whole body scrolling when the list outgrows the window.
    /// </summary>
    internal sealed class WinnersView : WinForms.ScrollableControl
    {
        private const int SidePx = 8;
        private const int TitleHeight = 36;
        private const int HeaderHeight = 24;
        private const int RowHeight = 40;
        private const int RowGap = 4;
        private const int DetailLineHeight = 24;
        private const int DetailPadding = 10;
        private const int CloseButtonHeight = 40;

        /// <summary>
        /// A child control rather than painted, so it scrolls only because UpdateLayout moves it
        /// with the scroll offset.
        /// </summary>
        private readonly PillButton closeButton = new PillButton
        {
            Text = "Cerrar Tickets Ganadores",
            Font = Theme.Sans(14f, FontStyle.Bold),
            FillColor = Theme.Blue500,
            HoverFillColor = Theme.Blue600,
            BorderColor = Theme.Blue600,
            TextColor = Color.White,
            HoverTextColor = Color.White,
            CornerRadius = 4f,
            Height = CloseButtonHeight,
        };

        /// <summary>
        /// Ids of expanded tickets; rows sharing an id expand and collapse together.
        /// </summary>
        private readonly HashSet<long> expanded = new HashSet<long>();
        private IReadOnlyList<WinnerTicket> winners = new List<WinnerTicket>();
        /// <summary>
        /// Defaults to an empty code so painting before ShowWinners has a delegate to call.
        /// </summary>
        private Func<int, string> currencyCode = _ => string.Empty;

        public WinnersView()
        {
            // Owner-drawn with double buffering so the custom painting does not flicker, and
            // redrawn in full on resize.
            SetStyle(WinForms.ControlStyles.UserPaint
                   | WinForms.ControlStyles.ResizeRedraw
                   | WinForms.ControlStyles.AllPaintingInWmPaint
                   | WinForms.ControlStyles.OptimizedDoubleBuffer, true);
            // Works with the AutoScrollMinSize set in UpdateLayout to show a vertical scroll bar
            // when the blocks outgrow the window.
            AutoScroll = true;
            BackColor = Color.White;
            Controls.Add(closeButton);
            // Raises CloseRequested; with no subscriber the click does nothing.
            closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CloseRequested;

        /// <summary>
        /// Resetting the scroll before UpdateLayout makes the button position start from a zero
        /// scroll offset.
        /// </summary>
        public void ShowWinners(IReadOnlyList<WinnerTicket> tickets, Func<int, string> currencyCodeOf)
        {
            winners = tickets;
            currencyCode = currencyCodeOf;
            expanded.Clear();
            AutoScrollPosition = Point.Empty;
            UpdateLayout();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A new width changes ContentWidth, and so the button width and the row rectangles.
            UpdateLayout();
        }

        protected override void OnMouseClick(WinForms.MouseEventArgs e)
        {
            // AutoScrollPosition is zero or negative when scrolled, so subtracting it adds the
            // scroll offset; scrolled 100 px down, a click at y 50 lands at content y 150.
            var client = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
            int top = ListTop;
            foreach (WinnerTicket winner in winners)
            {
                // Only the 40 px header row is a hit target; clicks on an open details panel
                // change nothing.
                var header = new Rectangle(SidePx, top, ContentWidth, RowHeight);
                if (header.Contains(client))
                {
                    // Remove returns false when the id was not present, so the same line both
                    // collapses and expands.
                    if (!expanded.Remove(winner.Id))
                        expanded.Add(winner.Id);
                    UpdateLayout();
                    // At most one row toggles per click.
                    break;
                }

                top += BlockHeight(winner);
            }

            base.OnMouseClick(e);
        }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shifts drawing into content coordinates, the same frame the click handler converts
            // to.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

            Drawing.Text(g, "Tickets Ganadores", Theme.Sans(16f, FontStyle.Bold),
                new Rectangle(0, 0, ClientSize.Width, TitleHeight), Theme.Blue700, WinForms.TextFormatFlags.HorizontalCenter | WinForms.TextFormatFlags.VerticalCenter);
            DrawColumns(g, new Rectangle(SidePx, TitleHeight, ContentWidth, HeaderHeight),
                "No. Ticket", "Gana", "Estado",
                Theme.Sans(13f, FontStyle.Bold), Theme.Blue600);

            int top = ListTop;
            foreach (WinnerTicket winner in winners)
            {
                PaintWinner(g, winner, top);
                top += BlockHeight(winner);
            }
        }

        /// <summary>
        /// Clamped at zero when the window is narrower than the two 8 px margins.
        /// </summary>
        private int ContentWidth => Math.Max(0, ClientSize.Width - SidePx * 2);
        /// <summary>
        /// 36 + 24 + 4 = 64 px from the top of the content.
        /// </summary>
        private static int ListTop => TitleHeight + HeaderHeight + 4;

        /// <summary>
        /// A collapsed block is 40 + 4 = 44 px; expanded with three detail lines it adds 20 + 4 ×
        /// 24 + 4 = 120, giving 164, where the extra line is the details header drawn by
        /// PaintDetails.
        /// </summary>
        private int BlockHeight(WinnerTicket winner) =>
            RowHeight + RowGap + (expanded.Contains(winner.Id) ? DetailPadding * 2 + (winner.TicketsLotteryDetails.Count + 1) * DetailLineHeight + RowGap : 0);

        private void UpdateLayout()
        {
            int totalHeight = winners.Sum(BlockHeight);
            // Two collapsed rows give 88 px of blocks, so the content is 64 + 88 + 16 + 40 + 8 =
            // 216 px tall.
            int layoutHeight = ListTop + totalHeight + 16 + CloseButtonHeight + SidePx;
            AutoScrollMinSize = new Size(0, layoutHeight);
            // The button sits 16 px below the last block, shifted by the scroll offset because
            // child bounds are in client coordinates; with the rows above, unscrolled, its top is
            // at 168.
            closeButton.SetBounds(SidePx + AutoScrollPosition.X,
                ListTop + totalHeight + 16 + AutoScrollPosition.Y, ContentWidth, CloseButtonHeight);
            Invalidate();
        }

        private void PaintWinner(Graphics graphics, WinnerTicket winner, int top)
        {
            bool isExpanded = expanded.Contains(winner.Id);
            var row = new Rectangle(SidePx, top, ContentWidth, RowHeight);
            // Expanded rows get a darker fill than collapsed ones.
            Drawing.FillRounded(graphics, row, 8f, isExpanded ? Theme.Blue100 : Theme.Blue50, Theme.Blue200);

            Rectangle[] cells = Columns(row);
            const WinForms.TextFormatFlags flags = WinForms.TextFormatFlags.EndEllipsis | WinForms.TextFormatFlags.Right
                                                 | WinForms.TextFormatFlags.VerticalCenter;
            Drawing.Text(graphics, winner.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Theme.Sans(14f, FontStyle.Bold), Inset(cells[0]), Theme.Blue800, flags);
            // The currency code comes from the delegate given to ShowWinners, keyed by the
            // ticket's currency id.
            Drawing.Text(graphics, AmountText.Plain(winner.TotalWin) + " " + currencyCode(winner.CurrencyId),
                Theme.Sans(14f, FontStyle.Bold), Inset(cells[1]), Theme.Emerald600, flags);
            PaintStatus(graphics, winner.Status, Inset(cells[2]));

            if (isExpanded)
                PaintDetails(graphics, winner, row.Bottom + RowGap);
        }

        private static void PaintStatus(Graphics graphics, string status, Rectangle cell)
        {
            (Color fill, Color ink) = status switch
            {
                TicketStatusNames.Paid or TicketStatusNames.Winner => (Theme.Emerald100, Theme.Emerald700),
                TicketStatusNames.Pending => (Theme.Amber100, Theme.Amber700),
                TicketStatusNames.Annulled or TicketStatusNames.Deleted => (Theme.Red100, Theme.Red700),
                _ => (Theme.Blue100, Theme.Blue700),
            };
            Font badge = Theme.Sans(11f, FontStyle.Bold);
            // The visible label comes from TicketStatusNames.For, not from the raw value.
            string text = TicketStatusNames.For(status);
            Size size = WinForms.TextRenderer.MeasureText(graphics, text, badge, Size.Empty, WinForms.TextFormatFlags.NoPadding);
            // A 20 px pill, 16 px wider than the text and right-aligned in the cell; in a 40 px
            // tall cell its top is 10 px down.
            var pill = new Rectangle(cell.Right - size.Width - 16, cell.Top + (cell.Height - 20) / 2, size.Width + 16, 20);
            Drawing.FillRounded(graphics, pill, 10, fill);
            Drawing.Text(graphics, text, badge, pill, ink,
                WinForms.TextFormatFlags.HorizontalCenter | WinForms.TextFormatFlags.VerticalCenter | WinForms.TextFormatFlags.NoPadding);
        }

        private void PaintDetails(Graphics graphics, WinnerTicket winner, int top)
        {
            // Matches the details part of BlockHeight without its trailing gap.
            int height = DetailPadding * 2 + (winner.TicketsLotteryDetails.Count + 1) * DetailLineHeight;
            var panel = new Rectangle(SidePx, top, ContentWidth, height);
            Drawing.FillRounded(graphics, panel, 8f, Color.White, Theme.Blue200);

            var line = new Rectangle(panel.Left + DetailPadding, panel.Top + DetailPadding, panel.Width - DetailPadding * 2, DetailLineHeight);
            PaintDetailLine(graphics, line, "Sorteo", "Número", "Monto", "Gana",
                Theme.Sans(12f, FontStyle.Bold), Theme.Blue500, Theme.Blue500, Theme.Blue500);
            foreach (TicketDetailLine detail in winner.TicketsLotteryDetails)
            {
                // The line moves down before each detail, so the first slot holds the header drawn
                // above.
                line.Y += DetailLineHeight;
                // Trim drops the stray space when the wildcard name is empty, and a missing win
                // amount shows as 0.
                PaintDetailLine(graphics, line, detail.RaffleName, (detail.NumberName + " " + detail.WildcardName).Trim(),
                    AmountText.Plain(detail.Amount), AmountText.Plain(detail.WinAmount ?? 0m),
                    Theme.Sans(13f, FontStyle.Regular), Theme.Blue700, Theme.Blue600, Theme.Emerald600);
            }
        }

        private static void PaintDetailLine(Graphics graphics, Rectangle line, string raffle, string number,
            string amount, string prize, Font font, Color raffleColor, Color numberColor, Color prizeColor)
        {
            // Splits the line into fifths, raffle two and the rest one each; at 500 px each fifth
            // is 100, and integer division leaves any remainder blank at the right.
            int cell = line.Width / 5;
            const WinForms.TextFormatFlags flags = WinForms.TextFormatFlags.EndEllipsis | WinForms.TextFormatFlags.VerticalCenter
                                                 | WinForms.TextFormatFlags.NoPadding;
            Drawing.Text(graphics, raffle, font, new Rectangle(line.Left, line.Top, cell * 2, line.Height), raffleColor, flags);
            Drawing.Text(graphics, number, font, new Rectangle(line.Left + cell * 2, line.Top, cell, line.Height), numberColor, flags);
            Drawing.Text(graphics, amount, font, new Rectangle(line.Left + cell * 3, line.Top, cell, line.Height), raffleColor, flags | WinForms.TextFormatFlags.Right);
            Drawing.Text(graphics, prize, font, new Rectangle(line.Left + cell * 4, line.Top, cell, line.Height), prizeColor, flags | WinForms.TextFormatFlags.Right);
        }

        private static void DrawColumns(Graphics graphics, Rectangle row, string first, string second, string third,
            Font font, Color color)
        {
            Rectangle[] cells = Columns(row);
            const WinForms.TextFormatFlags flags = WinForms.TextFormatFlags.Right | WinForms.TextFormatFlags.VerticalCenter;
            Drawing.Text(graphics, first, font, Inset(cells[0]), color, flags);
            Drawing.Text(graphics, second, font, Inset(cells[1]), color, flags);
            Drawing.Text(graphics, third, font, Inset(cells[2]), color, flags);
        }

        private static Rectangle[] Columns(Rectangle row)
        {
            // The last column takes the remainder, so a 301 px row splits into 100, 100 and 101.
            int third = row.Width / 3;
            return new[]
            {
                new Rectangle(row.Left, row.Top, third, row.Height),
                new Rectangle(row.Left + third, row.Top, third, row.Height),
                new Rectangle(row.Left + third * 2, row.Top, row.Width - third * 2, row.Height),
            };
        }

        /// <summary>
        /// Leaves an 8 px margin on each side of the cell.
        /// </summary>
        private static Rectangle Inset(Rectangle cell) => new Rectangle(cell.Left + 8, cell.Top, cell.Width - 16, cell.Height);
    }
}

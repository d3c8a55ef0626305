/*
 * Draws the items of a RaffleBoard as a vertically scrolling list of headers and chips.
 * RebuildLayout turns the board's items into cached rectangles, and painting and hit-testing both
 * read that cache, so it is rebuilt on Bind and on every resize. Selection and the keyboard
 * highlight are held in the board. The control calls MoveHighlight, Toggle and ToggleHighlighted
 * on it and raises SelectionChanged after each toggle. Cached bounds are in unscrolled content
 * coordinates, which OnPaint and HitTest convert through AutoScrollPosition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;

namespace LormeMex.Desktop.Ui.Controls
{
    // The right column of the sale screen: one "chip" per raffle with the product name as a
    // header above its raffles. Up/Down moves the highlight, Enter or Space toggles it, and
    // Esc raises EscapePressed.
    internal sealed class RaffleList : ScrollableControl
    {
        private const int SidePadding = 4;
        private const int HeaderHeight = 24;
        private const int RowHeight = 28;
        private const int RowGap = 2;

        private readonly Font headerFont = Theme.Sans(11f, FontStyle.Bold);
        private readonly Font rowFont = Theme.Sans(12f, FontStyle.Bold);
        /// <summary>
        /// Entries follow the board's order; the bounds ignore scrolling.
        /// </summary>
        private readonly List<(RaffleBoardItem Item, Rectangle Bounds)> layout = new();
        /// <summary>
        /// Starts with a board of its own, so painting and key handling have one to use before Bind
        /// is called.
        /// </summary>
        private RaffleBoard board = new();
        /// <summary>
        /// Hover is tracked by item Key and is null while the pointer is over no entry.
        /// </summary>
        private string hoveredKey;

        public RaffleList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Slate50;
            // TabStop lets the list be reached with the Tab key, after which the arrow, Enter,
            // Space and Esc keys work.
            TabStop = true;
            AutoScroll = true;
        }

        public event EventHandler SelectionChanged;
        public event EventHandler EscapePressed;

        public void Bind(RaffleBoard raffleBoard)
        {
            board = raffleBoard;
            RebuildLayout();
        }

        public void RebuildLayout()
        {
            layout.Clear();
            // Each header adds a 6px gap and an 18px line, and each chip adds 28 plus 2. A header
            // with two raffles gives the header at 6 to 24 and chips at 24 to 52 and 54 to 82,
            // ending at 84, so the scroll height is 88.
            var top = 0;
            var width = Math.Max(0, ClientSize.Width - SidePadding * 2);
            foreach (var item in board.Items) {
                if (item.Kind == RaffleBoardItemKind.ProductHeader) {
                    top += 6;
                    layout.Add((item, new Rectangle(SidePadding, top, width, 18)));
                    top += 18;
                }
                else {
                    layout.Add((item, new Rectangle(SidePadding, top, width, RowHeight)));
                    top += RowHeight + RowGap;
                }
            }
            // Width zero means only vertical scrolling is ever offered.
            AutoScrollMinSize = new Size(0, top + 4);
            Invalidate();
        }

        /// <summary>
        /// Declaring these keys as input keys sends them to OnKeyDown instead of letting the form
        /// use them for navigation, accept or cancel.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData) {
                case Keys.Up:
                case Keys.Down:
                case Keys.Return:
                case Keys.Space:
                case Keys.Escape:
                    return true;
                default:
                    return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode) {
                case Keys.Up:
                case Keys.Down:
                    // True moves the highlight down, false moves it up.
                    board.MoveHighlight(e.KeyCode == Keys.Down);
                    ScrollToHighlighted();
                    Invalidate();
                    e.Handled = true;
                    break;
                case Keys.Return:
                case Keys.Space:
                    board.ToggleHighlighted();
                    ScrollToHighlighted();
                    Invalidate();
                    // SelectionChanged is raised only after a toggle, never for a highlight move
                    // alone.
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    EscapePressed?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
            }
            // Base is still called after a handled key, so KeyDown subscribers still receive it.
            base.OnKeyDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Taking focus makes the highlight ring visible and routes later key presses to this
            // list.
            Focus();
            // A mouse-only operator gets the same toggle, anchored on the clicked chip.
            var item = HitTest(e.Location);
            // Only items the board marks as selectable are toggled, and a click on empty space
            // does nothing.
            if (item != null && item.IsSelectable) {
                board.Toggle(item);
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
            base.OnMouseClick(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var item = HitTest(e.Location);
            var key = item?.Key;
            if (key != hoveredKey) {
                hoveredKey = key;
                // Keys starting with "product-" get the default cursor; every other entry gets the
                // hand.
                Cursor = key != null && !key.StartsWith("product-", StringComparison.Ordinal)
                    ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hoveredKey = null;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Chip width follows the client width, so the cached rectangles are out of date after
            // any resize.
            RebuildLayout();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate(); // The highlight ring changes between focused and unfocused.
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // AutoScrollPosition is negative when scrolled, so this shifts content-coordinate
            // drawing up by the scroll offset.
            graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

            // An empty layout draws a placeholder message and nothing else.
            if (layout.Count == 0) {
                Drawing.Text(graphics, "Sin datos", Theme.Sans(10f), new Rectangle(0, 40, Width, 20),
                    Theme.Slate600, TextFormatFlags.HorizontalCenter);
                return;
            }

            foreach (var (item, bounds) in layout) {
                if (item.Kind == RaffleBoardItemKind.ProductHeader) {
                    // Headers are bottom-aligned in their 18px band, so the name sits just above
                    // its first chip.
                    Drawing.Text(graphics, item.Product.Name.ToUpperInvariant(), headerFont,
                        bounds, Theme.Emerald700,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
                }
                else {
                    PaintRow(graphics, item, bounds);
                }
            }
        }

        private void PaintRow(Graphics graphics, RaffleBoardItem item, Rectangle bounds)
        {
            var selected = board.IsSelected(item);
            var aggregate = item.Kind == RaffleBoardItemKind.AllRaffles;
            var hovered = item.Key == hoveredKey;

            Color fill;
            Color border;
            Color text;
            if (selected) {
                fill = aggregate ? Theme.EmeraldTint : Theme.Emerald600;
                border = Theme.Emerald500;
                text = aggregate ? Theme.Emerald700 : Color.White;
            }
            else {
                fill = hovered ? Theme.Slate400 : Theme.Slate300;
                border = Theme.Slate800;
                text = Theme.Slate600;
            }

            Drawing.FillRounded(graphics, bounds, 6, fill, border);

            // The ring is drawn only while the list has focus, which is why focus changes trigger
            // a repaint.
            if (Focused && item.Key == board.HighlightedKey) {
                // A second, thicker ring marks the keyboard position.
                using (var pen = new Pen(Theme.Blue600, 2f))
                using (var path = Drawing.RoundedRectangle(Rectangle.Inflate(bounds, -1, -1), 6)) {
                    graphics.DrawPath(pen, path);
                }
            }

            var label = aggregate ? "Todos" : item.Raffle.ShortName;
            // The label stops 20px short of the right edge, leaving space for the check mark drawn
            // at Right - 16.
            var labelBounds = new Rectangle(bounds.Left + 6, bounds.Top, bounds.Width - 20, bounds.Height);
            Drawing.Text(graphics, label, rowFont, labelBounds, text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            if (selected) {
                Drawing.Text(graphics, "✓", Theme.Sans(10f, FontStyle.Bold),
                    new Rectangle(bounds.Right - 16, bounds.Top, 14, bounds.Height), text,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private RaffleBoardItem HitTest(Point location)
        {
            var point = new Point(location.X - AutoScrollPosition.X, location.Y - AutoScrollPosition.Y);
            // When nothing matches, FirstOrDefault returns a default tuple whose Item is null, so
            // the method returns null.
            return layout.FirstOrDefault(entry => entry.Bounds.Contains(point)).Item;
        }

        private void ScrollToHighlighted()
        {
            var entry = layout.FirstOrDefault(candidate => candidate.Item.Key == board.HighlightedKey);
            // A null Item means no entry carries the highlighted key, so there is nothing to
            // scroll to.
            if (entry.Item == null) { return; }
            // The getter returns a negative offset while the setter takes a positive one. At 100px
            // scrolled, viewTop is 100 and a chip at 80 scrolls to 80. A chip ending at 400 in a
            // 300px view scrolls to 104.
            var viewTop = -AutoScrollPosition.Y;
            if (entry.Bounds.Top < viewTop) {
                AutoScrollPosition = new Point(0, entry.Bounds.Top);
            }
            else if (entry.Bounds.Bottom > viewTop + ClientSize.Height) {
                AutoScrollPosition = new Point(0, entry.Bounds.Bottom - ClientSize.Height + 4);
            }
        }
    }
}

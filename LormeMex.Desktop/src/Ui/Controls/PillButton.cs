/*
 * Draws a rounded, non-focusable clickable control entirely in OnPaint. Mouse enter and leave flip
 * a hover flag and repaint, and changes to Enabled or Text also repaint. Hover colours apply only
 * while the control is both hovered and enabled, and disabled text is greyed. With a Caption, the
 * text fills the upper half and the caption the lower half. Without one, the icon and text are
 * centred together as a single block.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls
{
    // Reusable rounded button with separate hover colours, an optional icon before its text
    // and an optional caption under it.
    internal class PillButton : Control
    {
        /// <summary>
        /// Set only by mouse enter and leave and read only in OnPaint, where it is combined with
        /// Enabled so a disabled button never shows hover colours.
        /// </summary>
        private bool hovered;

        public Color FillColor { get; set; } = Theme.Slate400;
        public Color HoverFillColor { get; set; } = Theme.Slate500;
        /// <summary>
        /// Nullable and handed to Drawing.FillRounded as it is; ProductBar sets it to null for its
        /// category buttons.
        /// </summary>
        public Color? BorderColor { get; set; } = Theme.Slate700;
        public Color TextColor { get; set; } = Color.Black;
        public Color HoverTextColor { get; set; } = Color.Black;
        public float CornerRadius { get; set; } = 8f;
        public Image Icon { get; set; }
        public int IconSize { get; set; } = 16;
        public string Caption { get; set; }
        public Font CaptionFont { get; set; } = Theme.Mono(12f);
        public Color CaptionColor { get; set; } = Color.Black;

        public PillButton()
        {
            // All drawing happens in OnPaint and is double-buffered. ResizeRedraw repaints the
            // whole control after a resize, and SupportsTransparentBackColor is what allows the
            // Transparent BackColor set below.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so clicking the button does not take focus from whichever control
            // holds it.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = Theme.Sans(12f, FontStyle.Bold);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var lit = hovered && Enabled;
            // Inset by half a pixel so the one-pixel border falls on pixel centres; at Width 100
            // the shape spans 0.5 to 99.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Drawing.FillRounded(graphics, rect, CornerRadius,
                lit ? HoverFillColor : FillColor, BorderColor);

            // The disabled check comes first, so a disabled button ignores hover and the
            // configured text colours alike.
            var textColor = !Enabled ? Theme.Slate400 : (lit ? HoverTextColor : TextColor);
            var content = ClientRectangle;
            if (!string.IsNullOrEmpty(Caption)) {
                // Worked example: Height 40 gives half 20, so the text is bottom-aligned in rows 0
                // to 24 and the caption starts at row 24 with a height of 16.
                var half = Height / 2;
                TextRenderer.DrawText(graphics, Text, Font,
                    new Rectangle(0, 0, Width, half + 4), textColor,
                    TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(graphics, Caption, CaptionFont,
                    new Rectangle(0, half + 4, Width, half - 4),
                    Enabled ? CaptionColor : Theme.Slate400,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                // The caption layout has no place for Icon, so an icon is not drawn when Caption
                // is set.
                return;
            }

            // Measuring against Size.Empty gives the unconstrained single-line size, which is used
            // to centre the icon and text together.
            var measured = TextRenderer.MeasureText(graphics, Text, Font,
                Size.Empty, TextFormatFlags.NoPadding);
            // The 4px gap is added only when there is text. Icon 16 and text 50 give iconWidth 20,
            // so in a 120px control left is (120 - 20 - 50) / 2 = 25, the icon sits at 25 and the
            // text at 45.
            var iconWidth = Icon == null ? 0 : IconSize + (measured.Width > 0 ? 4 : 0);
            var left = (content.Width - iconWidth - measured.Width) / 2;
            if (Icon != null) {
                graphics.DrawImage(Icon, new Rectangle(left, (Height - IconSize) / 2, IconSize, IconSize));
            }
            // The two extra pixels of width give slack so the measured text is not clipped at its
            // right edge.
            TextRenderer.DrawText(graphics, Text, Font,
                new Rectangle(left + iconWidth, 0, measured.Width + 2, Height), textColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}

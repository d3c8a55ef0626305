/*
 * Shows one product as a fixed-height, non-focusable tile: the logo scaled to fit if one is set,
 * otherwise the product name. The width is recalculated from whichever is shown, when the tile is
 * built and again in SetLogo. Hover and Selected only change flags and repaint. A selected tile
 * gets a green border, a half-transparent logo and a bottom accent bar. Clicks reach the owner
 * through the ordinary Click event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;

namespace LormeMex.Desktop.Ui.Controls
{
    // One product in the sale screen's fixed product row.
    internal sealed class ProductTile : Control
    {
        public const int TileHeight = 44;
        private const int MinTileWidth = 80;
        private const int ContentPadding = 4;
        private const float SelectedImageOpacity = 0.5f;

        private Image logo;
        private bool hovered;
        private bool selected;

        public ProductTile(Product product)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Product = product;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = Theme.Sans(12f, FontStyle.Bold);
            // The right margin spaces the tiles apart inside ProductBar's flow panel.
            Margin = new Padding(0, 0, 8, 0);
            // No logo is set yet, so the starting width comes from the product name's text.
            Size = new Size(PreferredWidth(), TileHeight);
        }

        public Product Product { get; }

        public bool Selected
        {
            get => selected;
            // Repaints on every set, even when the value does not change.
            set { selected = value; Invalidate(); }
        }

        /// <summary>
        /// Passing null switches the tile back to the name and to the text-based width.
        /// </summary>
        public void SetLogo(Image image)
        {
            logo = image;
            Width = PreferredWidth();
            Invalidate();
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

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            const int radius = 12;
            var fill = selected || hovered ? Theme.Slate600 : Theme.Slate50;
            var border = selected ? Theme.Emerald500 : (hovered ? Theme.Slate700 : Theme.Slate800);
            var outer = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            using (var path = Drawing.RoundedRectangle(outer, radius)) {
                Drawing.FillRounded(graphics, outer, radius, fill, border);
                // Clipping to the rounded path stops the logo and the accent bar from painting
                // past the corners.
                graphics.SetClip(path);
            }

            // Logo and text both sit 4px in from every edge, which matches the content area used
            // by PreferredWidth.
            var content = Rectangle.Inflate(ClientRectangle, -ContentPadding, -ContentPadding);
            if (logo != null) {
                Drawing.DrawImageContained(graphics, logo, content, selected ? SelectedImageOpacity : 1f);
            }
            else {
                var textColor = selected || hovered ? Color.White : Theme.Slate700;
                TextRenderer.DrawText(graphics, Product.Name, Font, content, textColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            }

            if (selected) {
                using (var accent = new SolidBrush(Theme.Emerald500)) {
                    graphics.FillRectangle(accent, 0, Height - 4, Width, 4);
                }
            }
            // Clears the clip so the Graphics is not left clipped after this paint.
            graphics.ResetClip();
        }

        private int PreferredWidth()
        {
            // Content height is 44 - 8 = 36. A 200x100 logo scales to 72 wide, giving a tile width
            // of 80; a 50x100 logo gives 18 + 8, which is raised to the 80 minimum. Name text is
            // capped at 160, so a text tile is at most 168 wide.
            const int contentHeight = TileHeight - ContentPadding * 2;
            var contentWidth = logo != null
                ? (int)Math.Ceiling(logo.Width * ((float)contentHeight / logo.Height))
                : Math.Min(TextRenderer.MeasureText(Product.Name, Font).Width, 160);
            return Math.Max(MinTileWidth, contentWidth + ContentPadding * 2);
        }
    }
}

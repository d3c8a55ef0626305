/*
 * Builds the sale screen's product bar from three PillButtons and a FlowLayoutPanel of
 * ProductTiles. The buttons and tiles only raise CategorySelected and ProductClicked. The owner
 * decides what is active and pushes it back through SetCategory, SetProducts and RefreshSelection.
 * OnLayout places a fixed 148px category column at x=4 and puts the tile panel to the right of the
 * divider painted at x=156. Each tile loads its logo asynchronously through a replaceable
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;
using LormeMex.Desktop.Infrastructure;

namespace LormeMex.Desktop.Ui.Controls
{
    // The sale screen's product area: on the left an optional "TODOS" button stacked above a
    // segmented Lotería / Animalito selector, and the product tiles filling the remaining
    // width. The tile area scrolls horizontally once there are more products than fit.
    internal sealed class ProductBar : Control
    {
        private const int BarHeight = 72;

        private readonly PillButton allButton;
        private readonly PillButton lotteryButton;
        private readonly PillButton animalButton;
        private readonly FlowLayoutPanel tiles;
        private readonly Panel categoryBox;
        /// <summary>
        /// The default provider completes at once with no image, so tiles keep showing the product
        /// name until SetLogoProvider supplies a real one.
        /// </summary>
        private Func<Product, Task<Image>> logoProvider = _ => Task.FromResult<Image>(null);

        public ProductBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Slate50;

            allButton = CreateCategoryButton("TODOS", ProductCategory.None);
            allButton.Font = Theme.Sans(10f, FontStyle.Bold);

            lotteryButton = CreateCategoryButton("Lotería", ProductCategory.Lottery);
            animalButton = CreateCategoryButton("Animalito", ProductCategory.Animal);

            // A single outlined box behind the two category buttons, so the selector reads as
            // one control with a highlighted half rather than two loose buttons.
            categoryBox = new Panel { BackColor = Theme.Slate200, Size = new Size(148, 30) };
            categoryBox.Paint += (_, e) =>
            {
                using (var pen = new Pen(Theme.Slate800)) {
                    e.Graphics.DrawRectangle(pen, 0, 0, categoryBox.Width - 1, categoryBox.Height - 1);
                }
            };
            // Buttons are inset 4px inside the 148x30 box: 4 + 68 + 4 + 68 + 4 = 148 across and 4
            // + 22 + 4 = 30 down.
            lotteryButton.SetBounds(4, 4, 68, 22);
            animalButton.SetBounds(76, 4, 68, 22);
            categoryBox.Controls.AddRange(new Control[] { lotteryButton, animalButton });

            tiles = new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Slate50,
                Padding = new Padding(4, 6, 4, 0)
            };

            Controls.AddRange(new Control[] { allButton, categoryBox, tiles });
            Height = BarHeight;
            SetCategory(ProductCategory.None, false);
        }

        public event EventHandler<ProductCategory> CategorySelected;
        public event EventHandler<Product> ProductClicked;

        /// <summary>
        /// The provider is read when SetProducts starts each tile's load, so a new provider affects
        /// only tiles built after this call.
        /// </summary>
        public void SetLogoProvider(Func<Product, Task<Image>> provider)
        {
            logoProvider = provider;
        }

        public void SetCategory(ProductCategory category, bool showAllOption)
        {
            allButton.Visible = showAllOption;
            StyleCategory(allButton, category == ProductCategory.None, Theme.Blue600, Theme.Slate800, Theme.Slate400);
            StyleCategory(lotteryButton, category == ProductCategory.Lottery, Theme.Emerald600, Theme.Slate200, Theme.Slate500);
            StyleCategory(animalButton, category == ProductCategory.Animal, Theme.Emerald600, Theme.Slate200, Theme.Slate500);
            PerformLayout();
        }

        /// <summary>
        /// Calls isSelected once per product. Suspending layout lets the panel arrange the whole
        /// new set once instead of after every Add.
        /// </summary>
        public void SetProducts(IReadOnlyList<Product> products, Func<Product, bool> isSelected)
        {
            tiles.SuspendLayout();
            // Old tiles are disposed explicitly because Controls.Clear only removes them. The list
            // is copied first because disposing a control also takes it out of the collection
            // being enumerated.
            foreach (var control in tiles.Controls.OfType<Control>().ToList()) { control.Dispose(); }
            tiles.Controls.Clear();
            foreach (var product in products) {
                var tile = new ProductTile(product) { Selected = isSelected(product) };
                // Each iteration captures its own product, so every tile reports the product it
                // was built for.
                tile.Click += (_, _) => ProductClicked?.Invoke(this, product);
                tiles.Controls.Add(tile);
                // LoadLogo is async void and returns at its first await, so the tiles are created
                // without waiting for any image.
                LoadLogo(tile);
            }
            tiles.ResumeLayout();
        }

        /// <summary>
        /// Updates only the Selected flags on the existing tiles, so logos that have already loaded
        /// are kept.
        /// </summary>
        public void RefreshSelection(Func<Product, bool> isSelected)
        {
            foreach (var tile in tiles.Controls.OfType<ProductTile>()) {
                tile.Selected = isSelected(tile.Product);
            }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            var left = 4;
            var width = 148;
            var y = allButton.Visible ? 8 : (Height - categoryBox.Height) / 2;
            if (allButton.Visible) {
                allButton.SetBounds(left, y, width, 18);
                y += 22;
            }
            categoryBox.Location = new Point(left, y);
            // Tiles start at x=157; at Width 800 their width is 800 - 152 - 1 = 643, clamped at
            // zero for narrow bars. Height - 1 keeps the bottom line painted by OnPaint visible.
            tiles.SetBounds(left + width + 5, 0, Math.Max(0, Width - (left + width + 4) - 1), Height - 1);
            base.OnLayout(levent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The divider between the category column and the tile area runs the bar's full
            // height; a second line marks the bottom edge.
            using (var divider = new Pen(Theme.Slate300)) {
                // x=156 falls in the gap between the end of the category column at 152 and the
                // tile panel at 157.
                e.Graphics.DrawLine(divider, 156, 0, 156, Height);
                using (var bottom = new Pen(Theme.Slate200)) {
                    e.Graphics.DrawLine(bottom, 0, Height - 1, Width, Height - 1);
                }
            }
        }

        private PillButton CreateCategoryButton(string text, ProductCategory category)
        {
            var button = new PillButton {
                Text = text,
                Font = Theme.Sans(11f, FontStyle.Bold),
                CornerRadius = 6,
                BorderColor = null
            };
            // Only reports the category; the owner must call SetCategory to change the highlighted
            // button.
            button.Click += (_, _) => CategorySelected?.Invoke(this, category);
            return button;
        }

        private static void StyleCategory(PillButton button, bool active,
            Color activeFill, Color idleFill, Color idleText)
        {
            button.FillColor = active ? activeFill : idleFill;
            // The active button keeps its fill on hover, while idle buttons darken.
            button.HoverFillColor = active ? activeFill : Theme.Slate900;
            button.TextColor = active ? Color.White : idleText;
            button.HoverTextColor = active ? Color.White : Theme.Slate300;
            button.Invalidate();
        }

        private async void LoadLogo(ProductTile tile)
        {
            try {
                var image = await logoProvider(tile.Product);
                // A later SetProducts may have disposed this tile while the load was awaited, so a
                // late image is dropped instead of being applied to a dead control.
                if (!tile.IsDisposed) {
                    tile.SetLogo(image);
                    // SetLogo changes the tile's width, so the flow panel must reposition the
                    // tiles that follow it.
                    tiles.PerformLayout();
                }
            }
            catch (Exception exception) {
                // A failed load is only logged and the tile keeps drawing its name; the exception
                // does not leave this async void method.
                AppLog.Error("Could not show logo for product " + tile.Product.Id, exception);
            }
        }
    }
}

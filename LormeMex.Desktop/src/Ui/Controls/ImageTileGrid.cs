/*
 * Lays out lottery items as square tiles in a grid, with columns derived from the width or forced
 * by FixedColumns, and shows a vertical scroll bar only when rows overflow the height. SetItems
 * replaces the items and starts one asynchronous image load per item; a generation counter drops
 * loads that finish after a newer SetItems. Mouse moves and clicks map points to tiles through
 * HitTest and TileBounds, which share the layout fields set by RecalculateLayout. Selected tiles
 * come from a caller predicate checked at paint time. Wheel input arrives through an
 * application-wide message filter registered while the handle exists, so the grid scrolls without
 * taking focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;
using LormeMex.Desktop.Infrastructure;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// Scrollable image tile grid for lottery animals and wildcard numbers. Not focusable: selection
/// by keyboard is intentionally not supported, wheel scrolling is supported.
/// </summary>
internal sealed class ImageTileGrid : Control, IMessageFilter
{
    const int Gap = 4;
    const float SelectedImageOpacity = 0.5f;
    /// <summary>
    /// Windows mouse-wheel message id and the delta of one wheel notch.
    /// </summary>
    const int WmMouseWheel = 522;
    const int WheelDelta = 120;
    /// <summary>
    /// Loaded images keyed by item Id, so items sharing an Id share one slot; cleared on every
    /// SetItems.
    /// </summary>
    readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
    readonly ToolTip toolTip = new ToolTip();
    readonly VScrollBar scrollBar = new VScrollBar { Dock = DockStyle.Right, Visible = false };
    IReadOnlyList<LotteryNumber> items = new List<LotteryNumber>();
    Func<LotteryNumber, bool> isSelected = _ => false;
    /// <summary>
    /// Bumped by SetItems; each load carries the value current when it started and is stored only
    /// if it still matches.
    /// </summary>
    int generation;
    /// <summary>
    /// -1 means no tile is under the pointer.
    /// </summary>
    int hoveredIndex = -1;
    int columns = 1;
    int tileSize;
    int minTileSize = 96;

    public ImageTileGrid()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Theme.Slate50;
        // OnPaint reads the scroll value, so every scroll change needs a repaint.
        scrollBar.ValueChanged += (_, _) => Invalidate();
        Controls.Add(scrollBar);
    }

    public event EventHandler<LotteryNumber>? ItemClicked;

    public int MinTileSize
    {
        get => minTileSize;
        set
        {
            if (value == minTileSize) return;
            minTileSize = value;
            RecalculateLayout();
        }
    }

    /// <summary>
    /// Values above zero override the width-based column count; a change applies at the next
    /// RecalculateLayout (resize, SetItems or MinTileSize change).
    /// </summary>
    public int FixedColumns { get; set; }

    /// <summary>
    /// Tiles show their Id and Name text until their image arrives. The generation is bumped before
    /// any load starts, so loads from earlier calls are discarded.
    /// </summary>
    public void SetItems(IReadOnlyList<LotteryNumber> numbers, Func<LotteryNumber, Task<Image>> imageProvider, Func<LotteryNumber, bool> selectedPredicate)
    {
        generation++;
        items = numbers;
        isSelected = selectedPredicate;
        images.Clear();
        hoveredIndex = -1;
        scrollBar.Value = 0;
        RecalculateLayout();
        foreach (LotteryNumber item in items)
        {
            LoadImage(item, imageProvider, generation);
        }
    }

    /// <summary>
    /// The selection predicate is evaluated during paint, so a repaint is enough to show new
    /// selection state.
    /// </summary>
    public void RefreshSelection() => Invalidate();

    public void ScrollToTop() => ScrollTo(0);

    public void ScrollToBottom() => ScrollTo(MaxScroll);

    public bool PreFilterMessage(ref Message m)
    {
        // Returning false passes the message on untouched. The grid consumes it only when it can
        // scroll, is shown, belongs to the active form and has the cursor over its client area.
        if (m.Msg != WmMouseWheel || !scrollBar.Visible || !Visible || FindForm() != Form.ActiveForm
            || !RectangleToScreen(ClientRectangle).Contains(Cursor.Position))
        {
            return false;
        }

        // The high word of WParam is the signed wheel delta; casting to short keeps its sign. The
        // division truncates, so deltas under 120 move nothing. Example: delta 120, 3 scroll
        // lines, SmallChange 100 gives 1*3*100/3 = 100, one tile row up; a negative delta scrolls
        // down.
        short delta = unchecked((short)((long)m.WParam >> 16 & 0xFFFF));
        ScrollTo(scrollBar.Value - delta / WheelDelta * SystemInformation.MouseWheelScrollLines * scrollBar.SmallChange / 3);
        return true;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        RecalculateLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The filter is application-wide, so it is added only while a handle exists and removed
        // when the handle is destroyed.
        Application.AddMessageFilter(this);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Application.RemoveMessageFilter(this);
        base.OnHandleDestroyed(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int index = HitTest(e.Location);
        // State, cursor and tooltip change only when the pointer crosses into another tile or a
        // gap, not on every move.
        if (index != hoveredIndex)
        {
            hoveredIndex = index;
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
            toolTip.SetToolTip(this, index >= 0 ? items[index].Id + " - " + items[index].Name : null);
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoveredIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int index = HitTest(e.Location);
        if (index >= 0)
        {
            // The handler may change selection, so the grid repaints after it runs.
            ItemClicked?.Invoke(this, items[index]);
            Invalidate();
        }

        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        int offset = ScrollOffset;
        // Tiles are drawn in content coordinates; the transform shifts them up by the scroll
        // offset.
        graphics.TranslateTransform(0, -offset);
        for (int i = 0; i < items.Count; i++)
        {
            Rectangle bounds = TileBounds(i);
            // Skips tiles lying wholly above or below the visible area after applying the offset.
            if (bounds.Bottom - offset < 0 || bounds.Top - offset > Height)
            {
                continue;
            }

            PaintTile(graphics, items[i], bounds, i == hoveredIndex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    void PaintTile(Graphics graphics, LotteryNumber item, Rectangle bounds, bool hovered)
    {
        bool selected = isSelected(item);
        // The hover state changes only the frame's outline color.
        Drawing.FillRounded(graphics, bounds, 10, Theme.Slate50, hovered ? Theme.Slate600 : Theme.Slate800);
        images.TryGetValue(item.Id, out Image? image);
        // Image and fallback text are inset by Gap inside the tile frame.
        Rectangle imageBounds = Rectangle.Inflate(bounds, -Gap, -Gap);
        if (image is not null)
        {
            Drawing.DrawImageContained(graphics, image, imageBounds, selected ? SelectedImageOpacity : 1);
        }
        else
        {
            Drawing.Text(
                graphics,
                item.Id + Environment.NewLine + item.Name,
                Theme.Sans(12, FontStyle.Bold),
                imageBounds,
                Theme.Slate700,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        if (!selected)
        {
            return;
        }

        // Inset by 1 so the 3px ring stays mostly inside the tile.
        using (Pen ring = new Pen(Theme.Emerald500, 3))
        using (GraphicsPath path = Drawing.RoundedRectangle(Rectangle.Inflate(bounds, -1, -1), 10))
        {
            graphics.DrawPath(ring, path);
        }

        // A 28x28 badge centered on the tile; the check-mark points below are offsets within it.
        var badge = new Rectangle(bounds.Left + (bounds.Width - 28) / 2, bounds.Top + (bounds.Height - 28) / 2, 28, 28);
        using (var fill = new SolidBrush(Theme.Emerald500))
        {
            graphics.FillEllipse(fill, badge);
        }

        using Pen check = new Pen(Color.White, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLines(check,
        [
            new Point(badge.Left + 8, badge.Top + 14),
            new Point(badge.Left + 12, badge.Top + 19),
            new Point(badge.Left + 20, badge.Top + 9),
        ]);
    }

    int ScrollOffset => scrollBar.Visible ? scrollBar.Value : 0;

    /// <summary>
    /// The highest value reachable by scrolling. Example: content 1000 high in a 400 viewport gives
    /// Maximum 999, LargeChange 400, so 600.
    /// </summary>
    int MaxScroll => Math.Max(0, scrollBar.Maximum - scrollBar.LargeChange + 1);

    void ScrollTo(int value) => scrollBar.Value = Math.Max(0, Math.Min(MaxScroll, value));

    void RecalculateLayout()
    {
        // The scroll bar's width is reserved even when it is hidden, plus the left Gap. Example:
        // width 440 with a 17px bar leaves 419, so columns = 423 / 100 = 4 and tileSize = (419 -
        // 12) / 4 = 101.
        int available = Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - Gap);
        columns = FixedColumns > 0 ? FixedColumns : Math.Max(1, (available + Gap) / (minTileSize + Gap));
        tileSize = Math.Max(1, (available - Gap * (columns - 1)) / columns);
        // Ceiling division; 10 items in 4 columns gives 3 rows, so the content height is 3 * 105 +
        // 4 = 319.
        int rows = (items.Count + columns - 1) / columns;
        int contentHeight = rows * (tileSize + Gap) + Gap;
        int viewport = Math.Max(1, ClientSize.Height);
        bool scrolls = contentHeight > viewport;
        if (scrolls)
        {
            // Maximum is one less than the content height, so with LargeChange set to the viewport
            // the last reachable value is content minus viewport.
            scrollBar.Maximum = contentHeight - 1;
            scrollBar.LargeChange = viewport;
            scrollBar.SmallChange = tileSize + Gap;
            // Clamps the current position again when the content or viewport has shrunk.
            ScrollTo(scrollBar.Value);
        }
        else
        {
            scrollBar.Value = 0;
        }

        scrollBar.Visible = scrolls;
        Invalidate();
    }

    Rectangle TileBounds(int index)
    {
        // Tiles fill row by row, each row offset by tileSize plus Gap.
        int column = index % columns;
        int row = index / columns;
        return new Rectangle(Gap + column * (tileSize + Gap), Gap + row * (tileSize + Gap), tileSize, tileSize);
    }

    int HitTest(Point location)
    {
        // Converts a client point to content coordinates; gaps and points past the last tile
        // return -1.
        Point adjusted = new Point(location.X, location.Y + ScrollOffset);
        for (int i = 0; i < items.Count; i++)
        {
            if (TileBounds(i).Contains(adjusted))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Fire-and-forget: a result is stored only if the control is not disposed and no newer
    /// SetItems has run. A failed load is logged and the tile keeps its text fallback.
    /// </summary>
    async void LoadImage(LotteryNumber item, Func<LotteryNumber, Task<Image>> imageProvider, int requestGeneration)
    {
        try
        {
            Image image = await imageProvider(item);
            if (!IsDisposed && requestGeneration == generation)
            {
                images[item.Id] = image;
                Invalidate();
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("Could not show image for item " + item.Id, exception);
        }
    }
}

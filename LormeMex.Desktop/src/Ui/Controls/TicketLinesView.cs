/*
 * Paints the lines of a bound SalesTicket itself, as stacked rounded rows in a scrolling control,
 * or an empty-state picture when the ticket has no lines. Nothing here subscribes to ticket
 * changes, so the owner must call RefreshLines afterwards to resize the scroll area and repaint.
 * Mouse points are shifted by the scroll offset into content coordinates and matched against
 * RowBounds, the same rectangles used for painting. The hovered row shows a red remove circle; a
 * click inside it raises LineRemoved, and a click elsewhere on a row raises LineClicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Sales;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>Owner-drawn, scrollable list of the ticket's lines.</summary>
internal sealed class TicketLinesView : ScrollableControl
{
    private const int RowHeight = 32;
    private const int RowGap = 2;
    private const int SidePadding = 4;
    private const int NameColumnWidth = 60;
    private const int DisplayNameMaxLength = 8;
    private const int WildcardNameMaxLength = 3;
    private static readonly Color MarkedFill = ColorTranslator.FromHtml("#8091bd");

    private readonly Font rowFont = Theme.Sans(11, FontStyle.Bold);
    private readonly Font amountFont = Theme.Mono(11, FontStyle.Bold);

    private SalesTicket ticket = new();
    /// <summary>
    /// -1 means no row is hovered; any other value indexes ticket.Lines.
    /// </summary>
    private int hoveredIndex = -1;

    public TicketLinesView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Not selectable, so clicking a row does not move keyboard focus into this control.
        SetStyle(ControlStyles.Selectable, false);
        AutoScroll = true;
        BackColor = Theme.Slate200;
    }

    /// <summary>A line was clicked: the right panel edits it.</summary>
    public event EventHandler<TicketLine>? LineClicked;

    /// <summary>The hover X on a line was clicked: the line leaves the ticket.</summary>
    public event EventHandler<TicketLine>? LineRemoved;

    public void Bind(SalesTicket salesTicket)
    {
        ticket = salesTicket;
        RefreshLines();
    }

    /// <summary>Rebuilds the virtual height.</summary>
    public void RefreshLines()
    {
        // Each row takes 32 + 2 px, plus 4 px of top padding: 5 lines give 5 * 34 + 4 = 174 px of
        // scrollable height.
        AutoScrollMinSize = new Size(0, (ticket.Lines.Count * (RowHeight + RowGap)) + SidePadding);
        // Clamps the hover index after lines are removed; with no lines left it becomes -1.
        hoveredIndex = Math.Min(hoveredIndex, ticket.Lines.Count - 1);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var index = HitTest(e.Location);
        if (index != hoveredIndex)
        {
            hoveredIndex = index;
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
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
        var index = HitTest(e.Location);
        if (index >= 0)
        {
            var line = ticket.Lines[index];
            // The 20 px remove circle is tested in content coordinates to match RowBounds; a hit
            // there removes the line instead of selecting it.
            if (RemoveBounds(RowBounds(index)).Contains(ToContent(e.Location)))
            {
                LineRemoved?.Invoke(this, line);
            }
            else
            {
                LineClicked?.Invoke(this, line);
            }
        }

        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // The empty picture is drawn before the scroll transform, so it stays centred in the
        // visible area.
        if (ticket.IsEmpty)
        {
            PaintEmpty(graphics);
            return;
        }

        // AutoScrollPosition is negative when scrolled, so this shifts rows laid out in content
        // coordinates to where they show on screen.
        graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        for (var i = 0; i < ticket.Lines.Count; i++)
        {
            PaintRow(graphics, ticket.Lines[i], RowBounds(i), i == hoveredIndex);
        }
    }

    private void PaintEmpty(Graphics graphics)
    {
        var center = new Point(Width / 2, Height / 2);
        using (var pen = new Pen(Theme.Slate400, 1.5f))
        {
            graphics.DrawRectangle(pen, center.X - 16, center.Y - 40, 32, 34);
            graphics.DrawArc(pen, center.X - 8, center.Y - 34, 16, 14, 0, 180);
        }

        Drawing.Text(graphics, "Ticket Vacío", Theme.Sans(14, FontStyle.Regular),
            new Rectangle(0, center.Y, Width, 24), Theme.Slate500, TextFormatFlags.HorizontalCenter);
    }

    private void PaintRow(Graphics graphics, TicketLine line, Rectangle bounds, bool hovered)
    {
        // A row marked for change keeps the blue-grey fill and blue border whatever the hover
        // state; otherwise the hovered row is drawn lighter.
        var fill = line.IsMarkedForChange ? MarkedFill : hovered ? Theme.Slate800 : Theme.Slate600;
        var border = line.IsMarkedForChange ? Theme.Blue500 : Theme.Slate800;
        Drawing.FillRounded(graphics, bounds, 4f, fill, border);

        // On hover the remove X takes the place of the small status dot at the row's left.
        if (hovered)
        {
            var remove = RemoveBounds(bounds);
            using (var brush = new SolidBrush(Theme.Red500))
            {
                graphics.FillEllipse(brush, remove);
            }

            using var cross = new Pen(Color.White, 2f);
            graphics.DrawLine(cross, remove.Left + 6, remove.Top + 6, remove.Right - 6, remove.Bottom - 6);
            graphics.DrawLine(cross, remove.Right - 6, remove.Top + 6, remove.Left + 6, remove.Bottom - 6);
        }
        else
        {
            using var brush = new SolidBrush(line.IsMarkedForChange ? Theme.Blue400 : Theme.Emerald500);
            graphics.FillEllipse(brush, bounds.Left + 8, bounds.Top + (bounds.Height - 6) / 2, 6, 6);
        }

        var textLeft = bounds.Left + 28;
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

        Drawing.Text(graphics, line.RaffleShortName.ToUpperInvariant(), rowFont,
            new Rectangle(textLeft, bounds.Top, NameColumnWidth, bounds.Height), Color.White, flags);
        // Steps past the 60 px name column plus a 4 px gap.
        textLeft += 64;

        var description = Truncate(line.DisplayName, DisplayNameMaxLength);
        // Measured without padding so the wildcard text can start just after the description's
        // drawn width.
        var descriptionSize = TextRenderer.MeasureText(graphics, description, rowFont, Size.Empty,
            TextFormatFlags.NoPadding);
        Drawing.Text(graphics, description, rowFont,
            new Rectangle(textLeft, bounds.Top, descriptionSize.Width + 2, bounds.Height), Color.White, flags);

        // Stylized lottery (modality 2) lines also show the wildcard next to it.
        if (line.Modality == (int)Core.Lotteries.ProductKind.StylizedLottery)
        {
            Drawing.Text(graphics, Truncate(line.WildcardName, WildcardNameMaxLength), rowFont,
                new Rectangle(textLeft + descriptionSize.Width + 4, bounds.Top, 40, bounds.Height),
                Theme.Emerald400, flags);
        }

        // The amount box spans the whole row and is right-aligned, ending 8 px before the row's
        // right edge.
        Drawing.Text(graphics, AmountText.Fixed2(line.Amount), amountFont,
            new Rectangle(bounds.Left, bounds.Top, bounds.Width - 8, bounds.Height), Color.White,
            flags | TextFormatFlags.Right);
    }

    /// <summary>
    /// Cuts without an ellipsis: "ABCDEFGHIJ" with a maximum of 8 becomes "ABCDEFGH".
    /// </summary>
    private static string Truncate(string text, int maxLength) =>
        text.Length <= maxLength ? text : text.Substring(0, maxLength);

    /// <summary>
    /// A 20 px square centred vertically in the row: for the first row, top 4 and height 32, it
    /// sits at y = 4 + (32 - 20) / 2 = 10.
    /// </summary>
    private static Rectangle RemoveBounds(Rectangle row) =>
        new(row.Left + 4, row.Top + (row.Height - 20) / 2, 20, 20);

    private Rectangle RowBounds(int index)
    {
        // Rows span the client width minus 4 px on each side, never below zero.
        var width = Math.Max(0, ClientSize.Width - (SidePadding * 2));
        return new Rectangle(SidePadding, SidePadding + (index * (RowHeight + RowGap)), width, RowHeight);
    }

    /// <summary>Control point → the scrolled content coordinate.</summary>
    private Point ToContent(Point location) =>
        new(location.X - AutoScrollPosition.X, location.Y - AutoScrollPosition.Y);

    /// <summary>Index of the line under <paramref name="location"/> (control coords), -1 outside any row.</summary>
    private int HitTest(Point location)
    {
        // Linear scan over all rows; rows never overlap, so the first hit is the only one, and
        // points in the 2 px gaps return -1.
        var content = ToContent(location);
        for (var i = 0; i < ticket.Lines.Count; i++)
        {
            if (RowBounds(i).Contains(content))
            {
                return i;
            }
        }

        return -1;
    }
}

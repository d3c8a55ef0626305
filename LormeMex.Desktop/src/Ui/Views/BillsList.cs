/*
 * Paints a list of bills under a fixed header and turns clicks on a row's trash icon into a
 * RemoveRequested event. SetBills replaces the data and sizes the scroll area. OnPaint and
 * DeleteHit share RowBounds and DeleteBounds, so drawing and hit testing use the same geometry in
 * scroll-content coordinates. hoveredDelete links mouse movement to painting, and every scroll
 * path repaints the whole control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Bills;
using LormeMex.Core.Sales;
using LormeMex.Desktop.Ui.Controls;

namespace LormeMex.Desktop.Ui.Views;

/// <summary>Scrollable list of registered bills with an inline delete button, drawn with GDI.</summary>
internal sealed class BillsList : ScrollableControl
{
    private const int HeaderHeight = 36;
    private const int RowHeight = 44;
    private const int DeleteSize = 32;
    /// <summary>
    /// Fill drawn behind the trash icon only while the pointer is over it.
    /// </summary>
    private static readonly Color DeleteHoverFill = ColorTranslator.FromHtml("#3b1418");

    private IReadOnlyList<Bill> bills = new List<Bill>();
    /// <summary>
    /// Maps a bill's currency id to its code. It returns an empty string until SetBills supplies
    /// the real lookup.
    /// </summary>
    private Func<int, string> currencyCode = _ => string.Empty;
    /// <summary>
    /// Index of the bill whose delete icon is under the pointer, or -1 for none.
    /// </summary>
    private int hoveredDelete = -1;

    public BillsList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        AutoScroll = true;
        BackColor = Theme.Slate900;
    }

    public event EventHandler<Bill>? RemoveRequested;

    public void SetBills(IReadOnlyList<Bill> items, Func<int, string> currencyCodeOf)
    {
        bills = items;
        currencyCode = currencyCodeOf;
        // Content height is the header plus one row per bill: 5 bills give 36 + 5 × 44 = 256
        // pixels. A width of zero means no horizontal scrolling is needed.
        AutoScrollMinSize = new Size(0, HeaderHeight + bills.Count * RowHeight);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hit = DeleteHit(e.Location);
        // Repaints only when the hovered icon changes, not on every pixel of movement.
        if (hit != hoveredDelete)
        {
            hoveredDelete = hit;
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var hit = DeleteHit(e.Location);
        // The index refers to the list from the last SetBills call, and the bill itself is passed.
        // Removing it is left to the event's handler.
        if (hit >= 0)
            RemoveRequested?.Invoke(this, bills[hit]);

        base.OnMouseClick(e);
    }

    /// <summary>A scroll moves the drawn pixels, the header strip with them, so the list is drawn anew.</summary>
    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel scrolling is followed by a full repaint for the same reason as OnScroll.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // The header is drawn before any transform, in client coordinates, so it stays at the top
        // while the rows scroll.
        var header = new Rectangle(0, 0, ClientSize.Width, HeaderHeight);
        using (var headerBrush = new SolidBrush(Theme.Slate800))
            graphics.FillRectangle(headerBrush, header);

        PaintColumns(graphics, header, "DETALLE DEL GASTO", "MONTO", "ACCIÓN",
            Theme.Sans(11, FontStyle.Bold), Theme.Slate400, Theme.Slate400);

        if (bills.Count == 0)
        {
            Drawing.Text(graphics, "Sin gastos registrados", Theme.Sans(14), new Rectangle(0, HeaderHeight,
                    ClientSize.Width, ClientSize.Height - HeaderHeight), Theme.Slate600,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // Rows scrolled up pass under the header strip, so they are clipped to the area below it.
        graphics.SetClip(new Rectangle(0, HeaderHeight, ClientSize.Width, ClientSize.Height - HeaderHeight));
        // AutoScrollPosition is zero or negative, so scrolled rows move up. The clip was set
        // before this translation and stays on the screen area under the header.
        graphics.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        using var divider = new Pen(Theme.Slate800);

        for (var i = 0; i < bills.Count; i++)
        {
            var row = RowBounds(i);
            var bill = bills[i];

            PaintColumns(graphics, row,
                bill.Detail.ToUpperInvariant(),
                AmountText.Plain(bill.Amount) + " " + currencyCode(bill.CurrencyId),
                string.Empty,
                Theme.Sans(14), Theme.Slate200, Color.White);

            PaintDelete(graphics, DeleteBounds(row), i == hoveredDelete);

            graphics.DrawLine(divider, row.Left, row.Bottom - 1, row.Right, row.Bottom - 1);
        }
    }

    /// <summary>Three columns weighted 7/3/2: detail, amount (right aligned) and a centered action slot.</summary>
    private static void PaintColumns(Graphics graphics, Rectangle row, string detail, string amount, string action,
        Font font, Color detailColor, Color amountColor)
    {
        // At a width of 600, unit is 50: detail runs from 12 to 350, amount from 350 to 500 and
        // action from 500 to 600. Any remainder of the division is left blank at the right edge.
        var unit = row.Width / 12;
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;

        Drawing.Text(graphics, detail, font, new Rectangle(row.Left + 12, row.Top, unit * 7 - 12, row.Height),
            detailColor, flags);
        Drawing.Text(graphics, amount, font, new Rectangle(row.Left + unit * 7, row.Top, unit * 3, row.Height),
            amountColor, flags | TextFormatFlags.Right);
        Drawing.Text(graphics, action, font, new Rectangle(row.Left + unit * 10, row.Top, unit * 2, row.Height),
            detailColor, flags | TextFormatFlags.HorizontalCenter);
    }

    /// <summary>Draws the trash icon as plain strokes.</summary>
    private static void PaintDelete(Graphics graphics, Rectangle bounds, bool hovered)
    {
        if (hovered)
            Drawing.FillRounded(graphics, bounds, 6, DeleteHoverFill);

        using var pen = new Pen(hovered ? Theme.Red400 : Theme.Red500, 2F);

        // For 32-pixel bounds the body spans 9 to 23 horizontally and starts 12 down. The lid sits
        // 10 down and reaches 2 pixels past each side. The body ends 6 above the bottom edge.
        int left = bounds.Left + 9, right = bounds.Right - 9, top = bounds.Top + 10;

        graphics.DrawLine(pen, left - 2, top, right + 2, top);                     // lid
        graphics.DrawLine(pen, left + 4, top - 3, right - 4, top - 3);             // handle
        graphics.DrawRectangle(pen, left, top + 2, right - left, bounds.Bottom - 8 - top); // body
        graphics.DrawLine(pen, left + 5, top + 6, left + 5, bounds.Bottom - 10);   // flutes
        graphics.DrawLine(pen, right - 5, top + 6, right - 5, bounds.Bottom - 10);
    }

    /// <summary>Row area in scroll-content coordinates.</summary>
    private Rectangle RowBounds(int index) => new(0, HeaderHeight + index * RowHeight, ClientSize.Width, RowHeight);

    private Rectangle DeleteBounds(Rectangle row)
    {
        var unit = row.Width / 12;
        // The button is centred on unit × 11, the middle of the action column. At unit 50 it spans
        // 534 to 566, and its top sits (44 − 32) / 2 = 6 pixels into the row.
        return new Rectangle(row.Left + unit * 10 + unit - DeleteSize / 2,
            row.Top + (row.Height - DeleteSize) / 2, DeleteSize, DeleteSize);
    }

    /// <summary>Index of the delete button under the pointer, or -1. The header hides the rows below it.</summary>
    private int DeleteHit(Point location)
    {
        // Rows scrolled under the header cannot be hit through it.
        if (location.Y < HeaderHeight)
            return -1;

        // Converts a client point to a content point. Scrolled down 88 pixels,
        // AutoScrollPosition.Y is −88, so a click at y 100 becomes 188. That falls in row 3 (168
        // to 212) and inside its button (174 to 206).
        var content = new Point(location.X - AutoScrollPosition.X, location.Y - AutoScrollPosition.Y);
        for (var i = 0; i < bills.Count; i++)
        {
            if (DeleteBounds(RowBounds(i)).Contains(content))
                return i;
        }

        return -1;
    }
}

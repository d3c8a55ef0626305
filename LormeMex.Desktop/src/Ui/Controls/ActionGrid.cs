/*
 * Lays out ten operation buttons in a grid that changes with the window size, and reports which
 * operation the user clicked. The constructor builds one PillButton per entry of the Actions
 * table. Each button's Click is forwarded as OperationRequested, carrying that entry's
 * OperationKind. OnLayout and PreferredHeight both get their column count from ColumnsFor, so the
 * height a parent reserves matches the rows OnLayout actually places.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

internal sealed class ActionGrid : Control
{
    private const int ButtonHeight = 50;
    private const int ExtraWideBreakpointPx = 1536;
    private const int Gap = 8;
    private const int WideBreakpointPx = 1280;

    /// <summary>
    /// Each tuple becomes one button, in table order, so its position here decides its grid cell:
    /// index 0 is top-left, and rows fill left to right. Caption is only assigned to the button and
    /// is not bound to any key here.
    /// </summary>
    private static readonly (OperationKind Kind, string Text, string Caption, Color TextColor)[] Actions =
    [
        (OperationKind.Replenish, "Reponer", "Alt+R", Theme.Blue400),
        (OperationKind.Delete, "Eliminar", "Alt+B", Theme.Red400),
        (OperationKind.Winners, "Ganadores", "Alt+G", Theme.Blue400),
        (OperationKind.Pay, "Pagar", "Alt+M", Theme.Orange400),
        (OperationKind.CloseBox, "Cierre", "Alt+J", Theme.Emerald400),
        (OperationKind.LastTicket, "Ultimo", "Alt+U", Theme.Teal400),
        (OperationKind.Results, "Resultados", "Alt+L", Theme.Cyan400),
        (OperationKind.Tickets, "Tickets", "Alt+N", Theme.Sky400),
        (OperationKind.Bills, "Gastos", "Menú", Theme.Blue400),
        (OperationKind.Sales, "Ventas", "Reporte", Theme.Emerald400),
    ];

    private readonly List<PillButton> buttons = new();

    public ActionGrid()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        foreach (var (kind, text, caption, textColor) in Actions)
        {
            var button = new PillButton
            {
                Text = text,
                Caption = caption,
                Font = Theme.Sans(14f, FontStyle.Bold),
                FillColor = Theme.Slate50,
                HoverFillColor = Theme.Slate800,
                BorderColor = Theme.Slate300,
                TextColor = textColor,
                HoverTextColor = Color.White,
                CornerRadius = 12f,
            };
            // kind is the deconstructed loop variable, which is fresh for each iteration, so each
            // lambda raises its own entry's kind.
            button.Click += (_, _) => OperationRequested?.Invoke(this, kind);
            buttons.Add(button);
            Controls.Add(button);
        }
    }

    public event EventHandler<OperationKind>? OperationRequested;

    /// <summary>
    /// Rows come from ceiling division. For 10 buttons at 4 columns, (10+3)/4 = 3 rows, giving 3*50
    /// + 2*8 = 166 px. At 10 columns it is 1 row and 50 px.
    /// </summary>
    public int PreferredHeight(int width)
    {
        var columns = ColumnsFor(width);
        var rows = (buttons.Count + columns - 1) / columns;
        return rows * ButtonHeight + (rows - 1) * Gap;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        var columns = ColumnsFor(Width);
        // Integer division leaves any remainder pixels unused at the right edge. For example, a
        // width of 1000 at 4 columns gives (1000-24)/4 = 244 px per button.
        var itemWidth = (Width - (columns - 1) * Gap) / columns;
        for (var i = 0; i < buttons.Count; i++)
        {
            var row = i / columns;
            var column = i % columns;
            buttons[i].SetBounds(column * (itemWidth + Gap), row * (ButtonHeight + Gap), itemWidth, ButtonHeight);
        }

        base.OnLayout(levent);
    }

    private int ColumnsFor(int width)
    {
        // When the control sits in a form, the form's client width is used and the width argument
        // is ignored, so the breakpoints follow the window rather than this control. A 1300 px
        // window gives 5 columns, and 1600 px gives 10.
        var window = FindForm()?.ClientSize.Width ?? width;
        return window < WideBreakpointPx ? 4 : window < ExtraWideBreakpointPx ? 5 : 10;
    }
}

/*
 * Lays out the ticket panel as a painted title strip, a TicketLinesView filling the middle and a
 * footer with the line count, the total and three buttons. It holds no sale logic: button clicks
 * and the view's line events are re-raised as its own events for the host to handle. Bind hands
 * the ticket to the view. RefreshTicket must be called after each change to update the view, the
 * labels and whether the footer shows. SetProcessing disables the buttons while work runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Sales;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// The right panel of the lottery sale screen: the open ticket, its lines,
/// and the action buttons. Raises events; the hosting screen runs them.
/// </summary>
internal sealed class TicketPanel : Control
{
    private const int TitleHeight = 40;
    private const int FooterHeight = 104;

    private static readonly Color FooterBackground = ColorTranslator.FromHtml("#f1f5f9");

    private readonly TicketLinesView linesView = new();
    private readonly Panel footer = new() { BackColor = FooterBackground };
    private readonly Label countLabel = new()
    {
        AutoSize = true,
        Font = Theme.Sans(12),
        ForeColor = Color.Black,
        BackColor = FooterBackground,
    };

    private readonly Label totalLabel = new()
    {
        AutoSize = true,
        Font = Theme.Sans(13, FontStyle.Bold),
        ForeColor = Color.Black,
        BackColor = FooterBackground,
    };

    private readonly PillButton clearButton;
    private readonly PillButton changeButton;
    private readonly PillButton processButton;
    private SalesTicket ticket = new();

    public TicketPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Slate50;

        // Each button uses its hover colour for the border as well, and every button shows white
        // text on hover.
        clearButton = CreateButton("F2 Limpiar", ColorTranslator.FromHtml("#f0d9d9"),
            ColorTranslator.FromHtml("#b91c1c"), ColorTranslator.FromHtml("#7f1d1d"));
        changeButton = CreateButton("CAMBIAR", ColorTranslator.FromHtml("#d9dff0"),
            Color.Black, ColorTranslator.FromHtml("#1e3a8a"));
        processButton = CreateButton("F4 PROCESAR", Theme.Emerald600, Color.White, Theme.Emerald500);
        processButton.HoverFillColor = Theme.Emerald500;
        processButton.HoverTextColor = Color.White;
        processButton.Font = Theme.Sans(14, FontStyle.Bold);

        clearButton.Click += (_, _) => ClearRequested?.Invoke(this, EventArgs.Empty);
        changeButton.Click += (_, _) => ChangeAmountRequested?.Invoke(this, EventArgs.Empty);
        processButton.Click += (_, _) => ProcessRequested?.Invoke(this, EventArgs.Empty);
        // Line events from the inner view are re-raised with this panel as the sender.
        linesView.LineClicked += (_, line) => LineClicked?.Invoke(this, line);
        linesView.LineRemoved += (_, line) => LineRemoved?.Invoke(this, line);
        footer.Paint += (_, e) =>
        {
            using var top = new Pen(Theme.Slate800);
            e.Graphics.DrawLine(top, 0, 0, footer.Width, 0);
        };
        // Labels and buttons are children of the footer, so hiding the footer hides them too.
        footer.Controls.AddRange(new Control[] { countLabel, totalLabel, clearButton, changeButton, processButton });

        Controls.AddRange(new Control[] { linesView, footer });
    }

    /// <summary>A line was clicked: the right panel edits it.</summary>
    public event EventHandler<TicketLine>? LineClicked;

    /// <summary>The hover X on a line was clicked: the line leaves the ticket.</summary>
    public event EventHandler<TicketLine>? LineRemoved;

    public event EventHandler? ClearRequested;
    public event EventHandler? ChangeAmountRequested;
    public event EventHandler? ProcessRequested;

    public void Bind(SalesTicket salesTicket)
    {
        ticket = salesTicket;
        linesView.Bind(ticket);
        RefreshTicket();
    }

    /// <summary>Totals, count and the empty footer.</summary>
    public void RefreshTicket()
    {
        linesView.RefreshLines();
        countLabel.Text = ticket.Lines.Count + " Jugadas";
        // The total label is AutoSize, so its width follows the text, and PerformLayout below
        // moves it back against the right edge.
        totalLabel.Text = "TOTAL: " + AmountText.Grouped2(ticket.Total);
        // An empty ticket hides the whole footer, and layout then gives its 104 px to the lines
        // view.
        footer.Visible = !ticket.IsEmpty;
        PerformLayout();
    }

    public void SetProcessing(bool processing)
    {
        // Only the footer buttons are disabled; clicks and removals on lines still raise their
        // events.
        processButton.Enabled = !processing;
        clearButton.Enabled = !processing;
        changeButton.Enabled = !processing;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        var footerHeight = footer.Visible ? FooterHeight : 0;
        // Offset 1 px right of the left border and below the title line so both painted lines stay
        // visible: a 400 px tall panel with the footer shown gives the view 400 - 40 - 1 - 104 =
        // 255 px.
        linesView.SetBounds(1, TitleHeight + 1, Math.Max(0, Width - 1),
            Math.Max(0, Height - TitleHeight - 1 - footerHeight));
        footer.SetBounds(1, Height - footerHeight, Math.Max(0, Width - 1), footerHeight);

        var innerWidth = footer.Width - 16;
        countLabel.Location = new Point(8, 10);
        // Placed by its preferred width so it stays right-aligned as the total text grows.
        totalLabel.Location = new Point(footer.Width - 8 - totalLabel.PreferredWidth, 8);
        // The two upper buttons share the inner width with an 8 px gap: a 200 px footer gives 184
        // px inside, then (184 - 8) / 2 = 88 px per button.
        var half = (innerWidth - 8) / 2;
        clearButton.SetBounds(8, 34, half, 28);
        changeButton.SetBounds(8 + half + 8, 34, half, 28);
        // The process button sits alone on the row below and takes the full inner width.
        processButton.SetBounds(8, 68, innerWidth, 32);
        base.OnLayout(levent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var border = new Pen(Theme.Slate800);
        e.Graphics.DrawLine(border, 0, 0, 0, Height);
        e.Graphics.DrawLine(border, 0, TitleHeight, Width, TitleHeight);

        using (var brush = new SolidBrush(Theme.Emerald500))
        {
            e.Graphics.FillRectangle(brush, 12, 13, 4, 14);
        }

        TextRenderer.DrawText(e.Graphics, "Ticket Actual", Theme.Sans(16, FontStyle.Bold),
            new Rectangle(22, 0, Width - 22, TitleHeight), Theme.Slate900,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private static PillButton CreateButton(string text, Color fill, Color textColor, Color hover) => new()
    {
        Text = text,
        Font = Theme.Sans(11, FontStyle.Bold),
        FillColor = fill,
        BorderColor = hover,
        TextColor = textColor,
        HoverFillColor = hover,
        HoverTextColor = Color.White,
        CornerRadius = 8,
    };
}

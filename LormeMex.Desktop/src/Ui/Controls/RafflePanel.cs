/*
 * Draws a fixed-width side column with a painted title, a row of four turn buttons and a
 * RaffleList below them, all tied to one RaffleBoard. Clicking a button sets that turn on the
 * board, restyles every button from board.Turn and rebuilds the list layout. Bind swaps in a new
 * board and hands it to the list. SetHasProducts shows or hides the buttons and the list together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// Right-hand column for the lottery product-detail screen: a turn selector
/// over the available draws.
/// </summary>
internal sealed class RafflePanel : Control
{
    public const int PanelWidth = 109;
    private const int TitleHeight = 30;
    private const int TurnRowHeight = 26;

    /// <summary>
    /// Each entry holds the turn key passed to the board, the button text, the tooltip and the fill
    /// used while that turn is current; the last entry uses RaffleBoard.AllTurns.
    /// </summary>
    private static readonly (string Turn, string Label, string Tip, Color Fill)[] Turns =
    {
        ("M", "M", "Mañana", Theme.Blue600),
        ("T", "T", "Tarde", Theme.Amber600),
        ("N", "N", "Noche", Theme.Slate600),
        (RaffleBoard.AllTurns, "TD", "Todos", Theme.Emerald600),
    };

    private readonly List<(string Turn, PillButton Button, Color Active)> turnButtons = new();
    private readonly ToolTip toolTip = new();
    /// <summary>
    /// Starts as an empty board so StyleTurns, reached from the constructor through SetHasProducts,
    /// has a Turn to read before Bind is called.
    /// </summary>
    private RaffleBoard board = new();

    public RafflePanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Slate50;

        List = new RaffleList();
        foreach (var (turn, label, tip, fill) in Turns)
        {
            var button = new PillButton
            {
                Text = label,
                Font = Theme.Sans(10, FontStyle.Bold),
                CornerRadius = 4,
                BorderColor = null,
            };
            button.Click += (_, _) => SelectTurn(turn);
            toolTip.SetToolTip(button, tip);
            turnButtons.Add((turn, button, fill));
            Controls.Add(button);
        }

        Controls.Add(List);
        Width = PanelWidth;
        SetHasProducts(false);
    }

    public RaffleList List { get; }

    /// <summary>Shows the draws of the given board.</summary>
    public void Bind(RaffleBoard raffleBoard)
    {
        board = raffleBoard;
        List.Bind(board);
        StyleTurns();
    }

    /// <summary>Hidden until the lots of the chosen product have loaded.</summary>
    public void SetHasProducts(bool hasProducts)
    {
        foreach (var (_, button, _) in turnButtons)
        {
            button.Visible = hasProducts;
        }
        List.Visible = hasProducts;
        List.RebuildLayout();
        StyleTurns();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Width minus a 4 px margin on each side and three 2 px gaps, split evenly: at the 109 px
        // width, (109 - 8 - 6) / 4 = 23 px per button after integer division.
        var buttonWidth = (Width - 8 - 3 * 2) / turnButtons.Count;
        for (var i = 0; i < turnButtons.Count; i++)
        {
            turnButtons[i].Button.SetBounds(4 + i * (buttonWidth + 2), TitleHeight + 4, buttonWidth, 20);
        }

        // The list starts below the title line plus the turn row, at 30 + 2 + 26 = 58 px; its
        // height is clamped at zero when the panel is shorter than that.
        var listTop = TitleHeight + 2 + TurnRowHeight;
        List.SetBounds(0, listTop, Width - 1, Math.Max(0, Height - listTop));
        base.OnLayout(levent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var border = new Pen(Theme.Slate800);
        e.Graphics.DrawLine(border, Width - 1, 0, Width - 1, Height);
        e.Graphics.DrawLine(border, 0, TitleHeight, Width - 1, TitleHeight);
        // The divider under the turn row appears only while the list, and with it the buttons, is
        // visible.
        if (List.Visible)
        {
            e.Graphics.DrawLine(border, 0, TitleHeight + TurnRowHeight, Width - 1, TitleHeight + TurnRowHeight);
        }

        TextRenderer.DrawText(e.Graphics, "SORTEOS", Theme.Sans(10, FontStyle.Bold),
            new Rectangle(0, 0, Width - 1, TitleHeight), Theme.Slate400,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    private void SelectTurn(string turn)
    {
        board.SetTurn(turn);
        StyleTurns();
        List.RebuildLayout();
    }

    private void StyleTurns()
    {
        foreach (var (turn, button, active) in turnButtons)
        {
            // Matched by string equality against board.Turn; a turn key that matches no entry
            // leaves all four buttons in the grey style.
            var isCurrent = board.Turn == turn;
            button.FillColor = isCurrent ? active : Theme.Slate300;
            button.HoverFillColor = isCurrent ? active : Theme.Slate400;
            button.TextColor = isCurrent ? Color.White : Theme.Slate600;
            button.HoverTextColor = isCurrent ? Color.White : Theme.Slate800;
            button.Invalidate();
        }

        Invalidate();
    }
}

/*
 * Provides an entry panel with a selection box, an amount box, a play button and a tile grid of
 * lottery numbers. The panel does not interpret what is typed or clicked. It raises
 * SelectionTextChanged, AnimalClicked, PlayRequested and EscapeToRaffles, and the host pushes
 * state back through ShowAnimals and ShowSelection. The updatingText flag keeps text written by
 * ShowSelection from being reported back as user input. Keyboard flow runs in both directions:
 * Enter moves from the selection box to the amount box and then plays, and Escape steps back from
 * the amount box to the selection box and then out to the raffles.
 */
using LormeMex.Core.Lotteries;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

internal sealed class AnimalEntryPanel : Control
{
    private const int InputHeight = 50;
    /// <summary>
    /// The scroll buttons appear only when there are more than this many items. With 38 items
    /// neither button shows; with 39, both do.
    /// </summary>
    private const int ScrollButtonsThreshold = 38;
    private const int NarrowLayoutWidthPx = 800;
    private const int CompactLayoutWidthPx = 1280;
    private const int CompactLayoutHeightPx = 680;
    private const int WideTileSizePx = 96;
    private const int CompactTileSizePx = 66;
    private const int NarrowTileSizePx = 55;

    private readonly LabeledInput selectionInput = new("Selección", "Ej: 1.10.25") { Height = InputHeight };
    private readonly LabeledInput amountInput = new("Monto", "0.00") { Height = InputHeight };
    private readonly PillButton playButton;
    private readonly PillButton downButton;
    private readonly PillButton upButton;
    private readonly ImageTileGrid grid = new();
    /// <summary>
    /// This is true only while ShowSelection writes the selection text, so the TextChanged handler
    /// can tell host updates apart from typing.
    /// </summary>
    private bool updatingText;

    public AnimalEntryPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Slate50;
        playButton = new PillButton
        {
            Text = "JUGAR ›",
            Font = Theme.Sans(14f, FontStyle.Bold),
            FillColor = Theme.Slate300,
            HoverFillColor = Theme.Slate700,
            BorderColor = null,
            TextColor = Theme.Slate900,
            HoverTextColor = Color.White,
            CornerRadius = 12f,
        };
        playButton.Click += (_, _) => PlayRequested?.Invoke(this, EventArgs.Empty);
        downButton = CreateScrollButton("ABAJO ▾", () => grid.ScrollToBottom());
        upButton = CreateScrollButton("ARRIBA ▴", () => grid.ScrollToTop());
        SelectionBox.TextChanged += (_, _) =>
        {
            if (!updatingText) SelectionTextChanged?.Invoke(this, SelectionBox.Text);
        };
        SelectionBox.KeyDown += OnSelectionKeyDown;
        AmountBox.KeyDown += OnAmountKeyDown;
        // BeginInvoke defers SelectAll until after the Enter event has returned, so the select-all
        // runs once focus handling for the box has finished and the whole amount ends up selected.
        AmountBox.Enter += (_, _) => BeginInvoke(new Action(AmountBox.SelectAll));
        InputFilters.AllowAmount(AmountBox);
        // After a tile click, focus moves to the amount box so the user can type the amount
        // straight away.
        grid.ItemClicked += (_, animal) =>
        {
            AnimalClicked?.Invoke(this, animal);
            AmountBox.Focus();
        };
        Controls.AddRange([selectionInput, amountInput, playButton, downButton, upButton, grid]);
    }

    public event EventHandler? PlayRequested;
    public event EventHandler? EscapeToRaffles;
    public event EventHandler<string>? SelectionTextChanged;
    public event EventHandler<LotteryNumber>? AnimalClicked;

    public TextBox SelectionBox => selectionInput.Input;
    public TextBox AmountBox => amountInput.Input;

    /// <summary>
    /// Visibility of the scroll buttons changes where the grid starts, so PerformLayout is called
    /// to reposition everything.
    /// </summary>
    public void ShowAnimals(IReadOnlyList<LotteryNumber> animals,
        Func<LotteryNumber, Task<Image>?> imageProvider, Func<LotteryNumber, bool> isSelected)
    {
        grid.SetItems(animals, imageProvider, isSelected);
        downButton.Visible = animals.Count > ScrollButtonsThreshold;
        upButton.Visible = animals.Count > ScrollButtonsThreshold;
        PerformLayout();
    }

    public void ShowSelection(string text)
    {
        // The try/finally resets the flag even if setting the text throws; otherwise every later
        // user edit would be silently dropped.
        updatingText = true;
        try
        {
            InputFilters.SetTextKeepingCaret(SelectionBox, text);
        }
        finally
        {
            updatingText = false;
        }

        // RefreshSelection is called only after the new text is in place.
        grid.RefreshSelection();
    }

    public void FocusSelection()
    {
        SelectionBox.Focus();
        // Moving the caret to the end lets typing continue the existing selection instead of
        // replacing it.
        SelectionBox.SelectionStart = SelectionBox.TextLength;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        var width = Width;
        // For a width of 1000, inputWidth = min(280, 420) = 280 and amountWidth = 200. The group
        // is then 280+200+110+24 = 614, where 24 is the two 12 px gaps, and groupLeft is
        // (1000-614)/2 = 193.
        var inputWidth = Math.Min(280, (width - 160) / 2);
        var amountWidth = Math.Min(200, (width - 160) / 2);
        var groupWidth = inputWidth + amountWidth + 110 + 24;
        var groupLeft = (width - groupWidth) / 2;
        selectionInput.SetBounds(groupLeft, 0, inputWidth, InputHeight);
        amountInput.SetBounds(selectionInput.Right + 12, 0, amountWidth, InputHeight);
        playButton.SetBounds(amountInput.Right + 12, 5, 110, 40);
        const int gridTop = 58;
        var scrollTop = gridTop;
        // Only downButton is checked because ShowAnimals always sets both buttons to the same
        // visibility. The up button sits rightmost, 16 px from the edge, and the grid moves down
        // 36 px (28 for the buttons plus an 8 px gap).
        if (downButton.Visible)
        {
            upButton.SetBounds(width - 16 - 100, scrollTop, 100, 28);
            downButton.SetBounds(upButton.Left - 8 - 100, scrollTop, 100, 28);
            scrollTop += 36;
        }

        // Outside a form, Size.Empty has width 0, which counts as narrow and gives 55 px tiles.
        grid.MinTileSize = TileSizeFor(FindForm()?.ClientSize ?? Size.Empty);
        // Math.Max keeps the grid size from going negative when the panel is smaller than its
        // margins.
        grid.SetBounds(8, scrollTop, Math.Max(0, width - 16), Math.Max(0, Height - scrollTop - 8));
        base.OnLayout(levent);
    }

    /// <summary>
    /// The form's client size picks the tile size. For example, 1366x768 gives 96 px, 1280x600
    /// gives 66 px, and any width up to 800 gives 55 px regardless of height.
    /// </summary>
    private static int TileSizeFor(Size window)
    {
        if (window.Width <= NarrowLayoutWidthPx) return NarrowTileSizePx;
        return window.Width >= CompactLayoutWidthPx && window.Height >= CompactLayoutHeightPx
            ? WideTileSizePx : CompactTileSizePx;
    }

    private static PillButton CreateScrollButton(string text, Action onClick)
    {
        var button = new PillButton
        {
            Text = text,
            Font = Theme.Sans(13f, FontStyle.Bold),
            FillColor = Theme.Slate300,
            HoverFillColor = Theme.Slate700,
            BorderColor = Theme.Slate700,
            TextColor = Theme.Slate800,
            HoverTextColor = Color.White,
            CornerRadius = 4f,
            Visible = false,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void OnSelectionKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Return:
                // SuppressKeyPress keeps Enter and Escape from being handled as a keystroke by the
                // text box itself.
                e.SuppressKeyPress = true;
                AmountBox.Focus();
                break;
            case Keys.Escape:
                e.SuppressKeyPress = true;
                EscapeToRaffles?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private void OnAmountKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Return:
                e.SuppressKeyPress = true;
                // Enter in the amount box raises the same PlayRequested event as clicking the play
                // button.
                PlayRequested?.Invoke(this, EventArgs.Empty);
                break;
            case Keys.Escape:
                e.SuppressKeyPress = true;
                FocusSelection();
                break;
        }
    }
}

/*
 * Builds the play-entry area and positions each child by hand in OnLayout. Button clicks and
 * Enter/Escape keys become events for the owner, which does the actual work. The keypad types into
 * whichever text box last received focus, tracked in activeInput. The number box is sanitized on
 * every change, and the wildcard grid is shown only for a non-empty list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LormeMex.Core.Lotteries;
using LormeMex.Core.Sales;
using LormeMex.Desktop.Infrastructure;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// The play-entry area: Permuta/Serie/Terminal action buttons, number + amount inputs, a PLAY
/// button, a 3x4 keypad and a scrollable wildcard grid.
/// </summary>
internal sealed class LotteryEntryPanel : Control
{
    const int ActionRowHeight = 30;
    const int InputRowTop = 40;
    const int InputHeight = 55;
    const int KeypadTop = 110;
    const int KeyHeight = 36;
    const int KeyGap = 8;
    const int MaxKeypadWidth = 300;
    /// <summary>
    /// Eleven keys here plus the backspace added later make 12, filling a 3-column keypad in 4
    /// rows.
    /// </summary>
    static readonly string[] KeypadKeys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0" };
    readonly PillButton permutationButton;
    readonly PillButton seriesButton;
    readonly PillButton terminalButton;
    readonly LabeledInput numberInput = new LabeledInput("Número", "---");
    readonly LabeledInput amountInput = new LabeledInput("Monto", "0.00");
    readonly List<PillButton> keypad = new List<PillButton>();
    readonly ImageTileGrid wildcards = new ImageTileGrid { FixedColumns = 4, BackColor = Theme.Slate200 };
    readonly PillButton playButton;
    /// <summary>
    /// Target of keypad presses; starts as the number box and is updated by each box's Enter
    /// handler.
    /// </summary>
    TextBox activeInput;

    public LotteryEntryPanel()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Slate50;
        activeInput = numberInput.Input;
        permutationButton = CreateActionButton("Permuta (Alt+P)", ColorTranslator.FromHtml("#dbe3f1"), ColorTranslator.FromHtml("#1e40af"));
        seriesButton = CreateActionButton("Serie (Alt+S)", ColorTranslator.FromHtml("#ebe3f3"), ColorTranslator.FromHtml("#6b21a8"));
        terminalButton = CreateActionButton("Terminal (Alt+T)", ColorTranslator.FromHtml("#efe6da"), ColorTranslator.FromHtml("#92400e"));
        permutationButton.Click += (_, _) => PermutationRequested?.Invoke(this, EventArgs.Empty);
        seriesButton.Click += (_, _) => SeriesRequested?.Invoke(this, EventArgs.Empty);
        terminalButton.Click += (_, _) => TerminalRequested?.Invoke(this, EventArgs.Empty);

        playButton = new PillButton
        {
            Text = "JUGAR ›",
            Font = Theme.Sans(14, FontStyle.Bold),
            FillColor = Theme.Slate300,
            HoverFillColor = Theme.Slate700,
            BorderColor = null,
            TextColor = Theme.Slate900,
            HoverTextColor = Color.White,
            CornerRadius = 12,
        };
        playButton.Click += (_, _) => PlayRequested?.Invoke(this, EventArgs.Empty);

        // Setting the sanitized text raises TextChanged again; the second pass stops once Sanitize
        // returns the text unchanged.
        NumberBox.TextChanged += (_, _) => InputFilters.SetTextKeepingCaret(NumberBox, NumberEntry.Sanitize(NumberBox.Text));
        NumberBox.Enter += (_, _) => activeInput = NumberBox;
        AmountBox.Enter += (_, _) =>
        {
            activeInput = AmountBox;
            // WinForms selects all on mouse-down, which would discard this happening on click.
            BeginInvoke((Action)AmountBox.SelectAll);
        };
        InputFilters.AllowAmount(AmountBox);
        NumberBox.KeyDown += OnNumberKeyDown;
        AmountBox.KeyDown += OnAmountKeyDown;
        foreach (string key in KeypadKeys)
        {
            // A foreach variable is fresh on each iteration, so each lambda types its own key.
            keypad.Add(CreateKey(key, Theme.Slate300, Color.Black, () => TypeKey(key)));
        }

        // The twelfth key lands in row 3, column 2 of the keypad.
        keypad.Add(CreateKey("←", ColorTranslator.FromHtml("#f3dede"), Theme.Red400, RemoveLastCharacter));
        wildcards.ItemClicked += (_, wildcard) =>
        {
            WildcardClicked?.Invoke(this, wildcard);
            // Choosing a wildcard moves the user straight on to the amount.
            AmountBox.Focus();
        };
        Controls.AddRange([permutationButton, seriesButton, terminalButton, numberInput, amountInput, playButton, wildcards]);
        Controls.AddRange(keypad.Cast<Control>().ToArray());
        wildcards.Visible = false;
    }

    public event EventHandler? PlayRequested;
    public event EventHandler? PermutationRequested;
    public event EventHandler? SeriesRequested;
    public event EventHandler? TerminalRequested;
    public event EventHandler? EscapeToRaffles;
    public event EventHandler<LotteryNumber>? WildcardClicked;

    public TextBox NumberBox => numberInput.Input;

    public TextBox AmountBox => amountInput.Input;

    public void ShowWildcards(IReadOnlyList<LotteryNumber> signs, Func<LotteryNumber, Task<Image>> imageProvider, Func<LotteryNumber, bool> isSelected)
    {
        // A null or empty list hides the grid and leaves its previous items in place.
        bool shown = signs is not null && signs.Count > 0;
        if (shown)
        {
            wildcards.SetItems(signs!, imageProvider, isSelected);
        }

        wildcards.Visible = shown;
        PerformLayout();
    }

    public void RefreshWildcards() => wildcards.RefreshSelection();

    public void FocusNumber()
    {
        NumberBox.Focus();
        NumberBox.SelectionStart = NumberBox.TextLength;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        int width = Width;
        const int actionWidth = 140;
        // Three 140px buttons with two 8px gaps take 436px; at width 800 they start at 182.
        int actionLeft = (width - (actionWidth * 3 + 16)) / 2;
        permutationButton.SetBounds(actionLeft, 0, actionWidth, ActionRowHeight);
        seriesButton.SetBounds(actionLeft + actionWidth + 8, 0, actionWidth, ActionRowHeight);
        terminalButton.SetBounds(actionLeft + (actionWidth + 8) * 2, 0, actionWidth, ActionRowHeight);

        // At width 800 each half is 320, so the widths clamp to 280 and 200.
        int numberWidth = Math.Min(280, (width - 160) / 2);
        int amountWidth = Math.Min(200, (width - 160) / 2);
        // The row is number + amount + the play button (110 wide) + two 12px gaps. At width 800
        // that is 614, so rowLeft is 93.
        int rowLeft = (width - (numberWidth + amountWidth + 110 + 24)) / 2;
        numberInput.SetBounds(rowLeft, InputRowTop, numberWidth, InputHeight);
        amountInput.SetBounds(numberInput.Right + 12, InputRowTop, amountWidth, InputHeight);
        // The 40px button is centered in the 55px input row, 7px down.
        playButton.SetBounds(amountInput.Right + 12, InputRowTop + (InputHeight - 40) / 2, 110, 40);

        // Splits the width into two halves with 16px margins and a 16px middle gap. At width 800
        // the half is 376, the keypad clamps to 300, starts at 54 and keys are (300 - 16) / 3 = 94
        // wide.
        int panelWidth = (width - 48) / 2;
        int keypadWidth = Math.Min(MaxKeypadWidth, panelWidth);
        int keypadLeft = 16 + (panelWidth - keypadWidth) / 2;
        int buttonWidth = (keypadWidth - KeyGap * 2) / 3;
        for (int i = 0; i < keypad.Count; i++)
        {
            // Keys fill row by row; the fourth row starts at 110 + 3 * 44 = 242.
            int row = i / 3;
            int column = i % 3;
            keypad[i].SetBounds(keypadLeft + column * (buttonWidth + KeyGap), KeypadTop + row * (KeyHeight + KeyGap), buttonWidth, KeyHeight);
        }

        // The wildcard grid takes the right half and the remaining height minus 8, clamped at
        // zero.
        wildcards.SetBounds(32 + panelWidth, KeypadTop, panelWidth, Math.Max(0, Height - KeypadTop - 8));
        base.OnLayout(levent);
    }

    static PillButton CreateActionButton(string text, Color fill, Color textColor) =>
        new PillButton
        {
            Text = text,
            Font = Theme.Sans(12, FontStyle.Bold),
            FillColor = fill,
            HoverFillColor = Theme.Slate300,
            BorderColor = textColor,
            TextColor = textColor,
            HoverTextColor = textColor,
            CornerRadius = 8,
        };

    static PillButton CreateKey(string text, Color fill, Color textColor, Action onClick)
    {
        var button = new PillButton
        {
            Text = text,
            Font = Theme.Sans(24, FontStyle.Bold),
            FillColor = fill,
            HoverFillColor = Theme.Slate400,
            BorderColor = Theme.Slate700,
            TextColor = textColor,
            HoverTextColor = textColor,
            CornerRadius = 12,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Keys append at the end whatever the caret position. The amount box ignores the keypad's "."
    /// and the number box rejects a "." right after another. Setting Text bypasses the amount box's
    /// KeyPress filter; the number box is still sanitized by its TextChanged handler.
    /// </summary>
    void TypeKey(string key)
    {
        if (activeInput == AmountBox)
        {
            if (key != ".")
            {
                AmountBox.Text += key;
            }
        }
        else if (key != "." || !NumberBox.Text.EndsWith(".", StringComparison.Ordinal))
        {
            NumberBox.Text += key;
        }

        activeInput.Focus();
        activeInput.SelectionStart = activeInput.TextLength;
    }

    /// <summary>
    /// Removes the final character rather than the one before the caret; an empty box is left as it
    /// is.
    /// </summary>
    void RemoveLastCharacter()
    {
        if (activeInput.TextLength > 0)
        {
            activeInput.Text = activeInput.Text.Substring(0, activeInput.TextLength - 1);
        }

        activeInput.Focus();
        activeInput.SelectionStart = activeInput.TextLength;
    }

    /// <summary>
    /// SuppressKeyPress stops the key from reaching the text box as a character. Enter moves on to
    /// the amount, and Escape asks the owner to return to the raffle list.
    /// </summary>
    void OnNumberKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            e.SuppressKeyPress = true;
            AmountBox.Focus();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            EscapeToRaffles?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Enter plays exactly as the PLAY button does; Escape goes back to the number with the caret
    /// at its end.
    /// </summary>
    void OnAmountKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return)
        {
            e.SuppressKeyPress = true;
            PlayRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            FocusNumber();
        }
    }
}

/*
 * Factory methods for the themed inputs and captions that dialogs place in a DarkDialog. Each call
 * returns a new unparented control carrying the theme colors and fonts plus whatever input limits
 * its arguments ask for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LormeMex.Core.Currencies;
using LormeMex.Desktop.Ui.Controls;

namespace LormeMex.Desktop.Ui.Dialogs;

/// <summary>The themed inputs and captions that the dialogs put in a <see cref="DarkDialog"/>.</summary>
internal static class DialogInputs
{
    private const int ScrollMaxHeight = 420;

    /// <summary>A text box shaped by its field: placeholder, amount or digit filter, length and first value.</summary>
    public static TextBox Text(PromptField field, int width)
    {
        var box = new TextBox
        {
            Width = width,
            Font = Theme.Sans(18f),
            BackColor = Theme.Slate900,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Text = field.InitialValue ?? string.Empty,
        };
        // A maximum of zero or less leaves the TextBox default limit.
        if (field.MaxLength > 0)
        {
            box.MaxLength = field.MaxLength;
        }

        if (field.Numeric)
        {
            InputFilters.AllowAmount(box);
        }

        // Blocks every typed character that is neither a digit nor a control character, so keys
        // such as backspace still work; it can apply together with the amount filter.
        if (field.DigitsOnly)
        {
            box.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
        }

        CueBanner.Set(box, field.Placeholder);
        return box;
    }

    /// <summary>
    /// The day-first format is fixed and does not follow the machine's culture.
    /// </summary>
    public static DateTimePicker Date(DateTime value, int width) => new()
    {
        Width = width,
        Font = Theme.Sans(18f),
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd/MM/yyyy",
        Value = value,
    };

    public static CheckBox Check(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.Sans(16f),
        ForeColor = Color.White,
    };

    public static Label Caption(string text, Color? color = null, float size = 15f, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.Sans(size, style),
        ForeColor = color ?? Color.White,
    };

    /// <summary>A drop-down of the currencies, the first one chosen.</summary>
    public static ComboBox Select(IReadOnlyList<Currency> currencies, int width)
    {
        var box = new ComboBox
        {
            Width = width,
            Font = Theme.Sans(18f),
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        foreach (var currency in currencies)
        {
            // The Currency objects themselves are the items, so the list shows their ToString text
            // and SelectedItem returns a Currency.
            box.Items.Add(currency);
        }

        // An empty list leaves no selection, with SelectedIndex at -1.
        if (box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
        }

        return box;
    }

    /// <summary>Shows the content at its height, scrolling beyond <see cref="ScrollMaxHeight"/>.</summary>
    public static Control ScrollArea(Control content, int width)
    {
        var area = new Panel { AutoScroll = true, Width = width };
        area.Controls.Add(content);
        // Lays out the auto-sized content before measuring, so its real height is known.
        content.PerformLayout();
        var height = Math.Max(content.Height, content.GetPreferredSize(new Size(width, 0)).Height);
        // The taller of its current and preferred height, plus 4, is capped at 420. Content 300
        // high gives 304 with no scrolling; content 900 high gives 420 and a scroll bar.
        area.Height = Math.Min(height + 4, ScrollMaxHeight);
        return area;
    }
}

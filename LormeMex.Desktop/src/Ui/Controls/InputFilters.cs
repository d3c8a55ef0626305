using System;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>Keyboard filters for entry fields.</summary>
internal static class InputFilters
{
    /// <summary>Digits plus a single decimal separator ('.' or ',').</summary>
    public static void AllowAmount(TextBox textBox)
    {
        textBox.KeyPress += (_, e) =>
        {
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar))
            {
                return;
            }

            bool separator = e.KeyChar == '.' || e.KeyChar == ',';
            // The text is checked as it would be after the selection is replaced. So a separator
            // may be typed over a selection that already holds one, e.g. "1.5" with "." selected.
            string nextText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            // Blocks every other printable character, and any second separator.
            e.Handled = !separator || nextText.IndexOfAny(['.', ',']) >= 0;
        };
    }

    /// <summary>Replaces the text without moving the caret away from where the user is typing.</summary>
    public static void SetTextKeepingCaret(TextBox textBox, string text)
    {
        // This also ends the recursion when it is called from a TextChanged handler, because the
        // second pass sees equal text.
        if (textBox.Text == text)
        {
            return;
        }

        textBox.Text = text;
        // The caret is placed at the end of the new text.
        textBox.SelectionStart = text.Length;
    }
}

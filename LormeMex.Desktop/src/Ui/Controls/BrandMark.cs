/*
 * Draws a fixed three-part wordmark, each part in its own theme color, centred in a transparent,
 * non-focusable control. The constructor sizes the control to the measured word, and OnPaint
 * measures each part again to place the parts left to right from a centred start. Both use
 * no-padding text metrics, so the parts sit flush against each other.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>
/// The wordmark drawn in three colored parts, each measured and placed side by side
/// and the whole word centred in the control.
/// </summary>
internal sealed class BrandMark : Control
{
    /// <summary>
    /// Painted in array order. Each part's measured width moves the next part to the right.
    /// </summary>
    private static readonly (string Text, Color Color)[] Parts =
    {
        ("BE", Theme.Green500), ("T", Theme.Yellow500), ("F4", Theme.Blue500),
    };

    public BrandMark(float fontSize)
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer,
            true);
        // The mark is decorative, so it is kept out of focus and tab navigation.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        Font = Theme.Sans(fontSize, FontStyle.Bold);
        // Size comes from the Font set on the line above. It is computed only here, so a later
        // Font change does not resize the control.
        Size = MeasureWord();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Starts the word so it is centred horizontally. For example, a control 300 px wide with a
        // 200 px word gives x = 50. If the control is narrower than the word, x goes negative and
        // the ends are clipped.
        var x = (Width - MeasureWord().Width) / 2;
        foreach (var (text, color) in Parts)
        {
            // Each part is centred vertically on its own height, so parts with different heights
            // still share the control's middle line.
            var size = TextRenderer.MeasureText(e.Graphics, text, Font, Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(
                e.Graphics,
                text,
                Font,
                new Point(x, (Height - size.Height) / 2),
                color,
                TextFormatFlags.NoPadding);
            x += size.Width;
        }
    }

    /// <summary>
    /// Width is the sum of the part widths and height is the tallest part. This uses the same
    /// NoPadding flags as OnPaint, so the size it returns matches what gets drawn.
    /// </summary>
    private Size MeasureWord()
    {
        var width = 0;
        var height = 0;
        foreach (var (text, _) in Parts)
        {
            var size = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding);
            width += size.Width;
            height = Math.Max(height, size.Height);
        }

        return new Size(width, height);
    }
}

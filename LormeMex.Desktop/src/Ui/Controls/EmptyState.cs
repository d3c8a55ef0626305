/*
 * Shows a centred, transparent placeholder: a large wordmark with a one-line hint under it.
 * OnLayout stacks the two children with 8 px between them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>The selection area's placeholder — transparent, so whatever is behind it shows through.</summary>
internal sealed class EmptyState : Control
{
    private const float BrandFontSizePx = 96f;

    /// <summary>
    /// The BrandMark sizes itself in its constructor, so brand.Height is already set when OnLayout
    /// runs.
    /// </summary>
    private readonly BrandMark brand = new(BrandFontSizePx);
    private readonly Label hint = new()
    {
        Text = "Seleccione una lotería o animalito para comenzar",
        AutoSize = true,
        ForeColor = Theme.Slate600,
        BackColor = Color.Transparent,
        Font = Theme.Sans(14, FontStyle.Regular),
    };

    public EmptyState()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Controls.AddRange(new Control[] { brand, hint });
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Total stack height. For example, a 120 px mark plus the 8 px gap plus a 25 px hint gives
        // 153.
        var stack = brand.Height + 8 + hint.Height;
        // In a control shorter than the stack, the clamp pins the mark to the top instead of
        // pushing it above the visible area.
        var top = Math.Max(0, (Height - stack) / 2);
        brand.Location = new Point((Width - brand.Width) / 2, top);
        hint.Location = new Point((Width - hint.Width) / 2, brand.Bottom + 8);
        base.OnLayout(levent);
    }
}

/*
 * Paints a filled rounded frame with an uppercase caption and hosts a borderless text box placed
 * under the caption. The frame gains an emerald border while the text box has focus, driven by
 * focus handlers attached to each child added. A click on the frame moves focus into the text box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>An uppercase caption above a borderless text field inside a filled, rounded frame.</summary>
internal sealed class LabeledInput : Control
{
    const int CaptionHeight = 18;
    const int SidePadding = 12;
    readonly string caption;

    public LabeledInput(string caption, string placeholder)
    {
        this.caption = caption.ToUpperInvariant();
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.IBeam;
        Input = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Slate300,
            ForeColor = Theme.Slate900,
            Font = Theme.Mono(18, FontStyle.Bold),
        };
        CueBanner.Set(Input, placeholder);
        Controls.Add(Input);
        Height = 55;
        // Clicks on the caption or padding still reach the text box.
        Click += (_, _) => Input.Focus();
    }

    public TextBox Input { get; }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Top 24 sits below the caption (4 + 18); width minus 24 leaves 12px padding on each side.
        Input.SetBounds(SidePadding, 24, Width - 24, Input.PreferredHeight);
        base.OnLayout(levent);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the anti-aliased edge inside the control bounds.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        const float radius = 12;
        Color fill = Theme.Slate300;
        Color? border = Input.Focused ? Theme.Emerald500 : null;
        Drawing.FillRounded(e.Graphics, rect, radius, fill, border);
        TextRenderer.DrawText(
            e.Graphics,
            caption,
            Theme.Sans(12, FontStyle.Bold),
            new Rectangle(SidePadding, 4, Width - SidePadding, CaptionHeight),
            Theme.Slate500,
            TextFormatFlags.NoPadding);
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // The border depends on Input.Focused, so each focus change must repaint the frame.
        e.Control.GotFocus += (_, _) => Invalidate();
        e.Control.LostFocus += (_, _) => Invalidate();
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>A band with alerts scrolling right to left, looping. Paused while hidden.</summary>
internal sealed class MarqueeBar : Control
{
    const int TickIntervalMs = 25;
    /// <summary>
    /// Each 25ms tick moves 0.12% of the width, i.e. 4.8% per second. The 220% run from 100 to -120
    /// takes 1833 ticks, about 46 s per loop.
    /// </summary>
    const float StepPercent = 0.12f;
    const float StartPercent = 100;
    const float ResetPercent = -120;
    const string Separator = "     •     ";
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = TickIntervalMs };
    float positionPercent = StartPercent;
    string text = string.Empty;

    public MarqueeBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Theme.Slate300;
        Font = Theme.Sans(14, FontStyle.Bold);
        Height = 29;
        timer.Tick += (_, _) => Advance();
    }

    public void SetAlerts(IReadOnlyList<string> alerts)
    {
        text = string.Join(Separator, alerts);
        // Visible reads back false while any parent is hidden, so the timer then stays off until
        // OnVisibleChanged starts it. An empty list hides the bar and stops the timer.
        Visible = alerts.Count > 0;
        positionPercent = StartPercent;
        timer.Enabled = Visible;
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Also raised when a parent shows or hides, so the bar scrolls only while it is seen.
        timer.Enabled = Visible;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var rule = new Pen(Theme.Slate400))
        {
            e.Graphics.DrawLine(rule, 0, Height - 1, Width, Height - 1);
        }

        // Position is a percentage of the width. With width 1000, 100 starts at the right edge
        // (1000) and -120 ends at -1200.
        int x = (int)(Width * positionPercent / StartPercent);
        TextRenderer.DrawText(
            e.Graphics,
            text,
            Font,
            new Rectangle(x, 0, short.MaxValue, Height - 1),
            Color.Black,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
        }

        base.Dispose(disposing);
    }

    void Advance()
    {
        positionPercent -= StepPercent;
        if (positionPercent < ResetPercent)
        {
            positionPercent = StartPercent;
        }

        Invalidate();
    }
}

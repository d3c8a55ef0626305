/*
 * Holds static GDI+ helpers used by the owner-drawn controls: translate-aware text drawing, a
 * rounded-rectangle path, filling it with an optional border, and aspect-preserving image
 * placement with optional opacity. FillRounded builds its path with RoundedRectangle and disposes
 * the path, brush and pen it creates. RoundedRectangle instead hands its path to the caller, who
 * must dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LormeMex.Desktop.Ui.Controls;

/// <summary>Shared GDI+ helpers.</summary>
internal static class Drawing
{
    /// Draws text honouring the graphics' translate transform.
    public static void Text(
        Graphics graphics,
        string text,
        Font font,
        Rectangle bounds,
        Color color,
        TextFormatFlags flags)
    {
        // TextRenderer ignores a Graphics translate transform unless this flag is added. Without
        // it, text would land at untranslated coordinates when a caller has shifted the origin.
        TextRenderer.DrawText(graphics, text, font, bounds, color, flags | TextFormatFlags.PreserveGraphicsTranslateTransform);
    }

    public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is capped by the shorter side. For example, a radius of 12 on a
        // 100x20 box gives a diameter of 20, so the ends become full semicircles instead of
        // overlapping arcs.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        // A zero, negative or empty size leaves no room for arcs, so a plain rectangle is used
        // instead.
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // The four arcs run clockwise from the top-left corner. GraphicsPath joins consecutive
        // arcs with straight edges, and CloseFigure adds the final left edge.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static void FillRounded(Graphics graphics, RectangleF bounds, float radius, Color fill, Color? border = null)
    {
        using var path = RoundedRectangle(bounds, radius);
        using var brush = new SolidBrush(fill);
        graphics.FillPath(brush, path);
        if (border is { } color)
        {
            using var pen = new Pen(color);
            graphics.DrawPath(pen, path);
        }
    }

    /// <summary>Scales an image to fit inside <paramref name="bounds"/>, centered, preserving its aspect.</summary>
    public static void DrawImageContained(Graphics graphics, Image image, Rectangle bounds, float opacity = 1f)
    {
        // The smaller of the two ratios makes the image fit both dimensions. For example, a
        // 200x100 image in a 100x100 box gives a scale of 0.5, so it is drawn 100x50 with a 25 px
        // gap above and below.
        var scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
        var width = (int)(image.Width * scale);
        var height = (int)(image.Height * scale);
        var target = new Rectangle(
            bounds.Left + (bounds.Width - width) / 2,
            bounds.Top + (bounds.Height - height) / 2,
            width,
            height);

        // Full opacity takes the plain DrawImage path and skips creating ImageAttributes.
        if (opacity >= 1f)
        {
            graphics.DrawImage(image, target);
            return;
        }

        using var attributes = new ImageAttributes();
        // A default ColorMatrix is identity. Setting Matrix33 scales only the alpha channel, so
        // 0.5 draws the image half transparent.
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        graphics.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
    }
}

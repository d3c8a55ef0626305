using System.Drawing;
using System.IO;

namespace LormeMex.Desktop.Ui;

/// <summary>Images built into the program: the currency flags (blank placeholders, the art is missing).</summary>
internal static class EmbeddedImages
{
    /// <summary>The flag of a currency code, or null when none is embedded.</summary>
    public static Image? Flag(string currencyCode)
    {
        using var stream = typeof(EmbeddedImages).Assembly.GetManifestResourceStream("LormeMex.Desktop.Flags." + currencyCode + ".png");
        if (stream == null)
        {
            return null;
        }

        // The bitmap is copied so it does not depend on the resource stream.
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }
}

/*
 * Builds the raw byte stream for a receipt printer: an initialize command, then the text reduced
 * to printable ASCII, a closing line feed if one is needed, a clamped number of extra feed lines,
 * and an optional partial cut.
 */
namespace LormeMex.Core.Printing;

public static class EscPosDocument
{
    private const byte Escape = 0x1B;
    private const byte GroupSeparator = 0x1D;
    private const byte LineFeed = 0x0A;
    private const byte InitializeCommand = 0x40;
    private const byte CutCommand = 0x56;
    private const byte PartialCut = 0x01;

    public static byte[] Build(string text, PrinterSettings settings)
    {
        var commands = new List<byte> { Escape, InitializeCommand };
        var payload = PrintableText.ToAscii(text);
        commands.AddRange(System.Text.Encoding.ASCII.GetBytes(payload));
        // Terminates the last line so that the extra feeds begin after it.
        if (!payload.EndsWith("\n", StringComparison.Ordinal))
            commands.Add(LineFeed);

        // Clamped to 0..MaxFeedLines whatever the settings hold.
        var feedLines = Math.Max(0, Math.Min(settings.FeedLines, PrinterSettings.MaxFeedLines));
        for (var feedLine = 0; feedLine < feedLines; feedLine++)
            commands.Add(LineFeed);

        if (settings.CutPaper)
            commands.AddRange([GroupSeparator, CutCommand, PartialCut]);

        return [.. commands];
    }
}

/*
 * Stores printer options, defaulting to cutting paper and 4 extra feed lines.
 */
namespace LormeMex.Core.Printing;

public sealed class PrinterSettings
{
    public const int DefaultFeedLines = 4;
    public const int MaxFeedLines = 15;

    public string? PrinterName { get; set; }
    public PrintMode Mode { get; set; }
    public bool CutPaper { get; set; } = true;
    public int FeedLines { get; set; } = DefaultFeedLines;

    /// <summary>
    /// Derived from PrinterName, so it is left out of the JSON.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(PrinterName);
}

/*
 * Holds the application's fixed colour palette and a shared font cache. Each colour is parsed once
 * from its hex string into a static read-only field when the class is first used. Sans and Mono
 * both go through GetFont, which builds each distinct family, size and style combination once and
 * hands the same Font object to every later caller.
 */
using System.Collections.Concurrent;
using System.Drawing;

namespace LormeMex.Desktop.Ui;

/// <summary>
/// Dark theme used across the whole point of sale.
/// Font sizes are given in device pixels so the layout stays identical at any DPI scaling.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Both family names go straight into the Font constructor, and no fallback family is chosen
    /// here.
    /// </summary>
    public const string SansFontName = "Segoe UI";
    public const string MonoFontName = "Consolas";

    // Slate scale
    public static readonly Color Slate50 = ColorTranslator.FromHtml("#f8fafc");
    public static readonly Color Slate200 = ColorTranslator.FromHtml("#e2e8f0");
    public static readonly Color Slate300 = ColorTranslator.FromHtml("#cbd5e1");
    public static readonly Color Slate400 = ColorTranslator.FromHtml("#94a3b8");
    public static readonly Color Slate500 = ColorTranslator.FromHtml("#64748b");
    public static readonly Color Slate600 = ColorTranslator.FromHtml("#475569");
    public static readonly Color Slate700 = ColorTranslator.FromHtml("#334155");
    public static readonly Color Slate800 = ColorTranslator.FromHtml("#1e293b");
    public static readonly Color Slate900 = ColorTranslator.FromHtml("#0f172a");

    // Emerald scale
    public static readonly Color Emerald400 = ColorTranslator.FromHtml("#34d399");
    public static readonly Color Emerald500 = ColorTranslator.FromHtml("#10b981");
    public static readonly Color Emerald600 = ColorTranslator.FromHtml("#059669");
    public static readonly Color Emerald700 = ColorTranslator.FromHtml("#047857");
    public static readonly Color EmeraldTint = ColorTranslator.FromHtml("#97b5af");

    // Green / yellow / blue
    public static readonly Color Green500 = ColorTranslator.FromHtml("#22c55e");
    public static readonly Color Yellow500 = ColorTranslator.FromHtml("#eab308");
    public static readonly Color Blue50 = ColorTranslator.FromHtml("#eff6ff");
    public static readonly Color Blue100 = ColorTranslator.FromHtml("#dbeafe");
    public static readonly Color Blue200 = ColorTranslator.FromHtml("#bfdbfe");
    public static readonly Color Blue400 = ColorTranslator.FromHtml("#60a5fa");
    public static readonly Color Blue500 = ColorTranslator.FromHtml("#3b82f6");
    public static readonly Color Blue600 = ColorTranslator.FromHtml("#2563eb");
    public static readonly Color Blue700 = ColorTranslator.FromHtml("#1d4ed8");
    public static readonly Color Blue800 = ColorTranslator.FromHtml("#1e40af");

    // Emerald / amber / red accents
    public static readonly Color Emerald100 = ColorTranslator.FromHtml("#d1fae5");
    public static readonly Color Amber100 = ColorTranslator.FromHtml("#fef3c7");
    public static readonly Color Amber400 = ColorTranslator.FromHtml("#fbbf24");
    public static readonly Color Amber700 = ColorTranslator.FromHtml("#b45309");
    public static readonly Color Red700 = ColorTranslator.FromHtml("#b91c1c");

    // Extras
    public static readonly Color Slate950 = ColorTranslator.FromHtml("#020617");
    public static readonly Color Amber600 = ColorTranslator.FromHtml("#d97706");
    public static readonly Color Orange400 = ColorTranslator.FromHtml("#fb923c");
    public static readonly Color Teal400 = ColorTranslator.FromHtml("#2dd4bf");
    public static readonly Color Cyan400 = ColorTranslator.FromHtml("#22d3ee");
    public static readonly Color Sky400 = ColorTranslator.FromHtml("#38bdf8");
    public static readonly Color Red100 = ColorTranslator.FromHtml("#fee2e2");
    public static readonly Color Red400 = ColorTranslator.FromHtml("#f87171");
    public static readonly Color Red500 = ColorTranslator.FromHtml("#ef4444");
    public static readonly Color Red600 = ColorTranslator.FromHtml("#dc2626");

    // Login screen palette
    public static readonly Color LoginBackground = ColorTranslator.FromHtml("#617a9a");
    public static readonly Color ButtonDark = ColorTranslator.FromHtml("#212529");

    // Error banner
    public static readonly Color AlertDangerBack = ColorTranslator.FromHtml("#f8d7da");
    public static readonly Color AlertDangerText = ColorTranslator.FromHtml("#842029");
    public static readonly Color AlertDangerBorder = ColorTranslator.FromHtml("#f5c2c7");

    /// <summary>
    /// The key is the full tuple, so Sans(14) and Sans(14, FontStyle.Bold) are separate entries
    /// while two calls to Sans(14) share one. Entries are never removed. Every caller of the same
    /// key gets the same object, so disposing it would break all other users.
    /// </summary>
    private static readonly ConcurrentDictionary<(string name, float size, FontStyle style), Font> Fonts = new();

    /// <summary>
    /// Sizes are in pixels: Sans(14) gets an em size of 14 device pixels at any display scaling.
    /// </summary>
    public static Font Sans(float size, FontStyle style = FontStyle.Regular)
        => GetFont(SansFontName, size, style);

    /// <summary>
    /// Uses the same cache and pixel unit as Sans. A Mono font never collides with a Sans one
    /// because the family name is part of the key.
    /// </summary>
    public static Font Mono(float size, FontStyle style = FontStyle.Regular)
        => GetFont(MonoFontName, size, style);

    /// <summary>Fonts are cached and shared.</summary>
    private static Font GetFont(string name, float size, FontStyle style)
        => Fonts.GetOrAdd((name, size, style), key => new Font(key.name, key.size, key.style, GraphicsUnit.Pixel));
}

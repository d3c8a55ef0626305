/*
 * Turns text into printable ASCII: line endings are unified to \n, accents are removed by
 * decomposition, and any other character outside the range from space to tilde goes through
 * MapSymbol.
 */
using System.Globalization;

namespace LormeMex.Core.Printing;

public static class PrintableText
{
    public static string ToAscii(string text)
    {
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Normalize(System.Text.NormalizationForm.FormD);
        var output = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            // E.g. 'ñ' becomes 'n' once its combining tilde is dropped, and a tab becomes a space.
            output.Append(character == '\n' || (character is >= ' ' and <= '~') ? character : MapSymbol(character));
        }
        return output.ToString();
    }

    private static char MapSymbol(char character) => character switch
    {
        '¡' => '!',
        '¿' => '?',
        '°' or 'º' => 'o',
        'ª' => 'a',
        '\t' => ' ',
        _ => '?',
    };
}

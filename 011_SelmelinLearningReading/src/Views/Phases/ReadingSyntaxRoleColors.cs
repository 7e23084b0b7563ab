/*
 * Maps each syntax role code to a fixed color. The colors are parsed once from hex strings when
 * the class is first used. Lookup is ordinal, so codes are case-sensitive.
 */
using System.Windows.Media;

namespace Selmelin.Learning.Reading.Views.Phases;

// 6.1 성분 색 토큰.
public static class ReadingSyntaxRoleColors
{
    private static readonly Dictionary<string, Color> Map =
        new(StringComparer.Ordinal)
        {
            ["S"] = (Color)ColorConverter.ConvertFromString("#5B7CFA"),
            ["V"] = (Color)ColorConverter.ConvertFromString("#DC2F3E"),
            ["O"] = (Color)ColorConverter.ConvertFromString("#3FAE8F"),
            ["SC"] = (Color)ColorConverter.ConvertFromString("#F7743F"),
            ["OC"] = (Color)ColorConverter.ConvertFromString("#8B5CF6"),
            ["M"] = (Color)ColorConverter.ConvertFromString("#7F8794"),
            ["CL"] = (Color)ColorConverter.ConvertFromString("#A77BF0"),
            ["F"] = (Color)ColorConverter.ConvertFromString("#15171E"),
        };

    /// <summary>
    /// Null, unknown or differently cased codes give Colors.Transparent, which the brush converter
    /// turns into a transparent brush.
    /// </summary>
    public static Color Of(string? code)
        => code is not null && Map.TryGetValue(code, out var c) ? c : Colors.Transparent;
}

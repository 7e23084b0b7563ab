using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>
/// 다이어그램 역할 색(확정안, SYNTAX_SYSTEM.md). 시각 구조도가 원본 — 코드 하드코딩을 회피하도록 단일 진실.
/// 설정 PIN 화면의 색 미리보기 타일이 <see cref="SetPreview"/> 로 실시간 치환한다(콤보어의 OverrideDynamicResource 방식).
/// </summary>
public static class SyntaxRoleColors
{
    private static readonly Dictionary<string, Color> Map = new(StringComparer.Ordinal)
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

    /// <summary>시행 V바인딩 8색. 설정 미리보기를 따라 치환.</summary>
    public static readonly IReadOnlyList<string> VerbTrialHexes =
        ["#F0485A", "#EE3B4D", "#F03A3A", "#E53935", "#DC2F3E", "#D7263D", "#F0432E", "#C62839"];

    /// <summary>
    /// Unknown or null codes map to Transparent, which the converter treats as "no fill".
    /// </summary>
    public static Color Of(string? code) => code != null && Map.TryGetValue(code, out var c) ? c : Colors.Transparent;

    /// <summary>미리보기 타일 확정(돋보기로 색을 정할 때) — 같은 코드의 전 요소 재채색.</summary>
    public static void SetPreview(string code, string hex) => Map[code] = (Color)ColorConverter.ConvertFromString(hex);
}

/// <summary>
/// 역할 코드 → 채움 브러시. ConverterParameter = 불투명도(0~1).
/// </summary>
public sealed class RoleBrushConverter : IValueConverter
{
    /// <summary>
    /// Parameter is parsed with invariant culture so "0.5" works regardless of locale.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = SyntaxRoleColors.Of(value as string);
        // Compared by colour value, so no role may be assigned pure transparent or it will render
        // empty.
        if (color == Colors.Transparent) return Brushes.Transparent;
        var op = 1.0;
        if (parameter is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) op = d;
        // Opacity is clamped to 0..1 before scaling; e.g. 0.5 gives alpha 128.
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * Math.Clamp(op, 0, 1)), color.R, color.G, color.B));
        // Frozen brushes are immutable and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

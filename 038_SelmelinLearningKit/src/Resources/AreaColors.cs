using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Kit.Resources;

/// <summary>학습 영역(WORD, GRAMMAR …)마다 정해진 표시 색.</summary>
public static class AreaColors
{
    private static readonly Dictionary<string, string> Areas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WORD"] = "#4C8BF5",
        ["VOCAPHONICS"] = "#22A6B3",
        ["PHONICS"] = "#F39C12",
        ["GRAMMAR"] = "#8E44AD",
        ["SYNTAX"] = "#D35400",
        ["READING"] = "#27AE60",
        ["READING2"] = "#1E8449",
        ["LIBRARY"] = "#16A085",
        ["WRITING"] = "#C0392B",
        ["SPEAKING"] = "#E84393",
        ["LISTENING"] = "#2980B9",
        ["LEVELTEST"] = "#7F8C8D",
    };

    private const string TeacherColor = "#F1C40F";
    private const string OtherColor = "#95A5A6";

    private static readonly Dictionary<string, Brush> Cache = new();

    /// <summary>
    /// Points a teacher gave take the teacher colour whatever the area; an unknown area gets the
    /// neutral grey.
    /// </summary>
    public static Brush Brush(string? area, string? pointType = null)
    {
        var hex = pointType == "teacher" ? TeacherColor
            : area != null && Areas.TryGetValue(area, out var c) ? c
            : OtherColor;
        lock (Cache)
        {
            if (!Cache.TryGetValue(hex, out var brush))
            {
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                Cache[hex] = brush;
            }
            return brush;
        }
    }

    /// <summary>앱 리소스의 붓 — 없으면 투명.</summary>
    public static Brush Resource(string key)
        => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
}

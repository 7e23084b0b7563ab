using System.Windows.Media;

namespace Selmelin.Learning.Kit.Levels;

/// <summary>레벨마다 정해진 표지 색과 그 밝은 스트립 색.</summary>
public static class LevelColors
{
    private static readonly string[] Covers =
    {
        "#C8553D", "#D98E32", "#C9A227", "#6A994E", "#2A9D8F", "#3A6EA5", "#5E548E", "#9D4E7C",
    };

    private static readonly string[] Strips =
    {
        "#E48A76", "#F0B470", "#E6C965", "#97C27C", "#6CC5BA", "#76A0CF", "#9189BD", "#C886AD",
    };

    /// <summary>레벨 1~8 을 색 자리 0~7 로 — 범위 밖 레벨은 가장 가까운 끝 자리.</summary>
    public static int Slot(int level) => Math.Clamp(level, 1, Covers.Length) - 1;

    public static Color Cover(int level) => Parse(Covers[Slot(level)]);

    public static Color Strip(int level) => Parse(Strips[Slot(level)]);

    public static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}

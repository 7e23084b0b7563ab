using System.Windows.Media;
using Selmelin.Learning.Kit.Levels;

namespace Selmelin.Learning.Library.Services;

/// <summary>
/// Library 표지 색 — 레벨 슬롯마다 정해진 색.
/// 슬롯 매핑은 레벨별 LevelColors.Slot 순열을 그대로 쓴다.
/// </summary>
public static class LibraryCoverColors
{
    /// <summary>non-fiction L1~L8 확정색 — 표지 색, 스트립은 그 밝은 쌍.</summary>
    private static readonly string[] NonFictionCover =
    {
        "#7A8058", // sage
        "#637055", // moss
        "#86644E", // clay
        "#7A584E", // rust
        "#5D788A", // dusk
        "#4E5A6B", // slate
        "#52516B", // plum
        "#504A62", // aubergine
    };

    /// <summary>
    /// Indexed by the same slot as NonFictionCover, so both arrays must keep eight entries in the
    /// same order.
    /// </summary>
    private static readonly string[] NonFictionStrip =
    {
        "#A5AB7B", // sage
        "#8D9F72", // moss
        "#B9947B", // clay
        "#AD7765", // rust
        "#8CAFBD", // dusk
        "#768DAA", // slate
        "#868EAE", // plum
        "#756F96", // aubergine
    };

    /// <summary>표지 영역의 kind 라벨 — FICTION / NON-FICTION.</summary>
    public static string KindLabel(string bookKind) => bookKind == "FICTION" ? "FICTION" : "NON-FICTION";

    /// <summary>스트립 그라디언트(밝은 위 → 어두운 아래) — 시트/로스터 행의 가는 막대.</summary>
    public static Brush Strip(string bookKind, int level) => Gradient(Pick(bookKind, level, strip: true));

    /// <summary>표지 그라디언트(밝은 위 → 어두운 아래).</summary>
    public static Brush Cover(string bookKind, int level) => Gradient(Pick(bookKind, level, strip: false));

    /// <summary>
    /// Assumes the slot falls in 0..7, since it indexes the eight-entry non-fiction arrays.
    /// </summary>
    public static int Slot(int level) => LevelColors.Slot(level);

    /// <summary>
    /// Fiction takes its colours from LevelColors; any other kind, including null, falls to the
    /// non-fiction tables.
    /// </summary>
    private static Color Pick(string bookKind, int level, bool strip) =>
        bookKind == "FICTION"
            ? (strip ? LevelColors.Strip(level) : LevelColors.Cover(level))
            : LevelColors.Parse((strip ? NonFictionStrip : NonFictionCover)[Slot(level)]);

    private static Brush Gradient(Color top)
    {
        // 하단은 상단 채널을 12% 어둡게
        var bottom = Color.FromRgb(
            (byte)(top.R * 0.88),
            (byte)(top.G * 0.88),
            (byte)(top.B * 0.88));
        // An angle of 90 degrees runs the gradient top to bottom, so the lighter colour sits on
        // top.
        var brush = new LinearGradientBrush(top, bottom, 90);
        // Frozen brushes are read-only and can be shared across threads; each call still allocates
        // a new one.
        brush.Freeze();
        return brush;
    }
}

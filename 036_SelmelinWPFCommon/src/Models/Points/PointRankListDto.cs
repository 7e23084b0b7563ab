namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 순위 목록 응답 — /api/sync/rank(반) 또는 /api/sync/rank-all(전체) 공용.
/// 행(<see cref="Rows"/>)은 <see cref="PointRankDto"/>.</summary>
public class PointRankListDto
{
    /// <summary>
    /// Year-month as a single integer, the same key as in the other point DTOs.
    /// </summary>
    public int Ym { get; set; }
    public string Scope { get; set; } = "";    // "class" / "all"
    public int ClassId { get; set; }           // "all" scope는 0
    public string ClassName { get; set; } = ""; // "all" scope는 ""
    /// <summary>
    /// Whether awards for this Ym and scope have already been decided.
    /// </summary>
    public bool IsAwarded { get; set; }
    public List<PointRankDto> Rows { get; set; } = [];
}

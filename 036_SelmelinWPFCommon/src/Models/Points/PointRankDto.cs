/*
 * Plain settable data for one ranked student; StudentName and ClassName start as empty strings
 * rather than null.
 */
namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 순위 행 1건 — <see cref="PointRankListDto"/>의 행.</summary>
public class PointRankDto
{
    public int Rank { get; set; }
    public int StudentId { get; set; }
    public int ClassId { get; set; }
    public string StudentName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public int Points { get; set; }
    public bool IsMe { get; set; }
    public bool HasPhoto { get; set; }
}

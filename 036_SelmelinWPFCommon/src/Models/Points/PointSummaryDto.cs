namespace Selmelin.WPF.Common.Models.Points;

/// <summary>학생 포인트 요약(GET /api/sync/points) — 누적·당월·전월.</summary>
public class PointSummaryDto
{
    public int StudentId { get; set; }
    /// <summary>
    /// Cumulative total, independent of Ym.
    /// </summary>
    public int TotalPoints { get; set; }   // 누적
    public int MonthPoints { get; set; }   // 조회 월(ym) 합계
    /// <summary>
    /// The month that MonthPoints refers to. PrevMonthPoints is the month before it.
    /// </summary>
    public int Ym { get; set; }
    public int PrevMonthPoints { get; set; } // 전월 합계

}

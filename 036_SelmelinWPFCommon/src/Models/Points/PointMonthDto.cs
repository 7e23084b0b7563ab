namespace Selmelin.WPF.Common.Models.Points;

/// <summary>월별 포인트 합계 1행(GET /api/sync/points/months).</summary>
public class PointMonthDto
{
    /// <summary>
    /// Year-month key. There is one row per month.
    /// </summary>
    public int Ym { get; set; }
    public int Points { get; set; }

}

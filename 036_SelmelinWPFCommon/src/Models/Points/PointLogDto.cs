/*
 * Holds one point-history row as plain settable data with no behavior attached.
 */
namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 이력 1행(GET /api/sync/points/logs).</summary>
public class PointLogDto
{
    public long LogId { get; set; }
    public string PointType { get; set; } = "";   // GRANT / PENALTY / EXPIRE
    public int Points { get; set; }
    public string AreaCode { get; set; } = "";
    public string RuleCode { get; set; } = "";
    public string ReasonText { get; set; } = "";
    /// <summary>
    /// Unlike the other string properties, TeacherName has no initializer, so it stays null until
    /// assigned.
    /// </summary>
    public string TeacherName { get; set; }
    public string CreatedAt { get; set; } = "";

}

/*
 * Holds one point-policy entry as plain settable data.
 */
namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 정책 1건(GET /api/sync/point-policy).</summary>
public class PointPolicyDto
{
    public int PolicyId { get; set; }
    public string AreaCode { get; set; } = "";
    public string AreaName { get; set; } = "";
    public string RuleCode { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";
    public int Points { get; set; }
    public int FromAttempt { get; set; }
    /// <summary>
    /// ToAttempt is nullable while FromAttempt is not, so a row can carry no upper attempt value at
    /// all.
    /// </summary>
    public int? ToAttempt { get; set; }

}

/*
 * Carries one award-result row with plain settable properties and no logic; its string properties
 * start as empty strings rather than null.
 */
namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 시상 결과 1행(GET /api/sync/awards).</summary>
public class PointAwardDto
{
    public int Ym { get; set; }
    public string Scope { get; set; } = "";    // "class"/"all"
    public int ClassId { get; set; }           // "all"은 0
    public string ClassName { get; set; } = "";
    public int Rank { get; set; }
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int Points { get; set; }
    public bool HasPhoto { get; set; }
}

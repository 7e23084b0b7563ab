namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 활동 유형 1건 — 부여 시 선택하는 사유 항목.</summary>
public class PointReasonDto
{
    public int ReasonId { get; set; }
    public string ReasonText { get; set; } = "";
    public int Points { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Inactive reasons are kept in the data so older logs can still resolve.
    /// </summary>
    public bool IsActive { get; set; } = true;

}

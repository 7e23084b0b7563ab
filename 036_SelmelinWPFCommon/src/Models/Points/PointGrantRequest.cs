namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 일괄 부여/차감 요청(POST /api/sync/points/grant). <see cref="Points"/>는 부호 있는 정수
/// (부여 양수 / 차감 음수). <see cref="ReasonId"/>는 선택한 활동 유형 PK.</summary>
public class PointGrantRequest
{
    public List<int> StudentIds { get; set; } = [];
    public int ClassId { get; set; }
    /// <summary>
    /// A negative value deducts. The server can clip the amount, as reported in
    /// PointGrantResultDto.ClippedCount.
    /// </summary>
    public int Points { get; set; }
    public string ReasonText { get; set; } = "";
    /// <summary>
    /// The selected PointReasonDto.ReasonId. ReasonText is sent alongside it.
    /// </summary>
    public int ReasonId { get; set; }           // 활동 유형 PK

}

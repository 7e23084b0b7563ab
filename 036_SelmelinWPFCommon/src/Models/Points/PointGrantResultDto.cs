namespace Selmelin.WPF.Common.Models.Points;

/// <summary>포인트 일괄 부여(POST /api/sync/points/grant) 응답 요약. 실제 반영량은 요청량보다 작을 수
/// 있으며 <see cref="ClippedCount"/>는 그 건수.</summary>
public class PointGrantResultDto
{
    /// <summary>
    /// Counts the targeted students, including those whose amounts were clipped.
    /// </summary>
    public int StudentCount { get; set; }      // 부여 대상 인원
    public int TotalApplied { get; set; }      // 실제 반영한 합계
    /// <summary>
    /// Each such student received less than requested, so TotalApplied can be below StudentCount ×
    /// requested points.
    /// </summary>
    public int ClippedCount { get; set; }      // 요청량이 상한에 의해 줄어든 학생 수
}

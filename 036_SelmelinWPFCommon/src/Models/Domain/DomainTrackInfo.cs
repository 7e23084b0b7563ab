using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>대시보드 위쪽의 영역별 학습 위치(레벨·유닛).</summary>
public class DomainTrackInfo
{
    public List<UserLocSummary> Tracks { get; set; } = new();
}

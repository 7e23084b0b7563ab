namespace Selmelin.WPF.Common.Services.Database;

/// <summary>대시보드가 읽는 학생의 영역별 학습 위치 한 줄.</summary>
public sealed class UserLocSummary
{
    public string ModuleName { get; set; } = "";
    public int CurrentLevel { get; set; }
    public int CurrentUnit { get; set; }
    /// <summary>로드맵 위 자리 — 그 레벨의 첫 칸.</summary>
    public int CurrentRoadmapNo { get; set; }
}

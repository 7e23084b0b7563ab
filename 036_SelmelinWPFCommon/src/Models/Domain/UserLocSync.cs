namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>로그인 응답에 실려 오는 영역별 학습 위치 한 줄 — DATA_USER_LOC 에 그대로 넣는다(파닉스는 DATA_PHONICS_LOC 에도).</summary>
public class UserLocSync
{
    public string ModuleName { get; set; } = "";
    public int CurrentLevel { get; set; } = 1;
    public int CurrentUnit { get; set; } = 1;
    public int Pace { get; set; } = 1;
    public int JourneyNo { get; set; } = 1;
    /// <summary>학원이 요청한 레벨 이동(1=요청됨).</summary>
    public int PendingLevelMove { get; set; }
    public string? UpdatedAt { get; set; }
}

namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>학생의 말하기 학습 위치 — DATA_USER_LOC(SPEAKING).</summary>
public class SpeakingUserLoc
{
    public int StudentId { get; set; }
    public int CurrentLevel { get; set; }
    public int CurrentUnit { get; set; }
}

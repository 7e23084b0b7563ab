namespace Selmelin.WPF.Common.Models.Result;

/// <summary>미동기화 파닉스 세션 1건(PHONICS_RESULT).</summary>
public class PhonicsResultPending
{
    /// <summary>
    /// Local PK. PhonicsLogPending.ResultId refers to it.
    /// </summary>
    public long ResultId { get; set; }          // 로컬 PK
    public int StudentId { get; set; }          // 소유 학생
    public long UnitId { get; set; }
    public int Inning { get; set; }             // 회차
    public int LastStepNo { get; set; }         // 종료 시점 단계 번호
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int Score { get; set; }              // 점수(0~100)
    public int DurationSec { get; set; }
    public string StartedAt { get; set; }
    public string CompletedAt { get; set; } = "";
    /// <summary>
    /// Stored as an int flag. It defaults to 1 (completed), so an unset row reads as finished.
    /// </summary>
    public int IsCompleted { get; set; } = 1;
    public int JourneyNo { get; set; } = 1;     // 여정 회차
}

namespace Selmelin.WPF.Common.Models.Result;

/// <summary>
/// 리딩 한 단원의 결과 행(DATA_READING_RESULT) — 단계별 점수, 2단계 통과, 완료와 전송 상태.
/// 점수는 0~100, 아직 하지 않은 단계는 null.
/// </summary>
public class ReadingResult
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int BookId { get; set; }
    public int UnitNo { get; set; }
    public int Inning { get; set; }
    public int JourneyNo { get; set; }
    public int? Step1Score { get; set; }
    public int Step2Passed { get; set; }
    public int? Step3Score { get; set; }
    public int? Step4Score { get; set; }
    public int? Step5Score { get; set; }
    public int? Step6Score { get; set; }
    public int? ScoreFinal { get; set; }
    public int DurationSec { get; set; }
    public int IsCompleted { get; set; }
    public string StartedAt { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

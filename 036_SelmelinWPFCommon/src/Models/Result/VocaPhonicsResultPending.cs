namespace Selmelin.WPF.Common.Models.Result;

/// <summary>미동기화 VOCAPHONICS 세션 1건 — <see cref="PhonicsResultPending"/>와 같은 세션 요약에 단계별 합격 수를 더한다.</summary>
public class VocaPhonicsResultPending
{
    /// <summary>
    /// Local PK. VocaPhonicsLogPending.ResultId refers to it.
    /// </summary>
    public long ResultId { get; set; }

    public int StudentId { get; set; }

    public long UnitId { get; set; }

    public int Inning { get; set; }

    public int TotalCount { get; set; }

    public int CorrectCount { get; set; }

    public int Score { get; set; }             // 점수(0~100)

    public int DurationSec { get; set; }

    public string StartedAt { get; set; }

    public string CompletedAt { get; set; } = "";

    public int IsCompleted { get; set; } = 1;

    public int JourneyNo { get; set; } = 1;    // 여정 회차

    // 단계별 합격 수(표시 전용)
    public int Step1Passed { get; set; }

    /// <summary>
    /// Like Step1Passed, this is for display only and is not used to derive Score.
    /// </summary>
    public int Step2Passed { get; set; }

    public int Step3Passed { get; set; }
}

/*
 * A data row for one writing unit session. It keeps the written and spoken parts apart, and each
 * part has its own first and final scores plus total and correct counts.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>영작 결과 1건(DATA_WRITING_RESULT). 단계 통과는 0/1, 점수는 아직 없으면 null.</summary>
public class WritingResultPending
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Inning { get; set; }
    public int JourneyNo { get; set; }
    public int Step1Passed { get; set; }
    public int Step2Passed { get; set; }
    public int Step3Passed { get; set; }
    /// <summary>
    /// The write and speak scores are nullable, so a part not yet scored stays null while its
    /// counts remain at zero.
    /// </summary>
    public int? WriteScoreFirst { get; set; }
    public int? WriteScoreFinal { get; set; }
    public int WriteTotalCount { get; set; }
    public int WriteCorrectCount { get; set; }
    public int? SpeakScoreFirst { get; set; }
    public int? SpeakScoreFinal { get; set; }
    public int SpeakTotalCount { get; set; }
    public int SpeakCorrectCount { get; set; }
    public int DurationSec { get; set; }
    public int IsCompleted { get; set; }
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

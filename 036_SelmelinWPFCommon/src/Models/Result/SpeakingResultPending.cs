/*
 * A data row for one speaking unit session. It holds per-step counts, the final score, how many
 * mastery values rose, and the completion state.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>말하기 결과 1건(DATA_SPEAKING_RESULT).</summary>
public class SpeakingResultPending
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Level { get; set; }
    public int Inning { get; set; }
    public int JourneyNo { get; set; }
    /// <summary>
    /// IsTestMode is a bool, while IsCompleted further down is an int flag.
    /// </summary>
    public bool IsTestMode { get; set; }
    public int Step1Count { get; set; }
    public int Step2Count { get; set; }
    public int Step3Total { get; set; }
    public int Step3Correct { get; set; }
    public int ScoreFinal { get; set; }
    public int MasteryUpCount { get; set; }
    public int DurationSec { get; set; }
    public int LastStepNo { get; set; }
    public int IsCompleted { get; set; }
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

/*
 * A data row for one listening unit result, with three step-pass flags, nullable scores and answer
 * counts.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>듣기 결과 1건(DATA_LISTENING_RESULT). 단계 통과는 0/1, 점수는 아직 없으면 null.</summary>
public class ListeningResultPending
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Step1Passed { get; set; }
    public int Step2Passed { get; set; }
    public int Step3Passed { get; set; }
    /// <summary>
    /// The scores stay null until they are set, while the counts default to zero.
    /// </summary>
    public int? ScoreFirst { get; set; }
    public int? ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

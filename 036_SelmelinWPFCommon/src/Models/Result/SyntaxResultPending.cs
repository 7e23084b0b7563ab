/*
 * A data row for one syntax unit session. It has the same shape as the grammar result row, plus a
 * review score.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>구문 결과 1건(DATA_SYNTAX_RESULT).</summary>
public class SyntaxResultPending
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public int UnitNo { get; set; }
    public int Inning { get; set; }
    public int JourneyNo { get; set; }
    public int ScoreFirst { get; set; }
    /// <summary>
    /// ScoreReview is the only nullable score, so it stays null when no review score was recorded;
    /// ScoreFirst and ScoreFinal default to 0.
    /// </summary>
    public int? ScoreReview { get; set; }
    public int ScoreFinal { get; set; }
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int DurationSec { get; set; }
    public int LastStepNo { get; set; }
    public int IsCompleted { get; set; }
    public string StartedAt { get; set; } = "";
    public string CompletedAt { get; set; } = "";
}

/*
 * A data row for one word-study result, kept locally until it is uploaded.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>아직 서버로 보내지 않은 단어 학습 결과(DATA_WORD_RESULT 한 행).</summary>
public class WordResultPending
{
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string StartedAt { get; set; } = "";
    public int Level { get; set; }
    public int UnitNo { get; set; }
    /// <summary>
    /// JourneyNo and Inning default to 1, not 0, so a freshly built row already counts as the first
    /// journey and the first inning.
    /// </summary>
    public int JourneyNo { get; set; } = 1;
    public int TotalCount { get; set; }
    public int CorrectCount { get; set; }
    public int ScoreFinal { get; set; }
    public int ScoreFirst { get; set; }
    public string SessionType { get; set; } = "";
    /// <summary>
    /// CompletedAt is nullable, unlike StartedAt and SessionType, which default to empty strings.
    /// </summary>
    public string? CompletedAt { get; set; }
    public int Inning { get; set; } = 1;
    public int DurationSec { get; set; }
    public int IsCompleted { get; set; }
    /// <summary>
    /// The three Step1_x pass flags are stored as ints, not bools.
    /// </summary>
    public int Step1_1Passed { get; set; }
    public int Step1_2Passed { get; set; }
    public int Step1_3Passed { get; set; }
}

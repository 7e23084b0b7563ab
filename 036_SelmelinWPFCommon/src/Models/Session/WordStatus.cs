/*
 * A data row for one student's review state on one word. The dates are kept as strings, not
 * DateTime values.
 */
namespace Selmelin.WPF.Common.Models.Session;

/// <summary>학생·단어별 복습 상태(DATA_WORD_STATUS 한 행).</summary>
public class WordStatus
{
    public int StudentId { get; set; }
    public int WordId { get; set; }
    public int MasteryLevel { get; set; }
    public string NextReviewDate { get; set; } = "";
    public int WrongCount { get; set; }
    public int CorrectStreak { get; set; }
    public string FirstSeenDate { get; set; } = "";
    public string LastSeenDate { get; set; } = "";
    public int TotalExposedCount { get; set; }
    /// <summary>
    /// InErrorPool is an int flag, not a bool, and sits next to ErrorWeight.
    /// </summary>
    public int InErrorPool { get; set; }
    public int ErrorWeight { get; set; }
    public int TestMastery { get; set; }
    public int FinalExposed { get; set; }
}

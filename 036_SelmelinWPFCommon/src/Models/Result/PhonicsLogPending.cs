/*
 * Holds one phonics answer row as settable data with no logic; StudyType, Question, StudentAnswer
 * and AnsweredAt start as empty strings.
 */
namespace Selmelin.WPF.Common.Models.Result;

public class PhonicsLogPending
{
    public long LogId { get; set; }
    public long ResultId { get; set; }
    public int StudentId { get; set; }
    public string StudyType { get; set; } = ""; // DATA_IN/FIS_IN/INITIAL_IN/TONE_OUT/FIS_OUT/DATA_OUT/SPEAKING/SPELLING/LISTEN/PERMUTATION
    public long StepId { get; set; }            // 단계 PK
    /// <summary>
    /// IsCorrect is a plain bool, so this row has no ungraded state, unlike the nullable IsCorrect
    /// on PhonicsFinalTestLogPending.
    /// </summary>
    public bool IsCorrect { get; set; }
    public string Question { get; set; } = "";
    public string StudentAnswer { get; set; } = ""; // 학생 답안
    public string AnsweredAt { get; set; } = "";
}

/*
 * A mutable data row for one graded word-exam item.
 */
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Models.Log;

/// <summary>단어 시험 한 문항의 채점 기록(DATA_WORD_LOG 한 행).</summary>
public class WordLogEntry
{
    public int StudentId { get; set; }
    public int WordId { get; set; }
    public string QuestionType { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public int Score { get; set; }
    public bool IsNewWord { get; set; }
    public int ExamStep { get; set; }
    /// <summary>
    /// Defaults to the app clock's time at construction, as yyyy-MM-dd HH:mm:ss text, so a new
    /// entry carries a timestamp even if the caller never sets it.
    /// </summary>
    public string AnsweredAt { get; set; } = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
}

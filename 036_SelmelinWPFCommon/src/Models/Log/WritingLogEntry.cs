/*
 * Two data rows for the writing module, one for a written answer and one for a spoken pattern
 * attempt; both share the student, sentence, exam step and score fields.
 */
namespace Selmelin.WPF.Common.Models.Log;

/// <summary>영작 답안 기록 한 줄(DATA_WRITING_LOG). 점수는 0~100.</summary>
public class WritingLogEntry
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    /// <summary>
    /// IsCorrect is an int here, not a bool as in several other log entries.
    /// </summary>
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    public string GradingSource { get; set; } = "";
    public string StudentAnswer { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}

/// <summary>패턴 말하기 기록 한 줄(DATA_WRITING_LOG_SPEAKING). SentenceId는 패턴 번호.</summary>
public class WritingLogSpeakingEntry
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int ExamStep { get; set; }
    public int IsCorrect { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// RecognizedText and MatchRate are nullable, so an attempt with no recognition result keeps
    /// both empty.
    /// </summary>
    public string? RecognizedText { get; set; }
    public double? MatchRate { get; set; }
    public string AnsweredAt { get; set; } = "";
}

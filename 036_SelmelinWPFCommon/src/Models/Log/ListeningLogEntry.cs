/*
 * Holds two plain row shapes for listening logs: one per exam answer and one per dictation
 * sentence. Answer times are kept as strings.
 */
namespace Selmelin.WPF.Common.Models.Log;

/// <summary>듣기 시험 답안 한 줄(DATA_LISTENING_LOG).</summary>
public class ListeningLogEntry
{
    public int StudentId { get; set; }
    public int ListId { get; set; }
    public int QueNo { get; set; }
    public int ExamStep { get; set; }
    public string StudentAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public string AnsweredAt { get; set; } = "";
}

/// <summary>받아쓰기 문장 한 줄(DATA_LISTENING_DICTATION_LOG). AttemptCount는 1~3.</summary>
public class ListeningDictationLogEntry
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int AttemptCount { get; set; }
    public bool IsCorrect { get; set; }
    public string StudentInput { get; set; } = "";
    public string AnsweredAt { get; set; } = "";
}

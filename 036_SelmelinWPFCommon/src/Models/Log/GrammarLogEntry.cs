namespace Selmelin.WPF.Common.Models.Log;

/// <summary>문법 시험 문항 1건의 답(DATA_GRAMMAR_LOG). ExamStep 1은 첫 시험, 2는 재시험.</summary>
public class GrammarLogEntry
{
    public int GrammarId { get; set; }
    public int ExamStep { get; set; }
    public bool IsCorrect { get; set; }
    public string? StudentAnswer { get; set; }
    public string AnsweredAt { get; set; } = "";
}

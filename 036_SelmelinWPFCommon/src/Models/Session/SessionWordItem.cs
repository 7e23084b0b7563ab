using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Content.Word;

namespace Selmelin.WPF.Common.Models.Session;

/// <summary>한 세션에서 다루는 단어 하나 — 교재 내용, 복습 상태, 시험 점수.</summary>
public class SessionWordItem
{
    public WordItem Content { get; set; } = new();
    /// <summary>복습 단어의 진행 상태. 새 단어면 null.</summary>
    public WordStatus? Status { get; set; }
    public bool IsNew { get; set; }
    public int ExamNo { get; set; }
    public ExamType AssignedExamType { get; set; }
    /// <summary>첫 회 시험 점수 — 진도 저장의 기준.</summary>
    public int? ScoreFirstRound { get; set; }
    /// <summary>마지막 회 시험 점수.</summary>
    public int? ScoreStep2 { get; set; }
    public string? StudentAnswerStep2 { get; set; }
    public int PointPerQuestion { get; set; }
}

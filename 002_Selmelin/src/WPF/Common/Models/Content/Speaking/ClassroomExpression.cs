namespace Selmelin.WPF.Common.Models.Content.Speaking;

// 3-3 Speaking "5단계 말하기" 의사소통 표현 한 문장 (speaking_classroom_expressions 한 행).
public class ClassroomExpression
{
    /// <summary>
    /// Init-only and immutable after loading; Stage ties the expression to a step of the five-stage
    /// flow.
    /// </summary>
    public int ExpressionId { get; init; }
    public int OrderNo { get; init; }
    public string ExprType { get; init; } = "";
    public string? SpeechType { get; init; }                // 의사소통 유형
    public string SentenceEn { get; init; } = "";           // 영어 예문
    public string SentenceKo { get; init; } = "";           // 한글 뜻
    public string? ChunkCategory { get; init; }
    public string SituationQuestion { get; init; } = "";
    public string? TeacherPrompt { get; init; }             // 교사 지시문
    public int Stage { get; init; }
    public string? AudioUrl { get; init; }
}

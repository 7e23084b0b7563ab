/*
 * Declares three grading contracts: Korean chunk interpretation, written English and grammar
 * answers. Each takes course, unit and item ids, plus optional student and academy ids that
 * default to null.
 */
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Learning.Kit.Scoring;

/// <summary>구문 해석(한국어 청크) 채점 — 청크마다 0~100.</summary>
public interface ISyntaxKorGrader
{
    /// <summary>
    /// Takes the sentence as English chunks and as content answers, with the student's parts
    /// alongside, and returns a list of SyntaxKorChunkResult.
    /// </summary>
    Task<List<SyntaxKorChunkResult>> JudgeSentenceAsync(
        int courseId,
        int unitId,
        int sentenceId,
        string listType,
        int expectedChunkCount,
        string[] englishChunks,
        IReadOnlyList<SyntaxKorAnswer> contentAnswers,
        string[] studentParts,
        int? studentId = null,
        int? academyId = null);
}

/// <summary>영작(텍스트 입력) 채점.</summary>
public interface IWritingAnswerGrader
{
    /// <summary>
    /// The results use the WritingScoringResult and GrammarScoringResult types nested in
    /// ScoringService.
    /// </summary>
    Task<ScoringService.WritingScoringResult> ScoreWritingAnswerAsync(
        int courseId,
        int unitId,
        int sentenceId,
        IReadOnlyList<string> engTextCandidates,
        string korText,
        string studentAnswer,
        int? studentId = null,
        int? academyId = null);
}

/// <summary>문법(텍스트 입력) 채점.</summary>
public interface IGrammarAnswerGrader
{
    Task<ScoringService.GrammarScoringResult> ScoreGrammarAnswerAsync(
        int courseId,
        int unitId,
        int itemId,
        string direction,
        string example,
        string mainAnswer,
        IReadOnlyList<string> extraAnswers,
        string studentAnswer,
        int? studentId = null,
        int? academyId = null);
}

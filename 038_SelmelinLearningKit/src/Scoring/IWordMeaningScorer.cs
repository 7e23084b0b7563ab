/*
 * Contract for grading a student's meaning for one word.
 */
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.Learning.Kit.Network;

namespace Selmelin.Learning.Kit.Scoring;

/// <summary>
/// word.word_meaning 채점기.
/// </summary>
public interface IWordMeaningScorer
{
    /// <summary>
    /// studentInput may be null; studentId and academyId are nullable ids with no default.
    /// </summary>
    Task<WordMeaningScoreResult> ScoreMeaningAsync(
        int wordId,
        string word,
        string mainMeaning,
        string? studentInput,
        int? studentId,
        int? academyId);
}

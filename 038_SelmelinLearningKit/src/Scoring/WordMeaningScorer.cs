/*
 * Grades a word meaning in stages, stopping at the first stage that decides and tagging the result
 * with a GradingSource. Answers that GPT accepts are stored in the learned database under the word
 * id and main meaning. The same answer then matches at the cache stage later, without another GPT
 * call.
 */
using Selmelin.Learning.Kit.Network;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Kit.Scoring;

/// <summary>
/// 단어 뜻(주관식) 채점기.
/// 정규화 후 일치 → 100, 캐시 동의어 일치 → 100, 이외 → GPT 채점 fallback.
/// </summary>
public class WordMeaningScorer : IWordMeaningScorer
{
    private readonly LearnedDatabaseService _learnedDb;
    private readonly IGptClient              _gptClient;

    public WordMeaningScorer(LearnedDatabaseService learnedDb, IGptClient gptClient)
    {
        _learnedDb = learnedDb;
        _gptClient = gptClient;
    }

    public async Task<WordMeaningScoreResult> ScoreMeaningAsync(
        int wordId, string word, string mainMeaning, string studentInput,
        int? studentId, int? academyId)
    {
        // 빈 입력 즉시
        if (string.IsNullOrWhiteSpace(studentInput))
            return new WordMeaningScoreResult { Score = 0, GradingSource = "EMPTY", IsCorrect = false };

        // Normalized once; the main meaning and every cached synonym pass through the same
        // normalizer, so only normalized forms are compared.
        var normalizedStudent = AnswerNormalizer.NormalizeKorean(studentInput);

        // 1) 주 뜻 정규화 일치
        if (AnswerNormalizer.NormalizeKorean(mainMeaning) == normalizedStudent)
            return new WordMeaningScoreResult { Score = 100, GradingSource = "ADMIN", IsCorrect = true };

        // 2) 로컬 캐시 동의어 일치 (GPT 정답으로 캐싱된 것)
        var cachedSynonyms = await _learnedDb.GetCachedWordSynonymsAsync(wordId, mainMeaning);
        foreach (var syn in cachedSynonyms)
        {
            if (AnswerNormalizer.NormalizeKorean(syn.SynMeaning) == normalizedStudent)
                return new WordMeaningScoreResult { Score = 100, GradingSource = "CACHE", IsCorrect = true };
        }

        // 3) GPT 채점
        var gptInput  = new GptWordMeaningInput
        {
            Word            = word,
            AnswerMeaning   = mainMeaning,
            StudentAnswer   = studentInput,
        };

        var gptResult = await _gptClient.GradeWordMeaningAsync(wordId, gptInput);

        if (gptResult.Status != GptResultStatus.Success)
        {
            // Any failure other than a timeout is GPT_ERROR; a failed call scores 0 and caches
            // nothing.
            var source = gptResult.Status == GptResultStatus.Timeout ? "GPT_TIMEOUT" : "GPT_ERROR";
            return new WordMeaningScoreResult { Score = 0, GradingSource = source, IsCorrect = false };
        }

        // A partial GPT score counts as wrong, e.g. 50 becomes 0.
        var score     = gptResult.Score == 100 ? 100 : 0;   // 100 판단만 정답으로 인정

        // 정답 확정 시 로컬 캐시 저장
        if (score == 100)
        {
            // The trimmed raw input is stored, not its normalized form; the cache check normalizes
            // it again when reading.
            await _learnedDb.InsertWordSynonymAsync(wordId, mainMeaning, studentInput.Trim(), "AUTO");
        }

        return new WordMeaningScoreResult
        {
            Score        = score,
            GradingSource = "GPT",
            IsCorrect    = score == 100
        };
    }
}

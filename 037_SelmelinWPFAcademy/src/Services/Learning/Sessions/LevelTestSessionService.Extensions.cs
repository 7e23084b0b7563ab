using Selmelin.Shared.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

/// <summary>
/// 레벨테스트 문법/독해 파트 — 배치 로드 + 채점 + 독해 최종판정 (docs §1.3, §1.4).
/// 채점은 단어 파트와 같이 API 응답 점수가 100 이면 정답으로 본다.
///   문법(LevelTestApiClient.GradeGrammarAsync)
///   독해(LevelTestApiClient.GradeReadingAsync)
/// </summary>
public partial class LevelTestSessionService
{
    // ----------------------------------------------------------------
    // 1.3 문법 — 배치 로드 + 채점 + 디시전 래퍼
    // ----------------------------------------------------------------

    /// <summary>문법 배치 로드 (level, batchNo).</summary>
    public async Task<List<LevelTestGrammarItem>> LoadGrammarBatchAsync(int level, int batchNo)
    {
        // Unlike reading, no item count is passed, so batch size depends on the content query.
        var items = await _contentDb.GetLevelTestGrammarByLevelAndBatchAsync(level, batchNo);
        return items;
    }

    /// <summary>
    /// 단일 문법 응답 채점. 정규화 후 <see cref="LevelTestApiClient.GradeGrammarAsync"/>(Layer 5: API) 로 위임한다.
    /// 빈 입력은 API 호출 없이 오답 처리.
    /// </summary>
    public async Task<bool> GradeGrammarAnswerAsync(LevelTestGrammarItem item, string studentAnswer)
    {
        // An answer that normalizes to empty counts as wrong without an API call.
        var normalized = AnswerNormalizer.NormalizeKorean(studentAnswer);
        if (normalized.Length == 0)
        {
            return false;
        }
        // Grammar has no local match step, so every non-empty answer goes to the API.
        return await GradeGrammarViaApiAsync(item, normalized);
    }

    /// <summary>문법 API 채점 위임. 오류/실패는 false, 점수 100 이면 정답.</summary>
    private async Task<bool> GradeGrammarViaApiAsync(LevelTestGrammarItem item, string normalizedAnswer)
    {
        var response = await _apiClient.GradeGrammarAsync(
            item.GrammarId,
            item.QuestionType,
            item.Direction,
            item.QuestionText,
            item.PrimaryAnswer,
            normalizedAnswer);

        // A missing or failed response counts as wrong and is not retried.
        if (response == null)
        {
            return false;
        }
        if (!response.Success)
        {
            return false;
        }
        // Only an exact 100 counts, so 99 is wrong.
        return response.Score == 100;
    }

    /// <summary>문법 배치 결과 판정. 단어 파트와 같은 규칙을 쓴다.</summary>
    public Task<LevelTestWordBatchDecision> DecideGrammarBatchAsync(
        int currentLevel,
        int correctCount,
        int batchNo,
        bool arrivedFromUpper)
    {
        // The word thresholds (9, 6 to 8, 5 or fewer, and 7 for batch 2) are applied unchanged, so
        // they assume a grammar batch of the same size.
        return DecideWordBatchAsync(currentLevel, correctCount, batchNo, arrivedFromUpper);
    }

    // ----------------------------------------------------------------
    // 1.4 독해 — 배치 로드 + 채점 + 최종판정(레벨 +1 조건)
    // ----------------------------------------------------------------

    /// <summary>
    /// 독해 배치 로드 (level). 독해는 배치가 1개라 batchNo 파라미터가 없고
    /// 5문항(ReadingBatchSize)을 요청한다 (§1.4).
    /// </summary>
    public async Task<List<LevelTestReadingItem>> LoadReadingBatchAsync(int level)
    {
        // ReadingBatchSize is also the full-score mark in JudgeReadingFinalAsync, so changing it
        // changes both.
        var items = await _contentDb.GetLevelTestReadingByLevelAsync(level, ReadingBatchSize);
        return items;
    }

    /// <summary>
    /// 단일 독해 응답 채점. 정규화 후 <see cref="LevelTestApiClient.GradeReadingAsync"/>(Layer 5: API)에
    /// 위임한다. 빈 입력은 오답.
    /// </summary>
    public async Task<bool> GradeReadingAnswerAsync(LevelTestReadingItem item, string studentAnswer)
    {
        var normalized = AnswerNormalizer.NormalizeKorean(studentAnswer);
        if (normalized.Length == 0)
        {
            return false;
        }
        return await GradeReadingViaApiAsync(item, normalized);
    }

    /// <summary>독해 API 채점 위임. 오류/실패는 false, 점수 100 이면 정답.</summary>
    private async Task<bool> GradeReadingViaApiAsync(LevelTestReadingItem item, string normalizedAnswer)
    {
        var response = await _apiClient.GradeReadingAsync(
            item.ReadingId,
            item.Sentence,
            item.PrimaryTranslation,
            normalizedAnswer);

        if (response == null)
        {
            return false;
        }
        if (!response.Success)
        {
            return false;
        }
        return response.Score == 100;
    }

    /// <summary>
    /// 독해 최종판정 + 레벨 +1 조건 (§1.4.1 #8 — 테스트 TR-ORC-004 근거).
    /// 하위 레벨 결과(minLevel/minCorrect)가 5/5 이고 상위 레벨(upperLevel = minLevel+1) 정답이
    /// 4 이상 이면 최종 레벨을 +1(상위)한다. minLevel==10 이면 +1 불가(최대 10).
    /// 상위 정답 계산은 UI/API의 몫 — 본 메서드는 그 결과 세 값만 받아 판정한다(순수 함수).
    /// </summary>
    /// <param name="minLevel">테스트를 끝낸(보유) 하위 레벨</param>
    /// <param name="minCorrect">하위 레벨에서 맞힌 개수 (5면 +1 후보)</param>
    /// <param name="upperCorrect">하위+1 레벨에서 맞힌 개수</param>
    public Task<int> JudgeReadingFinalAsync(int minLevel, int minCorrect, int upperCorrect)
    {
        int finalLevel;
        // For example, minLevel 4 with 5/5 and upperCorrect 4 gives 5. minLevel 10 stays 10, and
        // 4/5 at minLevel 4 stays 4.
        if (minCorrect == ReadingBatchSize && upperCorrect >= 4 && minLevel < MaxLevel) // 5/5 + 상위 4 이상, minLevel 10 없음
        {
            finalLevel = minLevel + 1;
        }
        else
        {
            finalLevel = minLevel;
        }

        // Pure and synchronous. The Task exists only for call-site symmetry.
        return Task.FromResult(finalLevel);
    }
}

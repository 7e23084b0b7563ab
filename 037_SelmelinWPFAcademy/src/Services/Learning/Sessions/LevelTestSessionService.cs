using Selmelin.Shared.Scoring;
using Microsoft.Extensions.Logging;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

/// <summary>
/// 레벨테스트 오케스트레이션 (docs/레벨테스트_설계_(GPT_추천_번역)_v2_0.md §1~§12.4).
///
/// 호출 패턴 (페이지가 책임):
///   1) LoadWordBatchAsync(level, batchNo=1) → 10개 모드
///   2) 학생이 문항별 응답 → GradeWordAnswerAsync × 10 → 정답 수 합산
///   3) DecideWordBatchAsync(currentLevel, correctCount, batchNo, ...) → MoveUp/AddTen/MoveDown/Confirm
///   4) MoveDown 인 경우 다운레벨도 동일 흐름 1회 더 (페이지가 nextLevel 로 LoadWordBatchAsync 다시 호출)
///
/// 모든 정답 판정은 LevelTestApiClient.GradeWordAsync (Layer 5: API 백엔드) 로 위임.
/// 클라이언트는 content 단계가 수집한 AllowedMeanings(보기1) 와의 1차 빠른 판정만 수행하고,
/// 매칭 실패 시 항상 API 에 위임한다 (규칙 §3).
/// </summary>
public partial class LevelTestSessionService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly LevelTestApiClient _apiClient;
    private readonly ILogger<LevelTestSessionService>? _logger;

    /// <summary>
    /// Decide uses these levels as the ceiling and floor. ReadingBatchSize is shared with the
    /// reading part.
    /// </summary>
    private const int MaxLevel = 10;
    private const int MinLevel = 1;
    private const int BatchSize = 10;
    private const int ReadingBatchSize = 5;

    public LevelTestSessionService(
        ContentDatabaseService contentDb,
        LevelTestApiClient apiClient,
        ILogger<LevelTestSessionService>? logger = null)
    {
        _contentDb = contentDb;
        _apiClient = apiClient;
        _logger = logger;
    }

    // ----------------------------------------------------------------
    // 1.1 / 1.2 단어 — 배치 로드 + 채점 + 결정 로직
    // ----------------------------------------------------------------

    /// <summary>
    /// 단어 배치 로드 (level, batchNo).
    /// 데이터 부족 시 페이지가 빈 리스트/부분 리스트를 받아 처리한다 (규칙 §8).
    /// </summary>
    public async Task<List<LevelTestWordItem>> LoadWordBatchAsync(int level, int batchNo)
    {
        var items = await _contentDb.GetLevelTestWordsByLevelAndBatchAsync(level, batchNo);
        return items;
    }

    /// <summary>
    /// 단일 응답 채점. 응답을 정규화한 뒤 content 보기1 로 1차 빠른 판정을 하고,
    /// 매칭 실패 시 API 채점으로 위임한다. 빈 입력은 오답.
    /// </summary>
    public async Task<bool> GradeWordAnswerAsync(LevelTestWordItem item, string studentAnswer)
    {
        // Both the local match and the API receive the normalized answer, never the raw input.
        var normalized = AnswerNormalizer.NormalizeKorean(studentAnswer);
        if (normalized.Length == 0)
        {
            return false;
        }

        // 1차 빠른 판정 — content 보기1 (정규화 후 정확 일치)
        if (TryMatchContentSynonym(item, normalized))
        {
            return true;
        }

        // 2차 API 위임
        return await GradeViaApiAsync(item, normalized);
    }

    /// <summary>AllowedMeanings(보기1) 에 정규화 후 일치 여부 확인.</summary>
    private bool TryMatchContentSynonym(LevelTestWordItem item, string normalizedAnswer)
    {
        // With no allowed meanings, grading goes straight to the API.
        if (item.AllowedMeanings == null || item.AllowedMeanings.Count == 0)
        {
            return false;
        }

        foreach (var allowed in item.AllowedMeanings)
        {
            // Allowed meanings are normalized the same way as the answer, so formatting
            // differences do not block a match. Entries that normalize to empty never match.
            var normalizedAllowed = AnswerNormalizer.NormalizeKorean(allowed);
            if (normalizedAllowed.Length > 0 && normalizedAllowed == normalizedAnswer)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// API 채점 위임.
    /// 네트워크/서버 오류는 false 로 폴백 — 페이지가 continue-on-error 로 다음 문항 진행 (정책).
    /// 응답은 0~100 점수. 100점이면 정답 판정 (규칙 §3).
    /// </summary>
    private async Task<bool> GradeViaApiAsync(LevelTestWordItem item, string normalizedAnswer)
    {
        var response = await _apiClient.GradeWordAsync(
            item.WordId,
            item.Word,
            item.PrimaryMeaning,
            normalizedAnswer);

        // Network or server failure counts as wrong so the page can move to the next item.
        if (response == null)
        {
            return false;
        }
        if (!response.Success)
        {
            return false;
        }
        // 점수 100 = 전축 통과 (규칙 §3). 부분 점수(예: 50) 는 단일 응답 기준 오답.
        return response.Score == 100;
    }

    // ----------------------------------------------------------------
    // 배치 결과 판정
    // ----------------------------------------------------------------

    /// <summary>단어 배치 결과 판정. <see cref="Decide"/> 결과를 그대로 반환한다.</summary>
    public Task<LevelTestWordBatchDecision> DecideWordBatchAsync(
        int currentLevel,
        int correctCount,
        int batchNo,
        bool arrivedFromUpper)
    {
        // Decide is pure and synchronous. This wrapper only gives an awaitable signature shared
        // with the grammar part.
        return Task.FromResult(Decide(currentLevel, correctCount, batchNo, arrivedFromUpper));
    }

    /// <summary>
    /// 배치 결과 판정 (순수 함수).
    ///
    /// batchNo=1 결과:
    ///   correctCount&gt;=9 &amp; level==10 → Confirm(10, MaxLevelCeiling)
    ///   correctCount&lt;=5 &amp; level==1  → Confirm(1, MinLevelFloor)
    ///   correctCount&lt;=5 &amp; arrivedFromUpper → Confirm(level + 1, ReturnedFromUpper)
    ///   correctCount&gt;=9 → MoveUp(level + 1, arrivedFromUpper:false)
    ///   correctCount&gt;=6 &amp;&amp; &lt;=8 → AddTen(level)
    ///   else (&lt;=5) → MoveDown(level - 1)  ※ 다음 배치 arrivedFromUpper == true
    ///
    /// batchNo=2 결과:
    ///   correctCount &gt;= 7 → Confirm(level)
    ///   level == 1 → Confirm(1, MinLevelSecondBatch)
    ///   else → MoveDown(level - 1)
    /// </summary>
    private static LevelTestWordBatchDecision Decide(
        int currentLevel,
        int correctCount,
        int batchNo,
        bool arrivedFromUpper)
    {
        // These bands assume a 10-item batch. 9 to 10 is high, 6 to 8 is mid, and 5 or fewer is
        // low, and each count falls in exactly one band.
        var isHighScore = correctCount >= 9;
        var isMidScore = correctCount >= 6 && correctCount <= 8;
        var isLowScore = correctCount <= 5;
        var isPassBatch2 = correctCount >= 7;

        // Any batchNo other than 1 is judged as batch 2.
        if (batchNo == 1)
        {
            // Order matters here. Ceiling and floor come before arrivedFromUpper, so level 10 with
            // 9+ never moves to 11. Level 1 reached from above with a low score confirms 1 under
            // MinLevelFloor, not 2.
            if (currentLevel == MaxLevel && isHighScore)
            {
                return Confirm(MaxLevel, LevelTestConfirmReason.MaxLevelCeiling);
            }
            if (currentLevel == MinLevel && isLowScore)
            {
                return Confirm(MinLevel, LevelTestConfirmReason.MinLevelFloor);
            }
            // Only a low score uses arrivedFromUpper. After a move down, a high or mid score is
            // handled like a fresh batch.
            if (arrivedFromUpper && isLowScore)
            {
                // 다운했다가 1차 측정이 실패 → 직전(상위) 레벨이 최종
                return Confirm(currentLevel + 1, LevelTestConfirmReason.ReturnedFromUpper);
            }
            if (isHighScore)
            {
                // Moving up always clears arrivedFromUpper for the next batch.
                return MoveUp(currentLevel + 1, false);
            }
            // A mid score re-tests the same level with batch 2.
            if (isMidScore)
            {
                return AddTen(currentLevel);
            }
            // isLowScore
            return MoveDown(currentLevel - 1);
        }

        // batchNo == 2
        if (isPassBatch2)
        {
            // 2차 통과 → 현재 레벨이 최종확정
            return Confirm(currentLevel, LevelTestConfirmReason.SecondBatchPass);
        }
        // A failed batch 2 moves down with arrivedFromUpper set. For example, level 5 fails batch
        // 2, then level 4 batch 1 scores 5 or fewer, which confirms 5 under ReturnedFromUpper.
        if (currentLevel == MinLevel)
        {
            return Confirm(MinLevel, LevelTestConfirmReason.MinLevelSecondBatch);
        }
        return MoveDown(currentLevel - 1);
    }

    /// <summary>
    /// FinalLevel 0 here means not final. Only Confirm sets it.
    /// </summary>
    private static LevelTestWordBatchDecision MoveUp(int nextLevel, bool fromUpperNext)
    {
        return new LevelTestWordBatchDecision(
            Decision: LevelTestDecision.MoveUp,
            NextLevel: nextLevel,
            NextBatchNo: 1,
            FinalLevel: 0,
            ArrivedFromUpperForNext: fromUpperNext,
            ConfirmReason: LevelTestConfirmReason.None);
    }

    private static LevelTestWordBatchDecision AddTen(int currentLevel)
    {
        return new LevelTestWordBatchDecision(
            Decision: LevelTestDecision.AddTen,
            NextLevel: currentLevel,
            NextBatchNo: 2,
            FinalLevel: 0,
            ArrivedFromUpperForNext: false,
            ConfirmReason: LevelTestConfirmReason.None);
    }

    /// <summary>
    /// Always sets ArrivedFromUpperForNext. The page must pass it back so a low score at the lower
    /// level confirms the level above.
    /// </summary>
    private static LevelTestWordBatchDecision MoveDown(int nextLevel)
    {
        return new LevelTestWordBatchDecision(
            Decision: LevelTestDecision.MoveDown,
            NextLevel: nextLevel,
            NextBatchNo: 1,
            FinalLevel: 0,
            ArrivedFromUpperForNext: true,
            ConfirmReason: LevelTestConfirmReason.None);
    }

    /// <summary>
    /// NextLevel and NextBatchNo 0 mean no further batch is loaded.
    /// </summary>
    private static LevelTestWordBatchDecision Confirm(int finalLevel, LevelTestConfirmReason reason)
    {
        return new LevelTestWordBatchDecision(
            Decision: LevelTestDecision.Confirm,
            NextLevel: 0,
            NextBatchNo: 0,
            FinalLevel: finalLevel,
            ArrivedFromUpperForNext: false,
            ConfirmReason: reason);
    }
}

/// <summary>
/// <see cref="LevelTestSessionService.DecideWordBatchAsync"/> 결과.
/// 페이지 분기에 필요한 모든 부수 정보를 담는다.
///
/// Decision == MoveUp/AddTen/MoveDown 일 때는 NextLevel/NextBatchNo 가 유효하면서
/// ArrivedFromUpperForNext (MoveUp/MoveDown 만 사용)/ConfirmReason 은 무시됨.
/// Decision == Confirm 일 때는 FinalLevel/ConfirmReason 만 유효하며 NextLevel 등은 무시됨.
/// 잘못된 조합은 사용하지 않는다 (호출자가 Decision 으로 분기).
/// </summary>
public sealed record LevelTestWordBatchDecision(
    LevelTestDecision Decision,
    int NextLevel,
    int NextBatchNo,
    int FinalLevel,
    bool ArrivedFromUpperForNext,
    LevelTestConfirmReason ConfirmReason);

/*
 * Builds a student's word-study session and records its outcome. Both loaders read the student's
 * word location, pace and restudy flag, gather new words and review words, then shuffle them
 * together into a numbered exam queue. ScoreAsync grades a typed answer against the headword and,
 * except for sentence-study items, its synonyms. SaveSessionAsync runs after the exam. Outside a
 * restudy it updates mastery and the next review date for each word, using the shared interval
 * table. It then stores the scores and logs, marks the result completed and starts a sync that it
 * does not await.
 */
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions;

public class WordSessionService
{
    /// <summary>
    /// Maps mastery level to days until the next review. Lookups index it directly, so mastery must
    /// stay within 0 to 4, and a passed word is capped at Count - 1 = 4 (30 days).
    /// </summary>
    private static readonly Dictionary<int, int> ReviewIntervalDays = new()
    {
        { 0, 1 }, { 1, 3 }, { 2, 7 }, { 3, 14 }, { 4, 30 }
    };

    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly ResultSyncService _resultSync;

    public WordSessionService(ContentDatabaseService contentDb, DataDatabaseService dataDb, ResultSyncService resultSync)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
        _resultSync = resultSync;
    }

    /// <summary>
    /// UserLoc.CurrentWordNo 를 사용해서 신규 단어 + 복습 단어를 한 번에 로드.
    /// </summary>
    public async Task<WordSession> LoadSessionAsync(int studentId)
    {
        // Throws when the student has no word location, since neither new-word ranges nor review
        // limits can be computed without it.
        var loc = await _dataDb.GetWordUserLocAsync(studentId)
            ?? throw new InvalidOperationException("학생의 단어 학습 위치 정보가 없습니다.");

        int pace = await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
        // Pace below 1 is raised to 1 so it cannot zero out or flip the sign of the new-word
        // count.
        if (pace < 1) pace = 1;

        // A word unit already studied today makes this a restudy, which reloads covered words and
        // later skips every per-word status update in SaveSessionAsync.
        bool isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");

        // Any StudyPhase other than "prep" counts as daily, and review words are capped at
        // DailyReviewCount.
        var session = new WordSession
        {
            SessionType = loc.StudyPhase == "prep" ? "prep" : "daily",
            UserLoc = loc,
            Pace = pace,
            IsRestudy = isRestudy,
            NewWords = await LoadNewWordsAsync(loc, pace, isRestudy),
            ReviewWords = await LoadReviewWordsAsync(studentId, loc.DailyReviewCount),
        };

        // The queue holds the same item objects as both lists, so ExamNo and scores set through it
        // show up in NewWords and ReviewWords.
        session.ExamQueue = BuildExamQueue(session.NewWords, session.ReviewWords);
        return session;
    }

    /// <summary>
    /// 단원 단위 학습 세션 로드.
    /// 단원 번호 기준으로 신규 단어를 준비하고, 복습 단어는 호출자가 분류 후 전달.
    /// </summary>
    public async Task<WordSession> LoadUnitSessionAsync(
        int studentId, int unitNo, List<SessionWordItem>? assignedReviewWords)
    {
        // Same location, pace and restudy lookup as LoadSessionAsync, but new words come from the
        // unit number instead of CurrentWordNo.
        var loc = await _dataDb.GetWordUserLocAsync(studentId)
            ?? throw new InvalidOperationException("학생의 단어 학습 위치 정보가 없습니다.");

        int pace = await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
        if (pace < 1) pace = 1;

        bool isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");

        // A null assignedReviewWords gives an empty review list, with no database lookup.
        var session = new WordSession
        {
            SessionType = loc.StudyPhase == "prep" ? "prep" : "daily",
            UserLoc = loc,
            Pace = pace,
            IsRestudy = isRestudy,
            CurrentUnitNo = unitNo,
            NewWords = await LoadUnitNewWordsAsync(loc, unitNo),
            ReviewWords = assignedReviewWords ?? new(),
        };

        session.ExamQueue = BuildExamQueue(session.NewWords, session.ReviewWords);
        return session;
    }

    private async Task<List<SessionWordItem>> LoadUnitNewWordsAsync(
        Common.Models.Domain.WordUserLoc loc, int unitNo)
    {
        // Units are DailyWordCount words long, falling back to 10 when that count is zero or
        // negative.
        int wordsPerUnit = loc.DailyWordCount > 0 ? loc.DailyWordCount : 10;
        // Example: unit 3 with 10 words per unit starts at word 21, and unit 0 gives -9, which is
        // clamped to 1 and so loads unit 1's range.
        int startWordNo = (unitNo - 1) * wordsPerUnit + 1;
        if (startWordNo < 1) startWordNo = 1;

        // 단원 번호 = wordNo 범위로 직접 조회 (이미 학습한 단어는 강제 재노출)
        var words = await _contentDb.GetWordsByRangeAsync(
            loc.CurrentLevel, startWordNo, wordsPerUnit);

        // Words are marked new with no status even if already studied, so a non-restudy save
        // writes them as new words at tier 0 or 1.
        return words.Select(w => new SessionWordItem
        {
            Content = w,
            Status = null,
            IsNew = true
        }).ToList();
    }

    private async Task<List<SessionWordItem>> LoadNewWordsAsync(Common.Models.Domain.WordUserLoc loc, int pace, bool isRestudy)
    {
        // Example: pace 2 with DailyWordCount 10 loads 20 words.
        int newWordsCount = pace * loc.DailyWordCount;

        int startWordNo;
        // Restudy example: CurrentWordNo 50 and 20 words start at 31, covering 31 to 50, while a
        // first study starts at 51. Math.Max keeps the start at least 1.
        if (isRestudy)
        {
            // 재학습: 현재까지 학습한 단어 범위를 다시
            startWordNo = Math.Max(1, loc.CurrentWordNo - newWordsCount + 1);
        }
        else
        {
            // 첫 학습: 다음 단어부터
            startWordNo = loc.CurrentWordNo + 1;
        }

        var words = await _contentDb.GetWordsByRangeAsync(loc.CurrentLevel, startWordNo, newWordsCount);

        return words.Select(w => new SessionWordItem
        {
            Content = w,
            Status = null,
            IsNew = true
        }).ToList();
    }

    /// <summary>
    /// SRS 만료 단어 전체 (DailyReviewCount 무시).
    /// </summary>
    public Task<List<SessionWordItem>> LoadAllDueReviewWordsAsync(int studentId) =>
        LoadReviewWordsAsync(studentId, int.MaxValue);

    private async Task<List<SessionWordItem>> LoadReviewWordsAsync(int studentId, int reviewCount)
    {
        // 오답풀 + 예정일 도달 단어
        var reviewStatuses = await _dataDb.GetReviewCandidatesAsync(studentId, reviewCount);

        // Returns early so the content query never runs with an empty id list.
        if (reviewStatuses.Count == 0) return new List<SessionWordItem>();

        var wordIds = reviewStatuses.Select(s => s.WordId).ToList();
        var words = await _contentDb.GetWordsByIdsAsync(wordIds);
        // ToDictionary throws if the content query returns the same WordId twice.
        var wordDict = words.ToDictionary(w => w.WordId);

        var result = new List<SessionWordItem>();
        foreach (var status in reviewStatuses)
        {
            // Statuses whose word is missing from content are dropped, so the result can be
            // shorter than reviewCount while keeping candidate order.
            if (wordDict.TryGetValue(status.WordId, out var content))
            {
                result.Add(new SessionWordItem
                {
                    Content = content,
                    Status = status,
                    IsNew = false
                });
            }
        }
        return result;
    }

    // ── 합격 기준 ──

    private static int PassThreshold(int masteryLevel)
        => masteryLevel > 1 ? 100 : 60; // Lv0~1: 60%, Lv2+: 100%

    // ── 퀴즈 셔플 + 시험 큐 ──

    private List<SessionWordItem> BuildExamQueue(List<SessionWordItem> newWords, List<SessionWordItem> reviewWords)
    {
        var queue = new List<SessionWordItem>();
        queue.AddRange(newWords);
        queue.AddRange(reviewWords);

        // Fisher-Yates shuffle
        var rng = new Random();
        // Fisher-Yates: each position i swaps with a random j in 0..i, giving every order equal
        // chance.
        for (int i = queue.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (queue[i], queue[j]) = (queue[j], queue[i]);
        }

        // Exam numbers are 1-based and assigned after shuffling, so they follow the random order.
        for (int i = 0; i < queue.Count; i++)
            queue[i].ExamNo = i + 1;

        return queue;
    }

    // ── 실기 채점 (편집 거리, synonym fallback) ──────────────────────────────

    /// <summary>
    /// 실기 채점: 주 표기(item.Content.Word) + 동의어 중 최고 점수.
    /// 문장학습 유형은 주 표기만으로 채점.
    /// </summary>
    public async Task<int> ScoreAsync(SessionWordItem item, string studentAnswer)
    {
        // Sentence-study items are graded only against the headword, with no synonym lookup.
        if (item.AssignedExamType == Common.Models.Content.Common.ExamType.문장학습)
            return WordSpellingScorer.Score(studentAnswer, item.Content.Word);

        // The headword goes first; ScoreBest keeps the highest score and stops at 100.
        var candidates = new List<string> { item.Content.Word };
        candidates.AddRange(await _contentDb.GetEnglishSynonymsAsync(item.Content.WordId));

        return WordSpellingScorer.ScoreBest(studentAnswer, candidates);
    }

    // ── 세션 완료 저장 ──

    public async Task SaveSessionAsync(int studentId, WordSession session, Common.Models.Domain.WordUserLoc loc)
    {
        // Today's date has no time part, so next review dates fall on midnight.
        var now = DateTime.Today;

        // A restudy leaves word statuses untouched and saves only result scores and logs.
        if (!session.IsRestudy)
        {
            // 신규 단어: 1차 시험 점수에 따라 합격/불합격 분류 → 다음 복습일 결정
            foreach (var item in session.NewWords)
            {
                // New words always use the level-0 threshold of 60, and a null first-round score
                // compares false and fails. Example: 60 gives tier 1 with review in 3 days, while
                // 59 gives tier 0, review tomorrow, and error-pool entry.
                bool passed = item.ScoreFirstRound >= PassThreshold(masteryLevel: 0);
                int tier = passed ? 1 : 0;
                var next = now.AddDays(ReviewIntervalDays[tier]);
                await _dataDb.UpsertWordStatusAsync(
                    studentId, item.Content.WordId,
                    masteryLevel: tier,
                    nextReviewDate: next,
                    isNew: true,
                    increaseError: !passed,
                    tryCountInc: passed ? 1 : 0,
                    failCountInc: !passed ? 1 : 0,
                    firstTryFailInc: !passed ? 1 : 0,
                    inErrorPool: !passed ? 1 : 0);
            }

            // 복습 단어: 합격이면 Mastery +1, 불합격이면 Mastery 유지.
            foreach (var item in session.ReviewWords)
            {
                // Items without a status are skipped; they can arrive through assignedReviewWords.
                if (item.Status == null) continue;
                var status = item.Status;
                int firstScore = item.ScoreFirstRound ?? 0;
                int currentMastery = status.MasteryLevel;
                // Levels 0 to 1 need 60 and level 2 and above need 100.
                bool passed = firstScore >= PassThreshold(currentMastery);
                // wasWrong uses a fixed 60, so a level-2 word scoring 80 fails and keeps its
                // mastery, but it is neither counted as a failure nor put into the error pool.
                bool wasWrong = firstScore < 60;

                // Example: level 4 passing stays at 4.
                int newMastery = passed
                    ? Math.Min(currentMastery + 1, ReviewIntervalDays.Count - 1)
                    : currentMastery;
                bool increaseError = !passed;
                int tryInc = passed ? 1 : 0;
                int failInc = wasWrong ? 1 : 0;
                int firstTryFailInc = wasWrong ? 1 : 0;
                // 오답풀 갱신: 60% 미만이면 등록, 60% 이상이면 기존 값 유지
                int inErrorPool = wasWrong ? 1 : status.InErrorPool;

                // A failed word repeats its current interval; for example, level 2 waits 7 days
                // again.
                var nextDate = now.AddDays(ReviewIntervalDays[newMastery]);

                await _dataDb.UpsertWordStatusAsync(
                    studentId, item.Content.WordId,
                    masteryLevel: newMastery,
                    nextReviewDate: nextDate,
                    isNew: false,
                    increaseError: increaseError,
                    tryCountInc: tryInc,
                    failCountInc: failInc,
                    firstTryFailInc: firstTryFailInc,
                    inErrorPool: inErrorPool);
            }

        }

        _ = session.NewWordCount; _ = session.IsRestudy;

        // 최종 점수 저장.
        int newCorrect = session.FinalNewCorrectCount;
        long resultId = session.ResultId;
        await _dataDb.UpdateWordResultScoreAsync(resultId, session.ScoreFirst, session.ScoreFinal, newCorrect);

        // 시험 로그 배치 INSERT
        if (session.Logs.Count > 0)
            await _dataDb.InsertWordLogsAsync(resultId, studentId, session.Logs);

        // Marked completed only after scores and logs are written, so a failing earlier write
        // leaves it incomplete.
        await _dataDb.MarkWordResultCompletedAsync(resultId);

        // The sync task is discarded, so its exceptions are not observed here.
        _ = _resultSync.SyncWithImmediateRetryAsync();
    }
}

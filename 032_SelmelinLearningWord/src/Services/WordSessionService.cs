/*
 * Builds a student's word-study session, scores its answers and saves the results. A session comes
 * from LoadSessionAsync (the daily flow) or LoadUnitSessionAsync (one unit), which load new words
 * by number range and review words from their stored status, then shuffle both into one numbered
 * exam queue. ScoreAsync grades each answer through the scoring client. After grading,
 * SaveSessionAsync writes each word's mastery level and next review date, then updates and closes
 * the result record that the session's ResultId points to.
 */
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Word.Services;

public class WordSessionService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly IGptClient _scoringClient;

    public WordSessionService(ContentDatabaseService contentDb, DataDatabaseService dataDb, IGptClient scoringClient)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
        _scoringClient = scoringClient;
    }

    #region 데일리 세션 로드

    /// <summary>
    /// Throws when the student has no word position. A restudy (the unit was already studied today)
    /// reloads the block of words just passed instead of moving on to the next block.
    /// </summary>
    public async Task<WordSession> LoadSessionAsync(int studentId)
    {
        var loc = await _dataDb.GetWordUserLocAsync(studentId)
            ?? throw new InvalidOperationException("학생의 단어 학습 위치 정보가 없습니다.");

        var pace = await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
        // Pace is forced to at least 1 so the count of new words, pace times DailyWordCount, is
        // not zero or negative because of the pace.
        if (pace < 1) pace = 1;

        var isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");
        var session = new WordSession
        {
            SessionType = IsPrepPhase(loc) ? "prep" : "daily",
            UserLoc = loc,
            Pace = pace,
            IsRestudy = isRestudy
        };

        session.NewWords = await LoadNewWordsAsync(loc, pace, isRestudy);
        session.ReviewWords = await LoadReviewWordsAsync(studentId, loc.DailyReviewCount);
        // The queue is built only after both lists are loaded, because it merges them.
        session.ExamQueue = BuildExamQueue(session.NewWords, session.ReviewWords);

        return session;
    }

    private static bool IsPrepPhase(WordUserLoc loc)
        => Selmelin.Shared.Academy.RoadmapRuler.KindOf("WORD", loc.CurrentRoadmapNo) != Selmelin.Shared.Academy.SessionKind.Daily;

    #endregion

    #region 단원별 세션 로드

    /// <summary>
    /// An extra unit starts at the extra's level when that level is positive, uses pace 1, and is
    /// never a restudy or prep session. Review words come from the caller, not from stored status.
    /// </summary>
    public async Task<WordSession> LoadUnitSessionAsync(
        int studentId, int unitNo, List<SessionWordItem> assignedReviewWords,
        ExtraUnit? extra = null)
    {
        var loc = await _dataDb.GetWordUserLocAsync(studentId)
            ?? throw new InvalidOperationException("학생의 단어 학습 위치 정보가 없습니다.");

        if (extra is { Level: > 0 })
            loc.CurrentLevel = extra.Level;     // 이 학생의 레벨이 아닌 문제 레벨에서 시작

        var pace = extra != null ? 1 : await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
        if (pace < 1) pace = 1;

        var isRestudy = extra == null && await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");

        var session = new WordSession
        {
            SessionType = extra == null && IsPrepPhase(loc) ? "prep" : "daily",
            UserLoc = loc,
            Pace = pace,
            IsRestudy = isRestudy,
            CurrentUnitNo = unitNo
        };

        session.NewWords = await LoadUnitNewWordsAsync(loc, unitNo);
        // A null list becomes an empty list so BuildExamQueue can add it without failing.
        session.ReviewWords = assignedReviewWords ?? new List<SessionWordItem>();
        session.ExamQueue = BuildExamQueue(session.NewWords, session.ReviewWords);

        return session;
    }

    private async Task<List<SessionWordItem>> LoadUnitNewWordsAsync(WordUserLoc loc, int unitNo)
    {
        // Unit size falls back to 10 when DailyWordCount is zero or less. Example: unitNo 3 with
        // 10 per unit starts at (3-1)*10+1 = 21 and loads words 21 to 30.
        var wordsPerUnit = loc.DailyWordCount > 0 ? loc.DailyWordCount : 10;
        // 단원 번호는 1부터 시작하므로 시작 WordNo = (unitNo - 1) * wordsPerUnit + 1
        var startWordNo = (unitNo - 1) * wordsPerUnit + 1;
        // A unitNo of 0 or less would give a start below 1, so the start is clamped to 1.
        if (startWordNo < 1) startWordNo = 1;

        var words = await _contentDb.GetWordsByRangeAsync(loc.CurrentLevel, startWordNo, wordsPerUnit);
        return words.Select(w => new SessionWordItem
        {
            Content = w,
            Status = null,
            IsNew = true
        }).ToList();
    }

    #endregion

    #region 일반 데일리 내부 로드

    private async Task<List<SessionWordItem>> LoadNewWordsAsync(WordUserLoc loc, int pace, bool isRestudy)
    {
        // Example: pace 2 with DailyWordCount 10 gives 20 words. With CurrentWordNo 40, a normal
        // day loads 41 to 60, and a restudy loads Max(1, 40-20+1) = 21 to 40.
        var totalNewWords = pace * loc.DailyWordCount;
        var startWordNo = isRestudy
            ? Math.Max(1, loc.CurrentWordNo - totalNewWords + 1)
            : loc.CurrentWordNo + 1;

        var words = await _contentDb.GetWordsByRangeAsync(loc.CurrentLevel, startWordNo, totalNewWords);
        return words.Select(w => new SessionWordItem
        {
            Content = w,
            Status = null,
            IsNew = true
        }).ToList();
    }

    /// <summary>
    /// 복습 후보를 개수 한도 없이 모두 모은다.
    /// </summary>
    public Task<List<SessionWordItem>> LoadAllDueReviewWordsAsync(int studentId)
        => LoadReviewWordsAsync(studentId, int.MaxValue);

    /// <summary>
    /// Items keep the order of the candidates. A candidate whose word content is not found is
    /// skipped, so the result can be shorter than reviewCount.
    /// </summary>
    private async Task<List<SessionWordItem>> LoadReviewWordsAsync(int studentId, int reviewCount)
    {
        var statuses = await _dataDb.GetReviewCandidatesAsync(studentId, reviewCount);
        if (statuses.Count == 0)
            return new List<SessionWordItem>();

        var wordIds = statuses.Select(s => s.WordId).ToList();
        var contents = await _contentDb.GetWordsByIdsAsync(wordIds);
        // ToDictionary throws if the returned contents hold the same WordId twice.
        var contentMap = contents.ToDictionary(w => w.WordId);

        var result = new List<SessionWordItem>();
        foreach (var status in statuses)
        {
            if (!contentMap.TryGetValue(status.WordId, out var word)) continue;

            result.Add(new SessionWordItem
            {
                Content = word,
                Status = status,
                IsNew = false
            });
        }

        return result;
    }

    #endregion

    #region 레벨 업 통과 기준표

    /// <summary>
    /// Rising from mastery 0 or 1 needs 60 points. Rising from level 2 or higher needs a perfect
    /// 100.
    /// </summary>
    private static int PassThreshold(int masteryLevel) => masteryLevel switch
    {
        <= 1 => 60,  // 미학습 → 학습완료, masteryLevel 1 레벨 업
        _ => 100     // masteryLevel 2~4 레벨 업
    };

    #endregion

    #region 시험 큐 구성

    /// <summary>
    /// New and review items are merged and shuffled in place. ExamNo is then set on the shared item
    /// objects, from 1 in shuffled order. An empty list returns empty.
    /// </summary>
    private List<SessionWordItem> BuildExamQueue(List<SessionWordItem> newWords, List<SessionWordItem> reviewWords)
    {
        var all = new List<SessionWordItem>();
        all.AddRange(newWords);
        all.AddRange(reviewWords);

        // Fisher-Yates 셔플
        var rng = new Random();
        for (var i = all.Count - 1; i > 0; i--)
        {
            // j is drawn from 0 to i inclusive, so an item can stay where it is. This keeps every
            // ordering equally likely.
            var j = rng.Next(i + 1);
            (all[i], all[j]) = (all[j], all[i]);
        }

        // ExamNo 부여
        for (var i = 0; i < all.Count; i++)
            all[i].ExamNo = i + 1;

        return all;
    }

    #endregion

    #region 채점

    /// <summary>
    /// 단어 채점. 서버 채점 결과가 성공이 아니면 0점(오답).
    /// </summary>
    public async Task<int> ScoreAsync(SessionWordItem item, string studentAnswer)
    {
        if (string.IsNullOrWhiteSpace(studentAnswer))
            return 0;

        // Multiple-choice items pass a null wordId, so the grading call gets no word id for them.
        long? wordId = item.AssignedExamType != ExamType.Choice
            ? item.Content.WordId : null;   // 사지선다는 캐시 키 없이 채점

        var gpt = await _scoringClient.GradeEnglishWordAsync(wordId, item.Content.Word, studentAnswer);
        // Any non-success status gives 0, so a failed grading call counts as a wrong answer.
        return gpt.Status == GptResultStatus.Success ? gpt.Score : 0;
    }

    /// <summary>
    /// Maps a mastery level (0 to 4) to the number of days until the next review.
    /// </summary>
    private static readonly Dictionary<int, int> ReviewIntervalDays = new()
    {
        { 0, 1 }, { 1, 3 }, { 2, 7 }, { 3, 14 }, { 4, 30 }
    };

    #endregion

    #region 세션 저장 (채점 완료 후 호출)

    /// <summary>
    /// Word statuses are written only when the session is not a restudy. The result record is
    /// updated every time, with the completed mark written last, after the scores and logs.
    /// </summary>
    public async Task SaveSessionAsync(int studentId, WordSession session, WordUserLoc loc, int durationSec = 0)
    {
        var today = Selmelin.WPF.Common.Services.System.AppClock.TodayDate;
        // 1) 신규 단어 초기 배치 단계의 복습일 저장
        if (!session.IsRestudy)
        {
            foreach (var item in session.NewWords)
            {
                // New words use the 60-point bar, and a missing first-round score counts as 0. A
                // pass gives level 1 and a review in 3 days. A fail gives level 0, a review the
                // next day, an error-pool entry and forced exposure next time.
                var isPass = item.ScoreFirstRound.GetValueOrDefault() >= PassThreshold(0);
                var newMasteryLevel = isPass ? 1 : 0;
                var interval = ReviewIntervalDays[newMasteryLevel];
                var nextReview = today.AddDays(interval);

                await _dataDb.UpsertWordStatusAsync(
                    studentId, item.Content.WordId,
                    newMasteryLevel, nextReview,
                    isNewIntroduce: true,
                    inErrorPool: !isPass,
                    countIncrement: isPass ? 1 : 0,
                    failIncrement: isPass ? 0 : 1,
                    consecutiveFailIncrement: isPass ? 0 : 1,
                    forcedExposureNextTime: isPass ? 0 : 1);
            }

            foreach (var item in session.ReviewWords)
            {
                if (item.Status == null) continue;

                var score = item.ScoreFirstRound.GetValueOrDefault();
                var currentLevel = item.Status.MasteryLevel;
                var threshold = PassThreshold(currentLevel);
                // Example: level 2 with score 90 is below the threshold of 100, so the level stays
                // 2 with a review in 7 days and the word goes into the error pool. It is not a
                // fail (90 ≥ 60), so the fail counts are unchanged and forced exposure keeps the
                // stored InErrorPool value.
                var isLevelUp = score >= threshold;
                var isFail = score < 60;

                var newMasteryLevel = isLevelUp
                    ? Math.Min(currentLevel + 1, 4)
                    : currentLevel;

                var newNextReviewDate = today.AddDays(ReviewIntervalDays[newMasteryLevel]);

                await _dataDb.UpsertWordStatusAsync(
                    studentId, item.Content.WordId,
                    newMasteryLevel, newNextReviewDate,
                    isNewIntroduce: false,
                    inErrorPool: !isLevelUp,
                    countIncrement: isLevelUp ? 1 : 0,
                    failIncrement: isFail ? 1 : 0,
                    consecutiveFailIncrement: isFail ? 1 : 0,
                    forcedExposureNextTime: isFail ? 1 : item.Status.InErrorPool);
            }
        }

        // 2) 시험 기록 업데이트 및 채점 로그 저장
        var resultId = session.ResultId;
        await _dataDb.UpdateWordResultScoreAsync(
            resultId, session.ScoreFirst, session.ScoreFinal, session.FinalNewCorrectCount, durationSec);

        if (session.Logs.Count > 0)
            await _dataDb.InsertWordLogsAsync(resultId, studentId, session.Logs);

        // The result is marked completed only after the score update and logs are written.
        await _dataDb.MarkWordResultCompletedAsync(resultId);
    }

    #endregion
}

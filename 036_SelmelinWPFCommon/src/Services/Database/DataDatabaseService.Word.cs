/*
 * Keeps a student's word study in the local data database: the study position, one result row per
 * session, the per-question logs and each word's review state. A session's row is created by
 * InsertWordResultStartAsync. The returned id is then passed to MarkWordPhasePassedAsync,
 * UpdateWordResultScoreAsync, InsertWordLogsAsync and MarkWordResultCompletedAsync. The three
 * updates among these set sync_state back to 0, so the row joins the send queue again.
 * GetPendingWordResultsAsync, GetWordLogsByResultIdAsync and GetWordStatusesByResultIdAsync gather
 * what is to be sent, and MarkWordResultSentAsync clears the row only if it still matches.
 * UpsertWordStatusAsync runs once per graded word and decides what GetReviewCandidatesAsync later
 * returns.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>단어 학습 — 학습 위치, 결과 행(DATA_WORD_RESULT), 채점 로그, 단어별 복습 상태.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Module key for the word rows of DATA_USER_LOC, used by both the location lookup and the
    /// journey lookup in InsertWordResultStartAsync.
    /// </summary>
    private const string WordModuleName = "WORD";

    /// <summary>
    /// Local time as text to the second. Its first 10 characters are the date that
    /// GetTodayWordResultAsync compares against.
    /// </summary>
    private static string WordNowText => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Column-to-property aliases for WordStatus, shared by both status queries so they map the
    /// same way. test_mastery is read here but UpsertWordStatusAsync does not write it.
    /// </summary>
    private const string WordStatusColumns =
        @"s.student_id AS StudentId, s.word_id AS WordId, s.mastery_level AS MasteryLevel,
          s.next_review_date AS NextReviewDate, s.wrong_count AS WrongCount, s.correct_streak AS CorrectStreak,
          s.first_seen_date AS FirstSeenDate, s.last_seen_date AS LastSeenDate,
          s.total_exposed_count AS TotalExposedCount, s.in_error_pool AS InErrorPool,
          s.error_weight AS ErrorWeight, s.test_mastery AS TestMastery, s.final_exposed AS FinalExposed";

    /// <summary>학생의 단어 학습 위치. DATA_USER_LOC 에 WORD 행이 없으면 null.</summary>
    public async Task<WordUserLoc?> GetWordUserLocAsync(int studentId)
    {
        // The LEFT JOIN keeps the student's row when DATA_WORD_USER_LOC has none. In that case the
        // COALESCE defaults apply: roadmap 1, word 0, and 10 new and 10 review words a day.
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<WordUserLoc>(
            @"SELECT u.student_id AS StudentId, u.current_level AS CurrentLevel, u.current_unit AS CurrentUnit,
                     COALESCE(w.current_roadmap_no, 1) AS CurrentRoadmapNo,
                     COALESCE(w.current_word_no, 0) AS CurrentWordNo,
                     COALESCE(w.daily_word_count, 10) AS DailyWordCount,
                     COALESCE(w.daily_review_count, 10) AS DailyReviewCount
                FROM DATA_USER_LOC u
                LEFT JOIN DATA_WORD_USER_LOC w ON w.student_id = u.student_id
               WHERE u.student_id = @studentId AND u.module_name = @module",
            new { studentId, module = WordModuleName });
    }

    /// <summary>다음 복습일이 오늘이거나 지난 단어, 오래 기다린 순으로 count 개까지.</summary>
    public async Task<List<WordStatus>> GetReviewCandidatesAsync(int studentId, int count)
    {
        await using var conn = await OpenAsync();
        // next_review_date is yyyy-MM-dd text, so the <= comparison is textual and works only when
        // @today has the same form. An empty date marks a word with no review scheduled and is
        // excluded. The word that has been due longest comes first, with ties broken by word_id. A
        // count of 0 returns an empty list.
        var rows = await conn.QueryAsync<WordStatus>(
            $@"SELECT {WordStatusColumns} FROM DATA_WORD_STATUS s
                WHERE s.student_id = @studentId AND s.next_review_date <> '' AND s.next_review_date <= @today
                ORDER BY s.next_review_date, s.word_id
                LIMIT @count",
            new { studentId, today = AppClock.Today, count });
        return rows.ToList();
    }

    /// <summary>
    /// 채점 뒤 단어 하나의 복습 상태를 적는다. 맞힌 횟수가 있으면 연속 정답을 잇고 없으면 끊으며,
    /// 연속 실패도 같은 식으로 잇거나 끊는다.
    /// </summary>
    public async Task UpsertWordStatusAsync(
        int studentId, int wordId, int masteryLevel, DateTime nextReviewDate,
        bool isNewIntroduce, bool inErrorPool,
        int countIncrement, int failIncrement, int consecutiveFailIncrement, int forcedExposureNextTime)
    {
        // A first insert puts the increments in as starting values. On conflict they are added, or
        // they reset a counter to 0. For example, correct_streak 3 with countIncrement 1 becomes
        // 4, and with countIncrement 0 it becomes 0. Likewise error_weight 2 with
        // consecutiveFailIncrement 1 becomes 3, and with 0 it becomes 0. wrong_count only grows,
        // total_exposed_count rises by 1 per call, and first_seen_date moves to today only for a
        // new introduction or an empty date.
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_WORD_STATUS
                    (student_id, word_id, mastery_level, next_review_date, wrong_count, correct_streak,
                     first_seen_date, last_seen_date, total_exposed_count, in_error_pool, error_weight, final_exposed)
              VALUES (@studentId, @wordId, @masteryLevel, @next, @failIncrement, @countIncrement,
                      @today, @today, 1, @pool, @consecutiveFailIncrement, @forcedExposureNextTime)
              ON CONFLICT(student_id, word_id) DO UPDATE SET
                     mastery_level = excluded.mastery_level,
                     next_review_date = excluded.next_review_date,
                     wrong_count = wrong_count + @failIncrement,
                     correct_streak = CASE WHEN @countIncrement > 0 THEN correct_streak + @countIncrement ELSE 0 END,
                     first_seen_date = CASE WHEN @isNewIntroduce = 1 OR first_seen_date = '' THEN @today ELSE first_seen_date END,
                     last_seen_date = @today,
                     total_exposed_count = total_exposed_count + 1,
                     in_error_pool = @pool,
                     error_weight = CASE WHEN @consecutiveFailIncrement > 0 THEN error_weight + @consecutiveFailIncrement ELSE 0 END,
                     final_exposed = @forcedExposureNextTime",
            new
            {
                studentId, wordId, masteryLevel, next = nextReviewDate.ToString("yyyy-MM-dd"),
                isNewIntroduce = isNewIntroduce ? 1 : 0, pool = inErrorPool ? 1 : 0,
                countIncrement, failIncrement, consecutiveFailIncrement, forcedExposureNextTime,
                today = AppClock.Today,
            });
    }

    /// <summary>학습 시작 행. 바퀴 수는 학생 위치에서 가져온다.</summary>
    public async Task<long> InsertWordResultStartAsync(
        int studentId, int level, int unitNo, string sessionType, int inning, int newWordCount)
    {
        // Both statements run on one connection, so last_insert_rowid returns this insert's id.
        // journey_no comes from the student's WORD location and falls back to 1 when there is
        // none. total_count records the number of new words.
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_WORD_RESULT (student_id, level, unit_no, session_type, inning, journey_no, total_count, started_at)
              VALUES (@studentId, @level, @unitNo, @sessionType, @inning,
                      COALESCE((SELECT journey_no FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @module), 1),
                      @newWordCount, @now);
              SELECT last_insert_rowid();",
            new { studentId, level, unitNo, sessionType, inning, newWordCount, now = WordNowText, module = WordModuleName });
    }

    /// <summary>이 학생·레벨·유닛·종류의 마치지 않은 가장 최근 행.</summary>
    public async Task<(long resultId, int inning, int step1_1, int step1_2, int step1_3)?> GetIncompleteWordResultAsync(
        int studentId, int level, int unitNo, string sessionType)
    {
        await using var conn = await OpenAsync();
        // The tuple is cast to nullable before FirstOrDefault so that "no unfinished row" gives
        // null rather than a tuple of zeros. The newest unfinished row wins when more than one
        // exists.
        var rows = await conn.QueryAsync<(long, int, int, int, int)>(
            @"SELECT result_id, inning, step1_1, step1_2, step1_3 FROM DATA_WORD_RESULT
               WHERE student_id = @studentId AND level = @level AND unit_no = @unitNo
                 AND session_type = @sessionType AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, level, unitNo, sessionType });
        return rows.Select(r => ((long, int, int, int, int)?)r).FirstOrDefault();
    }

    /// <summary>마친 회차 중 가장 큰 값. 없으면 0.</summary>
    public async Task<int> GetWordUnitMaxInningAsync(int studentId, int level, int unitNo)
    {
        // Only completed rows count, and session type is not filtered. MAX over no rows is NULL,
        // which the int? read turns into 0.
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int?>(
            @"SELECT MAX(inning) FROM DATA_WORD_RESULT
               WHERE student_id = @studentId AND level = @level AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, level, unitNo }) ?? 0;
    }

    /// <summary>오늘 마친 이 유닛의 결과 행 번호. 없으면 null.</summary>
    public async Task<long?> GetTodayWordResultAsync(int studentId, int level, int unitNo)
    {
        // Matches on the date part of completed_at, so a session finished just before midnight
        // does not count for the next day.
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long?>(
            @"SELECT result_id FROM DATA_WORD_RESULT
               WHERE student_id = @studentId AND level = @level AND unit_no = @unitNo
                 AND is_completed = 1 AND substr(completed_at, 1, 10) = @today
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, level, unitNo, today = AppClock.Today });
    }

    /// <summary>단계(step1_1 · step1_2 · step1_3) 통과 표시. 바뀐 행은 다시 보낸다.</summary>
    public async Task MarkWordPhasePassedAsync(long resultId, string stepColumn)
    {
        // The column name is put into the SQL text, so stepColumn must be one of the three step
        // columns. Resetting sync_state makes the row pending again.
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            $"UPDATE DATA_WORD_RESULT SET {stepColumn} = 1, sync_state = 0 WHERE result_id = @resultId",
            new { resultId });
    }

    /// <summary>
    /// Overwrites both scores on every call, so the caller supplies the first score each time as
    /// well.
    /// </summary>
    public async Task UpdateWordResultScoreAsync(long resultId, int scoreFirst, int scoreFinal, int correctCount, int durationSec)
    {
        await using var conn = await OpenAsync();
        // sync_state 0 returns the row to the send queue.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_RESULT
                 SET score_first = @scoreFirst, score_final = @scoreFinal, correct_count = @correctCount,
                     duration_sec = @durationSec, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, scoreFirst, scoreFinal, correctCount, durationSec });
    }

    public async Task InsertWordLogsAsync(long resultId, int studentId, IEnumerable<WordLogEntry> logs)
    {
        await using var conn = await OpenAsync();
        // The logs are written in one transaction, so a failure before CommitAsync leaves none of
        // them stored. Booleans are written as 1 and 0.
        await using var tx = conn.BeginTransaction();
        foreach (var l in logs)
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_WORD_LOG (result_id, student_id, word_id, question_type, correct_answer, student_answer,
                                             is_correct, score, is_new_word, exam_step, answered_at)
                  VALUES (@resultId, @studentId, @WordId, @QuestionType, @CorrectAnswer, @StudentAnswer,
                          @IsCorrect, @Score, @IsNewWord, @ExamStep, @AnsweredAt)",
                new
                {
                    resultId, studentId, l.WordId, l.QuestionType, l.CorrectAnswer, l.StudentAnswer,
                    IsCorrect = l.IsCorrect ? 1 : 0, l.Score, IsNewWord = l.IsNewWord ? 1 : 0, l.ExamStep, l.AnsweredAt,
                }, tx);
        // An empty logs sequence still commits, and nothing is written.
        await tx.CommitAsync();
    }

    public async Task MarkWordResultCompletedAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Sets the completion time that GetTodayWordResultAsync and the pending query read.
        await conn.ExecuteAsync(
            "UPDATE DATA_WORD_RESULT SET is_completed = 1, completed_at = @now, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, now = WordNowText });
    }

    /// <summary>보낼 결과 행(진행 중인 행도), 오래된 순으로 limit 개까지.</summary>
    public async Task<List<WordResultPending>> GetPendingWordResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Oldest first, so repeated calls with a small limit drain the queue in creation order.
        var rows = await conn.QueryAsync<WordResultPending>(
            @"SELECT result_id AS ResultId, student_id AS StudentId, started_at AS StartedAt, level AS Level,
                     unit_no AS UnitNo, journey_no AS JourneyNo, total_count AS TotalCount, correct_count AS CorrectCount,
                     score_final AS ScoreFinal, score_first AS ScoreFirst, session_type AS SessionType,
                     completed_at AS CompletedAt, inning AS Inning, duration_sec AS DurationSec,
                     is_completed AS IsCompleted, step1_1 AS Step1_1Passed, step1_2 AS Step1_2Passed, step1_3 AS Step1_3Passed
                FROM DATA_WORD_RESULT WHERE sync_state = 0
               ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task<List<WordLogEntry>> GetWordLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // log_id order is insertion order, which matches the order the logs were passed to
        // InsertWordLogsAsync.
        var rows = await conn.QueryAsync<WordLogEntry>(
            @"SELECT student_id AS StudentId, word_id AS WordId, question_type AS QuestionType,
                     correct_answer AS CorrectAnswer, student_answer AS StudentAnswer, is_correct AS IsCorrect,
                     score AS Score, is_new_word AS IsNewWord, exam_step AS ExamStep, answered_at AS AnsweredAt
                FROM DATA_WORD_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>이 결과에서 채점한 단어들의 지금 복습 상태.</summary>
    public async Task<List<WordStatus>> GetWordStatusesByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // EXISTS rather than a join returns each word once, even when it was logged several times
        // in the result.
        var rows = await conn.QueryAsync<WordStatus>(
            $@"SELECT {WordStatusColumns} FROM DATA_WORD_STATUS s
                WHERE EXISTS (SELECT 1 FROM DATA_WORD_LOG l
                               WHERE l.result_id = @resultId AND l.student_id = s.student_id AND l.word_id = s.word_id)
                ORDER BY s.word_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>
    /// 보낸 때의 단계·완료 표시가 지금 행과 같을 때만 보냄으로 적는다 — 그 사이 바뀐 행은 다음에 다시 간다.
    /// </summary>
    public async Task MarkWordResultSentAsync(long resultId, int step1_1, int step1_2, int step1_3, int isCompleted)
    {
        // The send is checked against the flags it carried. For example, if step1_2 was sent as 0
        // but MarkWordPhasePassedAsync has since set it to 1, no row matches and sync_state stays
        // 0.
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_RESULT SET sync_state = 1
               WHERE result_id = @resultId AND step1_1 = @step1_1 AND step1_2 = @step1_2
                 AND step1_3 = @step1_3 AND is_completed = @isCompleted",
            new { resultId, step1_1, step1_2, step1_3, isCompleted });
    }
}

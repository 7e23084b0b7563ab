/*
 * Keeps a student's phonics study in the local SQLite database: one result row per attempt
 * (inning) of a unit, answer logs under it, one position row per student in DATA_PHONICS_LOC, and
 * separate final-test results with their logs. A session starts a result row, adds logs and marks
 * steps passed. CompletePhonicsResultAsync then scores the attempt from its logs and, when that
 * unit is the student's current position, moves the position on. Outbound sync reads rows whose
 * sent columns or sync_state say they are pending, and marks them sent afterward. Every method
 * opens its own connection and disposes it on return, so separate calls share no transaction.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>가장 최근 파닉스 파이널 테스트 행과 보냄 여부.</summary>
public sealed record PhonicsFinalTestKey(long ResultId, int IsSent);

/// <summary>파닉스 학습 기록(DATA_PHONICS_*) — 회차, 문항 기록, 진도 위치, 파이널 테스트.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Text timestamp for started_at, answered_at and completed_at. The fixed yyyy-MM-dd HH:mm:ss
    /// form keeps text order equal to time order, and lets substr(completed_at, 1, 10) take the
    /// date part.
    /// </summary>
    static string Stamp() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    #region 파닉스 회차

    /// <summary>
    /// Inserts the attempt row and returns its rowid, which every later call for this attempt is
    /// keyed on. Both statements run in one command on the same connection, so last_insert_rowid
    /// reads this insert. The inning is stored as given and is not computed here.
    /// </summary>
    public async Task<long> StartPhonicsResultAsync(int studentId, long unitId, int inning)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_PHONICS_RESULT (student_id, unit_id, inning, started_at)
              VALUES (@studentId, @unitId, @inning, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitId, inning, now = Stamp() });
    }

    /// <summary>
    /// Finds the newest unfinished attempt of this unit so it can be resumed, or null when there is
    /// none. If several unfinished rows exist, only the one with the highest result_id is returned.
    /// </summary>
    public async Task<(long resultId, int inning, int lastStepNo)?> GetIncompletePhonicsResultAsync(int studentId, long unitId)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<(long, int, int)?>(
            @"SELECT result_id, inning, last_step_no FROM DATA_PHONICS_RESULT
               WHERE student_id = @studentId AND unit_id = @unitId AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitId });
    }

    /// <summary>유닛별 마친 회차 중 가장 큰 값.</summary>
    public async Task<Dictionary<long, int>> GetPhonicsUnitInningsAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long unitId, int inning)>(
            @"SELECT unit_id, MAX(inning) FROM DATA_PHONICS_RESULT
               WHERE student_id = @studentId AND is_completed = 1 GROUP BY unit_id",
            new { studentId });
        // GROUP BY unit_id yields each unit once, so ToDictionary cannot meet a duplicate key.
        // Units never completed are absent from the dictionary rather than mapped to 0.
        return rows.ToDictionary(r => r.unitId, r => r.inning);
    }

    public async Task<int> GetPhonicsResultInningAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Returns 0 when no row has this id, because Dapper turns a missing scalar into the
        // default int.
        return await conn.ExecuteScalarAsync<int>(
            "SELECT inning FROM DATA_PHONICS_RESULT WHERE result_id = @resultId", new { resultId });
    }

    /// <summary>이어 풀기 — 이미 통과한 스텝이 아닌 문항 기록은 지운다(다시 풀 것이므로).</summary>
    public async Task PreparePhonicsResumeAsync(long resultId, IReadOnlyList<long> passedStepIds)
    {
        await using var conn = await OpenAsync();
        // Dapper expands the list into an IN list. Logs of steps already passed are kept, and
        // every other log of this attempt is deleted, so questions answered again are not counted
        // twice when CompletePhonicsResultAsync scores. For example, with passed steps {11, 12}, a
        // log for step 13 is removed.
        await conn.ExecuteAsync(
            "DELETE FROM DATA_PHONICS_LOG WHERE result_id = @resultId AND step_id NOT IN @passedStepIds",
            new { resultId, passedStepIds });
    }

    public async Task MarkPhonicsStepPassedAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // Overwrites the step number rather than keeping a maximum, so passing a smaller number
        // moves it back. Once this value differs from sent_step_no, GetPendingPhonicsResultsAsync
        // picks the row up again.
        await conn.ExecuteAsync(
            "UPDATE DATA_PHONICS_RESULT SET last_step_no = @stepNo WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    public async Task InsertPhonicsLogAsync(long resultId, int studentId, long stepId, string studyType,
        string question, string answer, bool isCorrect)
    {
        await using var conn = await OpenAsync();
        // isCorrect is stored as 1 or 0, so SUM(is_correct) in the scoring queries counts the
        // correct answers.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_PHONICS_LOG (result_id, student_id, step_id, study_type, question, student_answer, is_correct, answered_at)
              VALUES (@resultId, @studentId, @stepId, @studyType, @question, @answer, @isCorrect, @now)",
            new { resultId, studentId, stepId, studyType, question, answer, isCorrect = isCorrect ? 1 : 0, now = Stamp() });
    }

    /// <summary>
    /// 회차를 마친다 — 문항 기록으로 점수를 매기고, 그 유닛이 지금 진도 위치면 위치를 한 칸 옮긴다.
    /// </summary>
    public async Task CompletePhonicsResultAsync(long resultId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // An aggregate without GROUP BY always returns one row, so QueryFirstAsync cannot fail
        // here. COALESCE turns the NULL SUM of an attempt with no logs into 0.
        var (total, correct) = await conn.QueryFirstAsync<(int, int)>(
            "SELECT COUNT(*), COALESCE(SUM(is_correct), 0) FROM DATA_PHONICS_LOG WHERE result_id = @resultId",
            new { resultId });
        // Integer percent, rounded down: 7 of 9 correct gives 700 / 9 = 77. An attempt with no
        // logs scores 100, unlike the per-step scores, which would use 0.
        var score = total > 0 ? correct * 100 / total : 100;
        await conn.ExecuteAsync(
            @"UPDATE DATA_PHONICS_RESULT
                 SET is_completed = 1, completed_at = @now, duration_sec = @durationSec,
                     total_count = @total, correct_count = @correct, score = @score
               WHERE result_id = @resultId",
            new { resultId, durationSec, total, correct, score, now = Stamp() });

        // Reads back the owner and unit to find the position row. If no row has this id, the
        // update above changed nothing and the method stops here.
        var row = await conn.QueryFirstOrDefaultAsync<(int studentId, long unitId)?>(
            "SELECT student_id, unit_id FROM DATA_PHONICS_RESULT WHERE result_id = @resultId", new { resultId });
        if (row is not { } r) return;
        var today = AppClock.Today;
        // Only a position row currently on this unit moves, to unit_id + 1, so finishing an older
        // unit again leaves the position alone. last_advance counts the units moved today: it goes
        // up by one if last_studied is already today, and otherwise restarts at 1. Example: at
        // unit 5 with last_advance 2 from today, the row moves to unit 6 with last_advance 3. SET
        // reads the old last_studied, so the CASE sees yesterday's value before it is replaced.
        await conn.ExecuteAsync(
            @"UPDATE DATA_PHONICS_LOC
                 SET last_advance = CASE WHEN last_studied = @today THEN last_advance + 1 ELSE 1 END,
                     last_studied = @today,
                     unit_id = unit_id + 1
               WHERE student_id = @studentId AND unit_id = @unitId",
            new { studentId = r.studentId, unitId = r.unitId, today });
    }

    /// <summary>스텝별 점수(맞힌 수 × 100 / 문항 수).</summary>
    public async Task<Dictionary<long, int>> GetPhonicsStepScoresAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long stepId, int total, int correct)>(
            @"SELECT step_id, COUNT(*), COALESCE(SUM(is_correct), 0) FROM DATA_PHONICS_LOG
               WHERE result_id = @resultId GROUP BY step_id",
            new { resultId });
        // One grouped row per step, so the keys are unique. Each step scores floor(correct × 100 /
        // total); for example, 2 of 3 gives 66. A grouped row always has a count of at least 1.
        return rows.ToDictionary(r => r.stepId, r => r.total > 0 ? r.correct * 100 / r.total : 0);
    }

    public async Task<HashSet<long>> GetCompletedPhonicsUnitIdsAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // A unit counts once it is completed in any inning.
        var rows = await conn.QueryAsync<long>(
            "SELECT DISTINCT unit_id FROM DATA_PHONICS_RESULT WHERE student_id = @studentId AND is_completed = 1",
            new { studentId });
        return rows.ToHashSet();
    }

    public async Task<HashSet<long>> GetPhonicsUnitIdsCompletedTodayAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Stamp stores completed_at with the date in its first ten characters, and that date is
        // compared with AppClock.Today. This is the same set as GetCompletedPhonicsUnitIdsAsync,
        // narrowed to one day.
        var rows = await conn.QueryAsync<long>(
            @"SELECT DISTINCT unit_id FROM DATA_PHONICS_RESULT
               WHERE student_id = @studentId AND is_completed = 1 AND substr(completed_at, 1, 10) = @today",
            new { studentId, today = AppClock.Today });
        return rows.ToHashSet();
    }

    #endregion

    #region 파닉스 보내기

    /// <summary>지난번 보낸 뒤로 스텝이나 완료 여부가 바뀐 회차.</summary>
    public async Task<List<PhonicsResultPending>> GetPendingPhonicsResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // A row is pending while sync_state is 0 and its current step or completion differs from
        // what was last sent, so one attempt can be sent several times as it progresses. Rows come
        // oldest first, at most limit per call, with aliases matching the PhonicsResultPending
        // properties.
        var rows = await conn.QueryAsync<PhonicsResultPending>(
            @"SELECT result_id AS ResultId, student_id AS StudentId, unit_id AS UnitId, inning AS Inning,
                     last_step_no AS LastStepNo, total_count AS TotalCount, correct_count AS CorrectCount,
                     score AS Score, duration_sec AS DurationSec, started_at AS StartedAt,
                     completed_at AS CompletedAt, is_completed AS IsCompleted, journey_no AS JourneyNo
                FROM DATA_PHONICS_RESULT
               WHERE sync_state = 0 AND (last_step_no <> sent_step_no OR is_completed <> sent_completed)
               ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task<List<PhonicsLogPending>> GetPhonicsLogsForSyncAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Returns every log of the attempt in insert order, not only the logs added since the last
        // send.
        var rows = await conn.QueryAsync<PhonicsLogPending>(
            @"SELECT log_id AS LogId, result_id AS ResultId, student_id AS StudentId, study_type AS StudyType,
                     step_id AS StepId, is_correct AS IsCorrect, question AS Question,
                     student_answer AS StudentAnswer, answered_at AS AnsweredAt
                FROM DATA_PHONICS_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>보낸 스텝·완료 여부를 적는다. 마친 회차를 보냈으면 더는 보내지 않는다.</summary>
    public async Task MarkPhonicsResultSentAsync(long resultId, int lastStepNo, int isCompleted)
    {
        await using var conn = await OpenAsync();
        // Records what was sent, so the pending query can compare against it. sync_state goes to 1
        // only when a completed attempt was sent, which removes the row from pending for good. The
        // caller passes the values it sent, so any progress made during the send still differs and
        // stays pending.
        await conn.ExecuteAsync(
            @"UPDATE DATA_PHONICS_RESULT
                 SET sent_step_no = @lastStepNo, sent_completed = @isCompleted,
                     sync_state = CASE WHEN @isCompleted = 1 THEN 1 ELSE sync_state END
               WHERE result_id = @resultId",
            new { resultId, lastStepNo, isCompleted });
    }

    #endregion

    #region 파닉스 진도 위치

    public async Task<(int level, int unitId, string? lastStudied, int pace, int lastAdvance, int jumpPending)?> GetPhonicsLocAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Null when the student has no position row yet; UpdatePhonicsLocAsync creates one.
        return await conn.QueryFirstOrDefaultAsync<(int, int, string?, int, int, int)?>(
            "SELECT level, unit_id, last_studied, pace, last_advance, jump_pending FROM DATA_PHONICS_LOC WHERE student_id = @studentId",
            new { studentId });
    }

    /// <summary>위치를 적는다. studied면 오늘 공부한 것으로 advance만큼 더한다.</summary>
    public async Task UpdatePhonicsLocAsync(int studentId, int level, int unitId, bool studied, int advance)
    {
        await using var conn = await OpenAsync();
        var today = AppClock.Today;
        // Upsert on student_id. On insert, last_studied is today and last_advance is advance only
        // when studied is true; otherwise they are NULL and 0. On update, level and unit always
        // take the new values. When studied is true, advance is added to today's count if
        // last_studied is already today, and otherwise replaces it: last_advance 1 from today plus
        // advance 2 gives 3, while a count from yesterday gives 2. The last_advance CASE sees
        // last_studied before it changes in the same SET.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_PHONICS_LOC (student_id, level, unit_id, last_studied, last_advance)
              VALUES (@studentId, @level, @unitId, CASE WHEN @studied THEN @today END, CASE WHEN @studied THEN @advance ELSE 0 END)
              ON CONFLICT(student_id) DO UPDATE SET
                  level = excluded.level,
                  unit_id = excluded.unit_id,
                  last_advance = CASE WHEN NOT @studied THEN last_advance
                                      WHEN last_studied = @today THEN last_advance + @advance ELSE @advance END,
                  last_studied = CASE WHEN @studied THEN @today ELSE last_studied END",
            new { studentId, level, unitId, studied, advance, today });
    }

    public async Task ClearPhonicsLevelResetPendingAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Clears only the flag and leaves level and unit as they are, unlike
        // ApplyPhonicsLevelJumpAsync.
        await conn.ExecuteAsync("UPDATE DATA_PHONICS_LOC SET jump_pending = 0 WHERE student_id = @studentId", new { studentId });
    }

    /// <summary>레벨 이동 — 위치를 그 레벨 첫 유닛으로 옮기고 오늘 진행은 비운다.</summary>
    public async Task ApplyPhonicsLevelJumpAsync(int studentId, int level, int unitId)
    {
        await using var conn = await OpenAsync();
        // Setting last_studied to NULL and last_advance to 0 makes the next advance start a fresh
        // daily count. Nothing changes when the student has no position row.
        await conn.ExecuteAsync(
            @"UPDATE DATA_PHONICS_LOC
                 SET level = @level, unit_id = @unitId, last_studied = NULL, last_advance = 0, jump_pending = 0
               WHERE student_id = @studentId",
            new { studentId, level, unitId });
    }

    /// <summary>그 유닛을 처음 시작한 때 — 오늘 이전이면 이월로 본다. level 0은 레벨을 가리지 않는다.</summary>
    public async Task<string?> GetCarryStartedAtAsync(int studentId, string moduleName, int level, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Takes the earliest non-empty started_at of that unit in DATA_LEARNING_STEP. Level 0
        // matches every level. MIN over no rows is NULL, so null means the unit was never started.
        return await conn.ExecuteScalarAsync<string?>(
            @"SELECT MIN(started_at) FROM DATA_LEARNING_STEP
               WHERE student_id = @studentId AND module_name = @moduleName AND unit_no = @unitNo
                 AND (@level = 0 OR level = @level) AND started_at <> ''",
            new { studentId, moduleName, level, unitNo });
    }

    #endregion

    #region 파닉스 파이널 테스트

    public async Task<long> StartPhonicsFinalTestAsync(int studentId, long courseId)
    {
        await using var conn = await OpenAsync();
        // Same insert-then-last_insert_rowid pattern as StartPhonicsResultAsync. The returned id
        // keys the test's logs and CompletePhonicsFinalTestAsync.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_PHONICS_FINALTEST_RESULT (student_id, course_id, started_at)
              VALUES (@studentId, @courseId, @now);
              SELECT last_insert_rowid();",
            new { studentId, courseId, now = Stamp() });
    }

    /// <summary>문항 하나의 답. result는 녹음 파일 이름(말하기), 채점 전이면 isCorrect가 null.</summary>
    public async Task InsertPhonicsFinalTestLogAsync(long resultId, int studentId, long finalTestId, int questionNo,
        string category, string word, string answer, string? result, bool? isCorrect)
    {
        await using var conn = await OpenAsync();
        // finalTestId is stored in question_id, category in question_type, word in question and
        // result in record_file. isCorrect maps to 1, 0 or NULL. SUM skips a NULL, but COUNT still
        // counts that row when scoring if it is not a speak question.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_PHONICS_FINALTEST_LOG
                  (result_id, student_id, question_id, question_no, question_type, question, student_answer, record_file, is_correct, answered_at)
              VALUES (@resultId, @studentId, @finalTestId, @questionNo, @category, @word, @answer, @result, @isCorrect, @now)",
            new { resultId, studentId, finalTestId, questionNo, category, word, answer, result,
                  isCorrect = isCorrect is null ? (int?)null : isCorrect.Value ? 1 : 0, now = Stamp() });
    }

    /// <summary>시험을 마친다 — 쓰기 문항(말하기 외)의 맞힌 수로 점수를 매긴다.</summary>
    public async Task CompletePhonicsFinalTestAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Only non-speak questions are counted; speak rows are left out whatever their is_correct.
        var (total, correct) = await conn.QueryFirstAsync<(int, int)>(
            @"SELECT COUNT(*), COALESCE(SUM(is_correct), 0) FROM DATA_PHONICS_FINALTEST_LOG
               WHERE result_id = @resultId AND question_type <> 'speak'",
            new { resultId });
        // Unlike a study session, no counted questions gives a NULL score rather than 100.
        // Otherwise the score is a rounded-down percent: 8 of 10 gives 80.
        int? score = total > 0 ? correct * 100 / total : null;
        await conn.ExecuteAsync(
            @"UPDATE DATA_PHONICS_FINALTEST_RESULT
                 SET is_completed = 1, completed_at = @now, write_total = @total, write_correct = @correct, write_score = @score
               WHERE result_id = @resultId",
            new { resultId, total, correct, score, now = Stamp() });
    }

    /// <summary>그 과정의 가장 최근 시험 — (행, 마쳤는지, 점수). 없으면 (0, false, null).</summary>
    public async Task<(long resultId, bool completed, int? score)> GetPhonicsFinalTestStateAsync(int studentId, long courseId)
    {
        await using var conn = await OpenAsync();
        // Completed tests sort first, so a finished test wins over a newer unfinished one; among
        // equals, the newest row wins.
        var row = await conn.QueryFirstOrDefaultAsync<(long, int, int?)?>(
            @"SELECT result_id, is_completed, write_score FROM DATA_PHONICS_FINALTEST_RESULT
               WHERE student_id = @studentId AND course_id = @courseId
               ORDER BY is_completed DESC, result_id DESC LIMIT 1",
            new { studentId, courseId });
        // Item2 is is_completed stored as 0 or 1. When no row exists, resultId 0 stands for no
        // test.
        return row is { } r ? (r.Item1, r.Item2 == 1, r.Item3) : (0, false, null);
    }

    public async Task<PhonicsFinalTestKey?> GetPhonicsFinalTestKeyAsync(long studentId, long courseId)
    {
        await using var conn = await OpenAsync();
        var row = await conn.QueryFirstOrDefaultAsync<(long, int)?>(
            @"SELECT result_id, is_sent FROM DATA_PHONICS_FINALTEST_RESULT
               WHERE student_id = @studentId AND course_id = @courseId ORDER BY result_id DESC LIMIT 1",
            new { studentId, courseId });
        // Unlike GetPhonicsFinalTestStateAsync, this takes the newest row whether it is finished
        // or not, and returns null when the student has no test for the course.
        return row is { } r ? new PhonicsFinalTestKey(r.Item1, r.Item2) : null;
    }

    public async Task<List<PhonicsFinalTestResultPending>> GetPendingPhonicsFinalTestResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Only finished, unsent tests with sync_state 0, oldest first. A NULL write_score is
        // reported as 0.
        var rows = await conn.QueryAsync<PhonicsFinalTestResultPending>(
            @"SELECT result_id AS ResultId, student_id AS StudentId, course_id AS CourseId, write_total AS WriteTotal,
                     write_correct AS WriteCorrect, COALESCE(write_score, 0) AS WriteScore,
                     started_at AS StartedAt, completed_at AS CompletedAt
                FROM DATA_PHONICS_FINALTEST_RESULT
               WHERE is_completed = 1 AND is_sent = 0 AND sync_state = 0
               ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task<List<PhonicsFinalTestLogPending>> GetPhonicsFinalTestLogsForSyncAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // result_id is aliased to FinalTestId. Logs are ordered by question number, then by insert
        // order when a number repeats. recognized_text and the machine_* columns are read here but
        // are not set by InsertPhonicsFinalTestLogAsync.
        var rows = await conn.QueryAsync<PhonicsFinalTestLogPending>(
            @"SELECT log_id AS LogId, result_id AS FinalTestId, question_no AS QuestionNo, question_type AS QuestionType,
                     question AS Question, student_answer AS StudentAnswer, answered_at AS AnsweredAt,
                     record_file AS RecordFile, is_correct AS IsCorrect, recognized_text AS RecognizedText,
                     grading_source AS GradingSource, machine_score AS MachineScore, machine_verdict AS MachineVerdict,
                     recognizer_version AS RecognizerVersion, machine_phoneme AS MachinePhoneme
                FROM DATA_PHONICS_FINALTEST_LOG WHERE result_id = @resultId ORDER BY question_no, log_id",
            new { resultId });
        return rows.ToList();
    }

    public async Task MarkPhonicsFinalTestResultSentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Sets both is_sent and sync_state, so the row leaves the pending query for good.
        await conn.ExecuteAsync(
            "UPDATE DATA_PHONICS_FINALTEST_RESULT SET is_sent = 1, sync_state = 1 WHERE result_id = @resultId",
            new { resultId });
    }

    #endregion
}

/*
 * Reads and writes the speaking module's SQLite tables through Dapper: student location and
 * current step, one result row per attempt, per-sentence answer logs, spaced-review sentence
 * status, and the classroom-English sessions, status and logs. Each method opens its own
 * connection through OpenAsync and disposes it at the end. InsertSpeakingLogsAsync is the one
 * method that uses a transaction. A result row moves through start, step marks, totals, completion
 * and duration. Each of these writes sets sync_state back to 0, so GetPendingSpeakingResultsAsync
 * picks the row up again until MarkSpeakingResultSentAsync sets it to 1. Text timestamps come from
 * SpeakingNow unless a log entry brings its own.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>말하기 결과·문장 기록·문장 진행(DATA_SPEAKING_*)과 교실영어 상태·기록·회차(DATA_SPEAKING_CLASSROOM_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Aliases map DATA_SPEAKING_LOG columns onto SpeakingLogEntry properties by name, because
    /// Dapper matches on property names. GetSpeakingLogsByResultIdAsync uses this list.
    /// </summary>
    const string SpeakingLogColumns =
        @"sentence_id AS SentenceId, step AS Step, recognized_text AS RecognizedText, match_rate AS MatchRate,
          is_correct AS IsCorrect, self_grade AS SelfGrade, mastery_before AS MasteryBefore, mastery_after AS MasteryAfter,
          grading_source AS GradingSource, machine_score AS MachineScore, machine_verdict AS MachineVerdict,
          recognizer_version AS RecognizerVersion, machine_phoneme AS MachinePhoneme, answered_at AS AnsweredAt";

    /// <summary>
    /// The due-list query and the batch query share these aliases, so both build SpeakingStatus
    /// objects from the same column-to-property mapping.
    /// </summary>
    const string SpeakingStatusColumns =
        @"student_id AS StudentId, sentence_id AS SentenceId, count AS Count, mastery_percent AS MasteryPercent,
          last_unit_no AS LastUnitNo, next_review_unit_no AS NextReviewUnitNo, is_graduated AS IsGraduated";

    /// <summary>
    /// GetClassroomStatusMapAsync selects with these aliases. The insert and update bind parameters
    /// by the same property names from a ClassroomStatus object.
    /// </summary>
    const string ClassroomStatusColumns =
        @"status_id AS StatusId, student_id AS StudentId, expression_id AS ExpressionId, count AS Count,
          spotcheck_success AS SpotcheckSuccess, graduated AS Graduated, next_due_session AS NextDueSession,
          cycle_no AS CycleNo, queue_pos AS QueuePos, cycle_failed AS CycleFailed, acquired_date AS AcquiredDate,
          mode AS Mode, created_at AS CreatedAt, last_updated_at AS LastUpdatedAt";

    /// <summary>
    /// AppClock time as yyyy-MM-dd HH:mm:ss text. Its first ten characters are the date part that
    /// IsSpeakingUnitCompletedTodayAsync compares against AppClock.Today.
    /// </summary>
    static string SpeakingNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    // ── 위치 ──

    public async Task<SpeakingUserLoc?> GetSpeakingUserLocAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Reads only the generic location row whose module_name is SPEAKING. The result is null
        // when the student has no such row.
        return await conn.QueryFirstOrDefaultAsync<SpeakingUserLoc>(
            @"SELECT student_id AS StudentId, current_level AS CurrentLevel, current_unit AS CurrentUnit
                FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = 'SPEAKING'",
            new { studentId });
    }

    /// <summary>지금 유닛·멈춘 단계·레벨. 위치가 없으면 (1, 0, 1).</summary>
    public async Task<(int unit, int step, int level)> GetSpeakingProgressAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // The LEFT JOIN keeps the location row even when DATA_SPEAKING_USER_LOC has no row for the
        // student. COALESCE then reports the missing step as 0.
        var rows = await conn.QueryAsync<(int, int, int)>(
            @"SELECT l.current_unit, COALESCE(s.current_step, 0), l.current_level
                FROM DATA_USER_LOC l LEFT JOIN DATA_SPEAKING_USER_LOC s ON s.student_id = l.student_id
               WHERE l.student_id = @studentId AND l.module_name = 'SPEAKING'",
            new { studentId });
        // The cast to a nullable tuple lets FirstOrDefault return null instead of (0, 0, 0) when
        // there is no row. The (1, 0, 1) default therefore applies only when the student has no
        // SPEAKING location.
        return rows.Select(r => ((int, int, int)?)r).FirstOrDefault() ?? (1, 0, 1);
    }

    public async Task UpdateSpeakingCurrentStepAsync(int studentId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // Upsert keyed on student_id. The first call inserts a row. Later calls overwrite
        // current_step and updated_at from the excluded values, so each student keeps a single
        // step row.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_SPEAKING_USER_LOC (student_id, current_step, updated_at) VALUES (@studentId, @stepNo, @now)
              ON CONFLICT (student_id) DO UPDATE SET current_step = excluded.current_step, updated_at = excluded.updated_at",
            new { studentId, stepNo, now = SpeakingNow() });
    }

    // ── 결과 ──

    public async Task<(long resultId, int journeyNo)> StartSpeakingResultAsync(int studentId, int unitNo, int level, bool isReviewOnlyDay, int inning)
    {
        // The journey number is read through its own connection before this method opens one. With
        // no location row it falls back to 1.
        var journeyNo = await GetJourneyNoAsync(studentId, "SPEAKING");
        await using var conn = await OpenAsync();
        // The INSERT and last_insert_rowid run as one command on the same connection, so the
        // scalar returned is the new row's result_id.
        var resultId = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_SPEAKING_RESULT (student_id, unit_no, level, inning, journey_no, is_review_only_day, started_at)
              VALUES (@studentId, @unitNo, @level, @inning, @journeyNo, @isReviewOnlyDay, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitNo, level, inning, journeyNo, isReviewOnlyDay, now = SpeakingNow() });
        return (resultId, journeyNo);
    }

    public async Task<(long ResultId, int Inning, int LastStepNo)?> GetIncompleteSpeakingResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Takes only the newest unfinished attempt for the unit, the one with the highest
        // result_id; older unfinished rows are ignored.
        var rows = await conn.QueryAsync<(long, int, int)>(
            @"SELECT result_id, inning, last_step_no FROM DATA_SPEAKING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo });
        // The nullable cast makes the method return null, not a zero tuple, when the unit has no
        // unfinished result.
        return rows.Select(r => ((long, int, int)?)r).FirstOrDefault();
    }

    /// <summary>그 유닛에서 마친 가장 큰 회차. 없으면 0.</summary>
    public async Task<int> GetSpeakingUnitInningAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // COALESCE turns MAX over zero completed rows into 0, so a unit the student never finished
        // reports inning 0.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_SPEAKING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, unitNo });
    }

    public async Task<bool> IsSpeakingUnitCompletedTodayAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Compares the date prefix of completed_at, written by SpeakingNow, with AppClock.Today. A
        // unit finished several times today still counts once, because of the > 0 test.
        return await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM DATA_SPEAKING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1 AND substr(completed_at, 1, 10) = @today",
            new { studentId, unitNo, today = AppClock.Today }) > 0;
    }

    /// <summary>그 유닛의 가장 최근 결과(마친 것 먼저).</summary>
    public async Task<long?> GetSpeakingResultIdAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Sorting by is_completed DESC puts any finished result ahead of a newer unfinished one.
        // Example: finished id 10 and unfinished id 12 returns 10. With no rows for the unit the
        // result is null.
        return await conn.ExecuteScalarAsync<long?>(
            @"SELECT result_id FROM DATA_SPEAKING_RESULT WHERE student_id = @studentId AND unit_no = @unitNo
               ORDER BY is_completed DESC, result_id DESC LIMIT 1",
            new { studentId, unitNo });
    }

    public async Task<(int inning, int score)> GetSpeakingResultHeadAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(int, int)>(
            "SELECT inning, score FROM DATA_SPEAKING_RESULT WHERE result_id = @resultId", new { resultId });
        // A missing result gives (1, 0), not the zero tuple Dapper would otherwise supply.
        return rows.Select(r => ((int, int)?)r).FirstOrDefault() ?? (1, 0);
    }

    /// <summary>이어 하기 — 다시 할 단계 앞까지 마친 것으로 돌린다.</summary>
    public async Task PrepareSpeakingResumeAsync(long resultId, int resumeStep)
    {
        await using var conn = await OpenAsync();
        // Example: resumeStep 3 stores last_step_no 2, and resumeStep 0 or 1 stores 0. Unlike
        // MarkSpeakingStepPassedAsync, this can lower last_step_no. It also resets sync_state.
        await conn.ExecuteAsync(
            "UPDATE DATA_SPEAKING_RESULT SET last_step_no = @lastStep, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, lastStep = Math.Max(0, resumeStep - 1) });
    }

    public async Task MarkSpeakingStepPassedAsync(long resultId, int stepPassed)
    {
        await using var conn = await OpenAsync();
        // MAX stops last_step_no from moving backward. Passing step 2 after step 4 leaves 4 in
        // place.
        await conn.ExecuteAsync(
            "UPDATE DATA_SPEAKING_RESULT SET last_step_no = MAX(last_step_no, @stepPassed), sync_state = 0 WHERE result_id = @resultId",
            new { resultId, stepPassed });
    }

    public async Task UpdateSpeakingResultTotalsAsync(long resultId, int totalNewSentences, int totalReviewSentences,
        int totalCount, int correctCount, int score, int masteryChangedCount)
    {
        await using var conn = await OpenAsync();
        // Overwrites all totals in one statement and re-queues the row for sending. score is
        // whatever the caller computed; nothing here derives it.
        await conn.ExecuteAsync(
            @"UPDATE DATA_SPEAKING_RESULT
                 SET total_new_sentences = @totalNewSentences, total_review_sentences = @totalReviewSentences,
                     total_count = @totalCount, correct_count = @correctCount, score = @score,
                     mastery_changed_count = @masteryChangedCount, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, totalNewSentences, totalReviewSentences, totalCount, correctCount, score, masteryChangedCount });
    }

    public async Task CompleteSpeakingResultAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Only marks completion; totals and duration are written by their own methods. Because
        // completed_at comes from SpeakingNow, the today check can match it.
        await conn.ExecuteAsync(
            "UPDATE DATA_SPEAKING_RESULT SET is_completed = 1, completed_at = @now, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, now = SpeakingNow() });
    }

    public async Task UpdateSpeakingResultDurationAsync(long resultId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // A later duration write also resets sync_state, so an already sent result is sent again
        // with the new value.
        await conn.ExecuteAsync(
            "UPDATE DATA_SPEAKING_RESULT SET duration_sec = @durationSec, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, durationSec });
    }

    public async Task<List<SpeakingResultPending>> GetPendingSpeakingResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // The aliases rename the totals to the step names SpeakingResultPending expects: new
        // sentences become Step1Count, review sentences Step2Count, and total and correct become
        // the Step3 pair. Only sync_state is filtered, so unfinished attempts come back too. Rows
        // are returned oldest first, at most limit of them.
        var rows = await conn.QueryAsync<SpeakingResultPending>(
            @"SELECT result_id AS ResultId, student_id AS StudentId, unit_no AS UnitNo, level AS Level, inning AS Inning,
                     journey_no AS JourneyNo, is_test_mode AS IsTestMode, total_new_sentences AS Step1Count,
                     total_review_sentences AS Step2Count, total_count AS Step3Total, correct_count AS Step3Correct,
                     score AS ScoreFinal, mastery_changed_count AS MasteryUpCount, duration_sec AS DurationSec,
                     last_step_no AS LastStepNo, is_completed AS IsCompleted, started_at AS StartedAt, completed_at AS CompletedAt
                FROM DATA_SPEAKING_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task MarkSpeakingResultSentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Sets 1 unconditionally. Any later write through the methods above puts the row back to
        // 0.
        await conn.ExecuteAsync("UPDATE DATA_SPEAKING_RESULT SET sync_state = 1 WHERE result_id = @resultId", new { resultId });
    }

    public async Task InsertSpeakingLogsAsync(long resultId, int studentId, IReadOnlyList<SpeakingLogEntry> logs)
    {
        await using var conn = await OpenAsync();
        // The log inserts and the result's sync_state reset commit together. If a statement
        // throws, the transaction is disposed without commit.
        await using var tx = await conn.BeginTransactionAsync();
        var now = SpeakingNow();
        // Dapper runs the INSERT once for each element of the sequence. Entries without AnsweredAt
        // all get the single now taken above, so one batch shares one stamp.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_SPEAKING_LOG (result_id, student_id, sentence_id, step, recognized_text, match_rate, is_correct,
                     self_grade, mastery_before, mastery_after, grading_source, machine_score, machine_verdict,
                     recognizer_version, machine_phoneme, answered_at)
              VALUES (@resultId, @studentId, @SentenceId, @Step, @RecognizedText, @MatchRate, @IsCorrect,
                     @SelfGrade, @MasteryBefore, @MasteryAfter, @GradingSource, @MachineScore, @MachineVerdict,
                     @RecognizerVersion, @MachinePhoneme, @AnsweredAt)",
            logs.Select(l => new
            {
                resultId, studentId, l.SentenceId, l.Step, l.RecognizedText, l.MatchRate, l.IsCorrect, l.SelfGrade,
                l.MasteryBefore, l.MasteryAfter, l.GradingSource, l.MachineScore, l.MachineVerdict, l.RecognizerVersion,
                l.MachinePhoneme, AnsweredAt = string.IsNullOrEmpty(l.AnsweredAt) ? now : l.AnsweredAt,
            }), tx);
        // Runs even when logs is empty, so the parent result is still re-queued for sending.
        await conn.ExecuteAsync("UPDATE DATA_SPEAKING_RESULT SET sync_state = 0 WHERE result_id = @resultId", new { resultId }, tx);
        await tx.CommitAsync();
    }

    public async Task<List<SpeakingLogEntry>> GetSpeakingLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Ordering by log_id returns entries in the order they were inserted.
        var rows = await conn.QueryAsync<SpeakingLogEntry>(
            $"SELECT {SpeakingLogColumns} FROM DATA_SPEAKING_LOG WHERE result_id = @resultId ORDER BY log_id", new { resultId });
        return rows.ToList();
    }

    // ── 문장 진행 ──

    /// <summary>
    /// 오늘 복습할 문장 — 졸업하지 않았고 다음 복습 유닛이 왔으면, 가까운 것부터 capacity개.
    /// 복습만 하는 날은 기한과 상관없이 졸업하지 않은 문장을 가까운 것부터 채운다.
    /// </summary>
    public async Task<List<SpeakingStatus>> GetSpeakingDueStatusesAsync(int studentId, int unitNo, int capacity, bool isReviewOnlyDay)
    {
        await using var conn = await OpenAsync();
        // When isReviewOnlyDay is set, the due test is skipped. Example: unitNo 5, capacity 3, and
        // ungraduated next units 2, 5 and 7. A normal day returns the sentences due at 2 and 5. A
        // review-only day returns 2, 5 and 7. Ties on the unit are broken by sentence_id.
        var rows = await conn.QueryAsync<SpeakingStatus>(
            $@"SELECT {SpeakingStatusColumns} FROM DATA_SPEAKING_STATUS
                WHERE student_id = @studentId AND is_graduated = 0 AND (@isReviewOnlyDay = 1 OR next_review_unit_no <= @unitNo)
                ORDER BY next_review_unit_no, sentence_id LIMIT @capacity",
            new { studentId, unitNo, capacity, isReviewOnlyDay });
        return rows.ToList();
    }

    public async Task<Dictionary<int, SpeakingStatus>> GetSpeakingStatusBatchAsync(int studentId, IReadOnlyList<int> sentenceIds)
    {
        await using var conn = await OpenAsync();
        // Dapper expands IN @sentenceIds into one parameter per id. Ids without a status row are
        // simply missing from the dictionary.
        var rows = await conn.QueryAsync<SpeakingStatus>(
            $"SELECT {SpeakingStatusColumns} FROM DATA_SPEAKING_STATUS WHERE student_id = @studentId AND sentence_id IN @sentenceIds",
            new { studentId, sentenceIds });
        return rows.ToDictionary(r => r.SentenceId);
    }

    public async Task InsertSpeakingStatusAsync(int studentId, int sentenceId, int unitNo, int nextReviewUnitNo)
    {
        await using var conn = await OpenAsync();
        // OR IGNORE skips the insert on a constraint conflict, leaving an existing row's count and
        // mastery untouched. New rows get only the last unit, the next review unit and updated_at
        // from this call.
        await conn.ExecuteAsync(
            @"INSERT OR IGNORE INTO DATA_SPEAKING_STATUS (student_id, sentence_id, last_unit_no, next_review_unit_no, updated_at)
              VALUES (@studentId, @sentenceId, @unitNo, @nextReviewUnitNo, @now)",
            new { studentId, sentenceId, unitNo, nextReviewUnitNo, now = SpeakingNow() });
    }

    public async Task UpdateSpeakingStatusAsync(int studentId, int sentenceId, int count, int masteryPercent,
        int unitNo, int nextReviewUnitNo, bool graduated)
    {
        await using var conn = await OpenAsync();
        // Overwrites every progress field of an existing row. When no row exists, nothing changes,
        // because an UPDATE creates no rows.
        await conn.ExecuteAsync(
            @"UPDATE DATA_SPEAKING_STATUS
                 SET count = @count, mastery_percent = @masteryPercent, last_unit_no = @unitNo,
                     next_review_unit_no = @nextReviewUnitNo, is_graduated = @graduated, updated_at = @now
               WHERE student_id = @studentId AND sentence_id = @sentenceId",
            new { studentId, sentenceId, count, masteryPercent, unitNo, nextReviewUnitNo, graduated, now = SpeakingNow() });
    }

    /// <summary>성취도 80% 이상(에메랄드)과 60~79%(초록) 문장 수.</summary>
    public async Task<(int emerald, int green)> GetSpeakingMasteryStatsAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // In SQLite a comparison yields 0 or 1, so SUM counts the matching rows. COALESCE covers a
        // student with no rows, where SUM gives NULL. Example: mastery 85, 70, 60 and 59 gives (1,
        // 2).
        var row = await conn.QuerySingleAsync<(long, long)>(
            @"SELECT COALESCE(SUM(mastery_percent >= 80), 0), COALESCE(SUM(mastery_percent >= 60 AND mastery_percent < 80), 0)
                FROM DATA_SPEAKING_STATUS WHERE student_id = @studentId",
            new { studentId });
        // SQLite returns the sums as 64-bit integers, so they are read as long and then narrowed
        // to int.
        return ((int)row.Item1, (int)row.Item2);
    }

    // ── 교실영어 ──

    /// <summary>교실영어 회차 — 학생마다 1부터 쌓이는 번호와 그 회차를 연 날.</summary>
    public async Task<ClassroomSessionRow?> GetLatestClassroomSessionAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(int, string)>(
            @"SELECT session_no, assign_date FROM DATA_SPEAKING_CLASSROOM_SESSION
               WHERE student_id = @studentId ORDER BY session_no DESC LIMIT 1",
            new { studentId });
        // No session for the student yields null, not a ClassroomSessionRow of zeros.
        return rows.Select(r => (ClassroomSessionRow?)new ClassroomSessionRow(r.Item1, r.Item2)).FirstOrDefault();
    }

    /// <summary>오늘 회차 — 오늘 연 것이 있으면 그것, 없으면 다음 번호로 연다.</summary>
    public async Task<int> StartClassroomSessionAsync(int studentId)
    {
        var latest = await GetLatestClassroomSessionAsync(studentId);
        var today = AppClock.Today;
        // A second start on the same day returns the existing number, so repeated starts don't
        // open new sessions.
        if (latest is { } s && s.AssignDate == today) return s.SessionNo;
        // Example: the latest session is 4 from an earlier day, so session 5 is inserted. A
        // student with no session gets 1.
        var sessionNo = (latest?.SessionNo ?? 0) + 1;
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            "INSERT INTO DATA_SPEAKING_CLASSROOM_SESSION (student_id, session_no, assign_date) VALUES (@studentId, @sessionNo, @today)",
            new { studentId, sessionNo, today });
        return sessionNo;
    }

    public async Task<Dictionary<int, ClassroomStatus>> GetClassroomStatusMapAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ClassroomStatus>(
            $"SELECT {ClassroomStatusColumns} FROM DATA_SPEAKING_CLASSROOM_STATUS WHERE student_id = @studentId",
            new { studentId });
        // Keyed by ExpressionId, so each expression maps to its one status row for this student.
        return rows.ToDictionary(r => r.ExpressionId);
    }

    public async Task InsertClassroomStatusAsync(ClassroomStatus st)
    {
        await using var conn = await OpenAsync();
        // Binds the ClassroomStatus properties by name. StatusId is not inserted. A conflicting
        // row is left unchanged because of OR IGNORE.
        await conn.ExecuteAsync(
            @"INSERT OR IGNORE INTO DATA_SPEAKING_CLASSROOM_STATUS
                     (student_id, expression_id, count, spotcheck_success, graduated, next_due_session, cycle_no, queue_pos,
                      cycle_failed, acquired_date, mode, created_at, last_updated_at)
              VALUES (@StudentId, @ExpressionId, @Count, @SpotcheckSuccess, @Graduated, @NextDueSession, @CycleNo, @QueuePos,
                      @CycleFailed, @AcquiredDate, @Mode, @CreatedAt, @LastUpdatedAt)",
            st);
    }

    public async Task UpdateClassroomStatusAsync(ClassroomStatus st)
    {
        await using var conn = await OpenAsync();
        // Leaves acquired_date and created_at unchanged and matches the row by student and
        // expression, not by StatusId.
        await conn.ExecuteAsync(
            @"UPDATE DATA_SPEAKING_CLASSROOM_STATUS
                 SET count = @Count, spotcheck_success = @SpotcheckSuccess, graduated = @Graduated,
                     next_due_session = @NextDueSession, cycle_no = @CycleNo, queue_pos = @QueuePos,
                     cycle_failed = @CycleFailed, mode = @Mode, last_updated_at = @LastUpdatedAt
               WHERE student_id = @StudentId AND expression_id = @ExpressionId",
            st);
    }

    public async Task<long> InsertClassroomLogAsync(ClassroomLogEntry e)
    {
        await using var conn = await OpenAsync();
        // A null LogUid gets a new GUID in N format, which is 32 hex digits with no dashes. An
        // empty AnsweredAt gets the current stamp. The INSERT and last_insert_rowid run as one
        // command, so the new log_id is returned.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_SPEAKING_CLASSROOM_LOG
                     (log_uid, student_id, expression_id, session_no, kind, source, is_correct, inning, audio_path,
                      grading_source, machine_score, machine_verdict, machine_phoneme, recognizer_version, answered_at)
              VALUES (@LogUid, @StudentId, @ExpressionId, @SessionNo, @Kind, @Source, @IsCorrect, @Inning, @AudioPath,
                      @GradingSource, @MachineScore, @MachineVerdict, @MachinePhoneme, @RecognizerVersion, @AnsweredAt);
              SELECT last_insert_rowid();",
            new
            {
                LogUid = e.LogUid ?? Guid.NewGuid().ToString("N"), e.StudentId, e.ExpressionId, e.SessionNo, e.Kind, e.Source,
                e.IsCorrect, e.Inning, e.AudioPath, e.GradingSource, e.MachineScore, e.MachineVerdict, e.MachinePhoneme,
                e.RecognizerVersion, AnsweredAt = string.IsNullOrEmpty(e.AnsweredAt) ? SpeakingNow() : e.AnsweredAt,
            });
    }

    public async Task<List<ClassroomLogEntry>> GetClassroomLogsAsync(int studentId, int sessionNo)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ClassroomLogEntry>(
            @"SELECT log_id AS LogId, log_uid AS LogUid, student_id AS StudentId, expression_id AS ExpressionId,
                     session_no AS SessionNo, kind AS Kind, source AS Source, is_correct AS IsCorrect, inning AS Inning,
                     audio_path AS AudioPath, grading_source AS GradingSource, machine_score AS MachineScore,
                     machine_verdict AS MachineVerdict, machine_phoneme AS MachinePhoneme,
                     recognizer_version AS RecognizerVersion, answered_at AS AnsweredAt
                FROM DATA_SPEAKING_CLASSROOM_LOG WHERE student_id = @studentId AND session_no = @sessionNo ORDER BY log_id",
            new { studentId, sessionNo });
        return rows.ToList();
    }

    public async Task<bool> HasTeacherClassroomLogAsync(int studentId, int expressionId, string answeredAt)
    {
        await using var conn = await OpenAsync();
        // answered_at is matched as exact text, so the method finds a teacher log only when its
        // stamp string is identical.
        return await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM DATA_SPEAKING_CLASSROOM_LOG
               WHERE student_id = @studentId AND expression_id = @expressionId AND source = 'TEACHER' AND answered_at = @answeredAt",
            new { studentId, expressionId, answeredAt }) > 0;
    }

    /// <summary>이 PC에서 틀린 복습 중 아직 안 보낸 것, 넣은 순서대로.</summary>
    public async Task<List<ClassroomReviewFailure>> GetUnsyncedClassroomReviewFailuresAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // COALESCE replaces a null phoneme, score or version with '' or 0, while audio_path and
        // answered_at may still be null. Only wrong REVIEW answers from source PC that are still
        // unsent are listed, lowest log_id first.
        var rows = await conn.QueryAsync<ClassroomReviewFailure>(
            @"SELECT log_id AS LogId, student_id AS StudentId, expression_id AS ExpressionId,
                     COALESCE(machine_phoneme, '') AS MachinePhoneme, COALESCE(machine_score, 0) AS MachineScore,
                     COALESCE(recognizer_version, '') AS RecognizerVersion, audio_path AS AudioPath, answered_at AS AnsweredAt
                FROM DATA_SPEAKING_CLASSROOM_LOG
               WHERE kind = 'REVIEW' AND source = 'PC' AND is_correct = 0 AND sync_state = 0
               ORDER BY log_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task MarkClassroomReviewSyncedAsync(long logId)
    {
        await using var conn = await OpenAsync();
        // Sets sync_state on that one log row, so it drops out of the unsynced review-failure
        // query.
        await conn.ExecuteAsync("UPDATE DATA_SPEAKING_CLASSROOM_LOG SET sync_state = 1 WHERE log_id = @logId", new { logId });
    }
}

/// <summary>교실영어 회차 한 줄 — 번호와 연 날(yyyy-MM-dd).</summary>
public readonly record struct ClassroomSessionRow(int SessionNo, string AssignDate);

/*
 * Reads and writes grammar data in the local database through Dapper. A session row is started,
 * its step is marked as the student advances, and it is completed with scores; per-item logs are
 * written in one transaction; tag mastery rows are inserted once and then updated. Rows with
 * sync_state 0 are read for upload and are set to 1 only if they did not change in the meantime.
 * Every method opens its own connection through OpenAsync and disposes it when done, and
 * timestamps come from the app clock as yyyy-MM-dd HH:mm:ss text.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>문법 결과·문항 로그·태그 숙련도(DATA_GRAMMAR_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// A shared SELECT list that maps snake_case columns to GrammarResultPending property names so
    /// Dapper can fill that type. Renaming a property means changing its alias here too.
    /// </summary>
    const string GrammarResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, unit_no AS UnitNo, inning AS Inning, journey_no AS JourneyNo,
          score_first AS ScoreFirst, score_final AS ScoreFinal, total_count AS TotalCount, correct_count AS CorrectCount,
          duration_sec AS DurationSec, last_step_no AS LastStepNo, is_completed AS IsCompleted,
          started_at AS StartedAt, completed_at AS CompletedAt";

    /// <summary>
    /// Columns carry the alias m, so any query that splices this in must name DATA_GRAMMAR_MASTERY
    /// as m.
    /// </summary>
    const string GrammarMasteryColumns =
        @"m.student_id AS StudentId, m.tag_code AS TagCode, m.mastery AS Mastery,
          m.next_review_unit AS NextReviewUnit, m.last_reviewed_unit AS LastReviewedUnit";

    /// <summary>
    /// The first ten characters of this text are the date, which GetTodayGrammarResultAsync
    /// compares against.
    /// </summary>
    static string GrammarNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// The journey number is looked up first and stored in the new row. The INSERT and
    /// last_insert_rowid() run as one batch on the same connection, so the returned id belongs to
    /// this row. Scores, counts and flags are not set here; later updates fill them.
    /// </summary>
    public async Task<(long resultId, int journeyNo)> StartGrammarResultAsync(int studentId, int unitNo, int inning)
    {
        var journeyNo = await GetJourneyNoAsync(studentId, "GRAMMAR");
        await using var conn = await OpenAsync();
        var resultId = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_GRAMMAR_RESULT (student_id, unit_no, inning, journey_no, started_at)
              VALUES (@studentId, @unitNo, @inning, @journeyNo, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitNo, inning, journeyNo, now = GrammarNow() });
        return (resultId, journeyNo);
    }

    /// <summary>
    /// Returns the newest unfinished session for the unit, or null when there is none.
    /// </summary>
    public async Task<(long resultId, int inning, int lastStepNo)?> GetIncompleteGrammarResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long, int, int)>(
            @"SELECT result_id, inning, last_step_no FROM DATA_GRAMMAR_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo });
        // Casting to a nullable tuple makes FirstOrDefault return null when there are no rows;
        // without the cast the result would be (0, 0, 0).
        return rows.Select(r => ((long, int, int)?)r).FirstOrDefault();
    }

    /// <summary>
    /// Counts only completed sessions, and COALESCE turns "none" into 0. For example, completed
    /// innings 1 and 2 give 2, and a unit never finished gives 0.
    /// </summary>
    public async Task<int> GetGrammarUnitMaxInningAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_GRAMMAR_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, unitNo });
    }

    /// <summary>
    /// Resets sync_state to 0 on every step, so the changed row is picked up again by
    /// GetPendingGrammarResultsAsync.
    /// </summary>
    public async Task MarkGrammarStepAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            "UPDATE DATA_GRAMMAR_RESULT SET last_step_no = @stepNo, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    /// <summary>
    /// Writes the final scores, sets is_completed to 1 with the current time and marks the row
    /// unsent. An unknown resultId matches no row, so nothing changes and no error is raised.
    /// </summary>
    public async Task CompleteGrammarResultAsync(long resultId, int scoreFirst, int scoreFinal, int totalCount, int correctCount, int durationSec)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_GRAMMAR_RESULT
                 SET score_first = @scoreFirst, score_final = @scoreFinal, total_count = @totalCount,
                     correct_count = @correctCount, duration_sec = @durationSec,
                     is_completed = 1, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, scoreFirst, scoreFinal, totalCount, correctCount, durationSec, now = GrammarNow() });
    }

    /// <summary>오늘 끝낸 그 단원의 결과. 없으면 null.</summary>
    public async Task<GrammarResultPending?> GetTodayGrammarResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Compares the first ten characters of completed_at with AppClock.Today, so both must be
        // date text in the same format. If the unit was finished several times that day, the
        // highest result_id wins.
        return await conn.QueryFirstOrDefaultAsync<GrammarResultPending>(
            $@"SELECT {GrammarResultColumns} FROM DATA_GRAMMAR_RESULT
                WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1
                  AND substr(completed_at, 1, 10) = @today
                ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo, today = AppClock.Today });
    }

    /// <summary>
    /// Returns the oldest unsent rows first, at most limit of them. Unfinished sessions are
    /// included too, because only sync_state is filtered.
    /// </summary>
    public async Task<List<GrammarResultPending>> GetPendingGrammarResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<GrammarResultPending>(
            $"SELECT {GrammarResultColumns} FROM DATA_GRAMMAR_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    /// <summary>보낸 뒤 행이 바뀌지 않았을 때만 전송 완료로 둔다. 그 사이 진행된 행은 다음 회차에 다시 간다.</summary>
    public async Task MarkGrammarResultSentAsync(long resultId, int lastStepNo, int isCompleted)
    {
        await using var conn = await OpenAsync();
        // The WHERE clause repeats the values the sender saw. For example, if the row was sent
        // with last_step_no 3 and the student reached step 4 meanwhile, the row no longer matches
        // and stays at sync_state 0.
        await conn.ExecuteAsync(
            @"UPDATE DATA_GRAMMAR_RESULT SET sync_state = 1
               WHERE result_id = @resultId AND last_step_no = @lastStepNo AND is_completed = @isCompleted AND sync_state = 0",
            new { resultId, lastStepNo, isCompleted });
    }

    /// <summary>
    /// Every log gets the caller's resultId and studentId. A null or empty AnsweredAt falls back to
    /// one timestamp taken before the loop, so all such rows share the same value. An empty list
    /// still opens and commits an empty transaction.
    /// </summary>
    public async Task InsertGrammarLogsAsync(long resultId, int studentId, List<GrammarLogEntry> logs)
    {
        await using var conn = await OpenAsync();
        // Every insert passes tx, so the whole batch commits together. If an insert throws, the
        // transaction is disposed without a commit and none of the rows remain.
        await using var tx = await conn.BeginTransactionAsync();
        var now = GrammarNow();
        foreach (var log in logs)
        {
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_GRAMMAR_LOG (result_id, student_id, grammar_id, exam_step, is_correct, student_answer, answered_at)
                  VALUES (@resultId, @studentId, @GrammarId, @ExamStep, @IsCorrect, @StudentAnswer, @answeredAt)",
                new
                {
                    resultId, studentId, log.GrammarId, log.ExamStep, log.IsCorrect, log.StudentAnswer,
                    answeredAt = string.IsNullOrEmpty(log.AnsweredAt) ? now : log.AnsweredAt
                },
                tx);
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns the logs in insertion order by log_id, with columns aliased to GrammarLogEntry
    /// properties.
    /// </summary>
    public async Task<List<GrammarLogEntry>> GetGrammarLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<GrammarLogEntry>(
            @"SELECT grammar_id AS GrammarId, exam_step AS ExamStep, is_correct AS IsCorrect,
                     student_answer AS StudentAnswer, answered_at AS AnsweredAt
                FROM DATA_GRAMMAR_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>단원을 처음 마친 태그를 숙련도 1로 만든다. 이미 있는 태그는 그대로 둔다.</summary>
    public async Task InsertGrammarMasteryAsync(int studentId, string tagCode, int unitNo, int nextReviewUnit)
    {
        await using var conn = await OpenAsync();
        // OR IGNORE skips the row only on a key or unique-constraint conflict; that conflict is
        // how an existing tag keeps its mastery and review units.
        await conn.ExecuteAsync(
            @"INSERT OR IGNORE INTO DATA_GRAMMAR_MASTERY (student_id, tag_code, mastery, next_review_unit, last_reviewed_unit)
              VALUES (@studentId, @tagCode, 1, @nextReviewUnit, @unitNo)",
            new { studentId, tagCode, unitNo, nextReviewUnit });
    }

    /// <summary>
    /// Overwrites all three values on an existing row only. If no row exists for that student and
    /// tag, nothing is written, so InsertGrammarMasteryAsync has to run first.
    /// </summary>
    public async Task UpdateGrammarMasteryAsync(int studentId, string tagCode, int mastery, int nextReviewUnit, int lastReviewedUnit)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_GRAMMAR_MASTERY
                 SET mastery = @mastery, next_review_unit = @nextReviewUnit, last_reviewed_unit = @lastReviewedUnit
               WHERE student_id = @studentId AND tag_code = @tagCode",
            new { studentId, tagCode, mastery, nextReviewUnit, lastReviewedUnit });
    }

    /// <summary>복습할 차례가 된 태그 — 오래 밀린 것부터.</summary>
    public async Task<List<GrammarMastery>> GetReviewDueTagsAsync(int studentId, int currentUnitNo)
    {
        await using var conn = await OpenAsync();
        // A tag is due when next_review_unit is at or below the current unit. For example, at unit
        // 12, tags scheduled for 10 and 12 are both returned with 10 first, and tag_code breaks
        // ties.
        var rows = await conn.QueryAsync<GrammarMastery>(
            $@"SELECT {GrammarMasteryColumns} FROM DATA_GRAMMAR_MASTERY m
                WHERE m.student_id = @studentId AND m.next_review_unit <= @currentUnitNo
                ORDER BY m.next_review_unit, m.tag_code",
            new { studentId, currentUnitNo });
        return rows.ToList();
    }

    /// <summary>그 결과의 단원에서 만들어지거나 복습된 태그 숙련도.</summary>
    public async Task<List<GrammarMastery>> GetGrammarMasteriesByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Mastery rows are linked to the result through the student and through last_reviewed_unit
        // equal to the result's unit_no. Any tag last touched in that unit appears, even if
        // another session of the same unit touched it.
        var rows = await conn.QueryAsync<GrammarMastery>(
            $@"SELECT {GrammarMasteryColumns} FROM DATA_GRAMMAR_MASTERY m
                JOIN DATA_GRAMMAR_RESULT r ON r.student_id = m.student_id AND r.unit_no = m.last_reviewed_unit
               WHERE r.result_id = @resultId
               ORDER BY m.tag_code",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>
    /// Reads current_unit from the GRAMMAR location row; a missing row or a NULL value gives 0
    /// through the nullable scalar.
    /// </summary>
    public async Task<int> GetGrammarCurrentUnitIdAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int?>(
            "SELECT current_unit FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = 'GRAMMAR'",
            new { studentId }) ?? 0;
    }

    /// <summary>레벨 이동 요청(1=요청됨)과 옮기기 전·후 레벨. 위치가 없으면 (0, 0, 0).</summary>
    public async Task<(int pendingLevelMove, int fromLevel, int toLevel)> GetGrammarLevelResetStateAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // The tuple is filled by column position, so the SELECT must keep the order
        // pending_level_move, level_from, level_to. Only the first row for the student is used.
        var rows = await conn.QueryAsync<(int, int, int)>(
            "SELECT pending_level_move, level_from, level_to FROM DATA_GRAMMAR_LEVEL_MOVE WHERE student_id = @studentId",
            new { studentId });
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Sends both UPDATEs as one command text on one connection. They clear the pending flag and
    /// set only current_level on the GRAMMAR location row; other location fields are left alone.
    /// </summary>
    public async Task ApplyGrammarLevelJumpAsync(int studentId, int toLevel)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_GRAMMAR_LEVEL_MOVE SET pending_level_move = 0 WHERE student_id = @studentId;
              UPDATE DATA_USER_LOC SET current_level = @toLevel WHERE student_id = @studentId AND module_name = 'GRAMMAR';",
            new { studentId, toLevel });
    }
}

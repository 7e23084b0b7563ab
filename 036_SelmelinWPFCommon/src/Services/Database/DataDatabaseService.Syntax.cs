/*
 * Stores each syntax lesson attempt in SQLite and prepares it for sync. StartSyntaxResultAsync
 * creates the result row, MarkSyntaxStepAsync records progress, and CompleteSyntaxResultAsync
 * writes the scores. The step and completion updates set sync_state back to 0, so
 * GetPendingSyntaxResultsAsync offers the row again, and MarkSyntaxResultSentAsync then marks it
 * sent only if it has not moved on. Sentence logs and their chunk logs are written together, and
 * can be deleted from a given step type onward so that step can be redone. Tag mastery rows plan
 * reviews in units: a tag starts at mastery 1, and it becomes due once its next_review_unit
 * reaches the current unit.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>구문 결과·문장 기록·덩어리 기록·태그 숙련도(DATA_SYNTAX_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// The aliases map snake_case columns to the model's property names, which Dapper matches by
    /// name. Both GetTodaySyntaxResultAsync and GetPendingSyntaxResultsAsync select this same list.
    /// </summary>
    const string SyntaxResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, unit_no AS UnitNo, inning AS Inning, journey_no AS JourneyNo,
          score_first AS ScoreFirst, score_review AS ScoreReview, score_final AS ScoreFinal, total_count AS TotalCount,
          correct_count AS CorrectCount, duration_sec AS DurationSec, last_step_no AS LastStepNo,
          is_completed AS IsCompleted, started_at AS StartedAt, completed_at AS CompletedAt";

    /// <summary>
    /// Used by GetSyntaxLogsByResultIdAsync. Chunk data is not part of this list and is attached
    /// afterwards by GetSyntaxLogDetailsByResultIdAsync.
    /// </summary>
    const string SyntaxLogColumns =
        @"log_id AS LogId, student_id AS StudentId, sentence_id AS SentenceId, list_type AS ListType,
          step_type AS StepType, tag_code AS TagCode, is_correct AS IsCorrect, syntax_score AS SyntaxScore,
          kor_score AS KorScore, sentence_score AS SentenceScore, answered_at AS AnsweredAt";

    /// <summary>
    /// log_id is left out because the rows are already fetched by one log_id.
    /// </summary>
    const string SyntaxChunkColumns =
        @"chunk_idx AS ChunkIdx, chunk_code AS ChunkCode, student_chunk_words AS StudentChunkWords,
          syntax_correct AS SyntaxCorrect, student_kor_input AS StudentKorInput, kor_correct AS KorCorrect,
          kor_score AS KorScore, grade_step AS GradeStep, answered_at AS AnsweredAt";

    /// <summary>
    /// The columns carry the m. prefix because GetSyntaxMasteriesByResultIdAsync joins
    /// DATA_SYNTAX_RESULT, which also has a student_id column.
    /// </summary>
    const string SyntaxMasteryColumns =
        @"m.student_id AS StudentId, m.tag_code AS TagCode, m.mastery AS Mastery,
          m.next_review_unit AS NextReviewUnit, m.last_reviewed_unit AS LastReviewedUnit";

    /// <summary>
    /// Produces the same text format as the Start stamps, so the substr(..., 1, 10) date checks
    /// also work on syntax rows.
    /// </summary>
    static string SyntaxNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// The journey number is read once, stored on the new row, and returned with the id so the
    /// caller has both.
    /// </summary>
    public async Task<(long resultId, int journeyNo)> StartSyntaxResultAsync(int studentId, int unitNo, int inning)
    {
        var journeyNo = await GetJourneyNoAsync(studentId, "SYNTAX");
        await using var conn = await OpenAsync();
        // last_insert_rowid() runs in the same command on the same connection, so it returns the
        // id of this insert.
        var resultId = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_SYNTAX_RESULT (student_id, unit_no, inning, journey_no, started_at)
              VALUES (@studentId, @unitNo, @inning, @journeyNo, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitNo, inning, journeyNo, now = SyntaxNow() });
        return (resultId, journeyNo);
    }

    /// <summary>
    /// Returns the newest unfinished attempt for the unit, or null if there is none.
    /// </summary>
    public async Task<(long ResultId, int Inning, int LastStepNo)?> GetIncompleteSyntaxResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long, int, int)>(
            @"SELECT result_id, inning, last_step_no FROM DATA_SYNTAX_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo });
        // Casting each row to a nullable tuple makes FirstOrDefault return null when there are no
        // rows, instead of (0, 0, 0).
        return rows.Select(r => ((long, int, int)?)r).FirstOrDefault();
    }

    /// <summary>
    /// COALESCE turns "no completed attempt" into 0, so max + 1 gives inning 1 for a unit never
    /// finished.
    /// </summary>
    public async Task<int> GetSyntaxUnitMaxInningAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_SYNTAX_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, unitNo });
    }

    public async Task MarkSyntaxStepAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // Setting sync_state to 0 puts the row back into the pending list even after it was marked
        // sent.
        await conn.ExecuteAsync(
            "UPDATE DATA_SYNTAX_RESULT SET last_step_no = @stepNo, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    /// <summary>
    /// scoreReview may be null, and is then stored as NULL. Completion also resets sync_state, so
    /// the final scores are sent.
    /// </summary>
    public async Task CompleteSyntaxResultAsync(long resultId, int scoreFirst, int? scoreReview, int scoreFinal,
        int totalCount, int correctCount, int durationSec)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_SYNTAX_RESULT
                 SET score_first = @scoreFirst, score_review = @scoreReview, score_final = @scoreFinal,
                     total_count = @totalCount, correct_count = @correctCount, duration_sec = @durationSec,
                     is_completed = 1, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, scoreFirst, scoreReview, scoreFinal, totalCount, correctCount, durationSec, now = SyntaxNow() });
    }

    /// <summary>오늘 끝낸 그 단원의 결과. 없으면 null.</summary>
    public async Task<SyntaxResultPending?> GetTodaySyntaxResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Of the attempts completed today for this unit, the one with the highest result_id wins.
        return await conn.QueryFirstOrDefaultAsync<SyntaxResultPending>(
            $@"SELECT {SyntaxResultColumns} FROM DATA_SYNTAX_RESULT
                WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1
                  AND substr(completed_at, 1, 10) = @today
                ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo, today = AppClock.Today });
    }

    /// <summary>
    /// Returns the oldest unsent rows first, capped at limit, so a backlog drains in insert order.
    /// </summary>
    public async Task<List<SyntaxResultPending>> GetPendingSyntaxResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<SyntaxResultPending>(
            $"SELECT {SyntaxResultColumns} FROM DATA_SYNTAX_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    /// <summary>보낸 뒤 행이 바뀌지 않았을 때만 전송 완료로 둔다. 그 사이 진행된 행은 다음 회차에 다시 간다.</summary>
    public async Task MarkSyntaxResultSentAsync(long resultId, int lastStepNo, int isCompleted)
    {
        await using var conn = await OpenAsync();
        // The caller passes the step and completion values it sent. For example, a row sent at
        // step 2 that has since been marked at step 3 no longer matches, so it stays at 0 and is
        // sent again.
        await conn.ExecuteAsync(
            @"UPDATE DATA_SYNTAX_RESULT SET sync_state = 1
               WHERE result_id = @resultId AND last_step_no = @lastStepNo AND is_completed = @isCompleted AND sync_state = 0",
            new { resultId, lastStepNo, isCompleted });
    }

    /// <summary>
    /// All logs and their chunks for one call commit together. A failure part way through leaves
    /// none of them stored.
    /// </summary>
    public async Task InsertSyntaxLogsAsync(long resultId, int studentId, List<SyntaxLogEntry> logs)
    {
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var now = SyntaxNow();
        foreach (var log in logs)
        {
            // The new log_id comes back from last_insert_rowid() and becomes the foreign key of
            // this log's chunk rows.
            var logId = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO DATA_SYNTAX_LOG (result_id, student_id, sentence_id, list_type, step_type, tag_code,
                                               is_correct, syntax_score, kor_score, sentence_score, answered_at)
                  VALUES (@resultId, @studentId, @SentenceId, @ListType, @StepType, @TagCode,
                          @IsCorrect, @SyntaxScore, @KorScore, @SentenceScore, @now);
                  SELECT last_insert_rowid();",
                new
                {
                    resultId, studentId, log.SentenceId, log.ListType, log.StepType, log.TagCode,
                    log.IsCorrect, log.SyntaxScore, log.KorScore, log.SentenceScore, now
                },
                tx);
            foreach (var c in log.Chunks)
            {
                // A chunk with no AnsweredAt takes the log's insert time, so the rows of one call
                // share one stamp unless a chunk brings its own.
                await conn.ExecuteAsync(
                    @"INSERT INTO DATA_SYNTAX_LOG_CHUNK (log_id, chunk_idx, chunk_code, student_chunk_words, syntax_correct,
                                                         student_kor_input, kor_correct, kor_score, grade_step, answered_at)
                      VALUES (@logId, @ChunkIdx, @ChunkCode, @StudentChunkWords, @SyntaxCorrect,
                              @StudentKorInput, @KorCorrect, @KorScore, @GradeStep, @answeredAt)",
                    new
                    {
                        logId, c.ChunkIdx, c.ChunkCode, c.StudentChunkWords, c.SyntaxCorrect,
                        c.StudentKorInput, c.KorCorrect, c.KorScore, c.GradeStep,
                        answeredAt = string.IsNullOrEmpty(c.AnsweredAt) ? now : c.AnsweredAt
                    },
                    tx);
            }
        }
        await tx.CommitAsync();
    }

    /// <summary>그 결과의 fromStepType 이상 기록(시험 1·복습 2)과 그 덩어리 기록을 지운다.</summary>
    public async Task DeleteSyntaxLogsAsync(long resultId, int fromStepType)
    {
        await using var conn = await OpenAsync();
        // Chunks are deleted first because their subquery finds log ids in DATA_SYNTAX_LOG;
        // deleting the logs first would leave those chunks behind. For example, fromStepType 2
        // clears only review rows, while 1 clears both test and review rows. The two deletes run
        // without a transaction.
        await conn.ExecuteAsync(
            @"DELETE FROM DATA_SYNTAX_LOG_CHUNK WHERE log_id IN
                (SELECT log_id FROM DATA_SYNTAX_LOG WHERE result_id = @resultId AND step_type >= @fromStepType);
              DELETE FROM DATA_SYNTAX_LOG WHERE result_id = @resultId AND step_type >= @fromStepType;",
            new { resultId, fromStepType });
    }

    public async Task<List<SyntaxLogDetail>> GetSyntaxLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<SyntaxLogDetail>(
            $"SELECT {SyntaxLogColumns} FROM DATA_SYNTAX_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    public async Task<List<SyntaxLogChunkEntry>> GetSyntaxLogChunksByLogIdAsync(long logId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<SyntaxLogChunkEntry>(
            $"SELECT {SyntaxChunkColumns} FROM DATA_SYNTAX_LOG_CHUNK WHERE log_id = @logId ORDER BY chunk_idx",
            new { logId });
        return rows.ToList();
    }

    /// <summary>그 결과의 문장 기록을 덩어리 기록과 함께.</summary>
    public async Task<List<SyntaxLogDetail>> GetSyntaxLogDetailsByResultIdAsync(long resultId)
    {
        // Each log's chunks come from a separate query, each in chunk_idx order, and are stored on
        // log.Chunks.
        var logs = await GetSyntaxLogsByResultIdAsync(resultId);
        foreach (var log in logs)
            log.Chunks = await GetSyntaxLogChunksByLogIdAsync(log.LogId);
        return logs;
    }

    /// <summary>학생이 복습에서 문장마다 마지막으로 본 시각.</summary>
    public async Task<Dictionary<int, string>> GetSyntaxReviewSeenMapAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // MAX works on the answered_at text, and that format sorts in time order, so the maximum
        // is the latest review. Sentences never answered in review do not appear in the map.
        var rows = await conn.QueryAsync<(int, string)>(
            @"SELECT sentence_id, MAX(answered_at) FROM DATA_SYNTAX_LOG
               WHERE student_id = @studentId AND list_type = 'REVIEW'
               GROUP BY sentence_id",
            new { studentId });
        // GROUP BY returns each sentence_id only once, so ToDictionary meets no duplicate key.
        return rows.ToDictionary(r => r.Item1, r => r.Item2);
    }

    /// <summary>단원을 처음 마친 태그를 숙련도 1로 만든다. 이미 있는 태그는 그대로 둔다.</summary>
    public async Task InsertSyntaxMasteryAsync(int studentId, string tagCode, int unitNo, int nextReviewUnit)
    {
        await using var conn = await OpenAsync();
        // last_reviewed_unit starts at the unit just finished. next_review_unit is taken from the
        // caller unchanged.
        await conn.ExecuteAsync(
            @"INSERT OR IGNORE INTO DATA_SYNTAX_MASTERY (student_id, tag_code, mastery, next_review_unit, last_reviewed_unit)
              VALUES (@studentId, @tagCode, 1, @nextReviewUnit, @unitNo)",
            new { studentId, tagCode, unitNo, nextReviewUnit });
    }

    public async Task UpdateSyntaxMasteryAsync(int studentId, string tagCode, int mastery, int nextReviewUnit, int lastReviewedUnit)
    {
        await using var conn = await OpenAsync();
        // If no mastery row exists for this student and tag, nothing is written and no row is
        // created.
        await conn.ExecuteAsync(
            @"UPDATE DATA_SYNTAX_MASTERY
                 SET mastery = @mastery, next_review_unit = @nextReviewUnit, last_reviewed_unit = @lastReviewedUnit
               WHERE student_id = @studentId AND tag_code = @tagCode",
            new { studentId, tagCode, mastery, nextReviewUnit, lastReviewedUnit });
    }

    /// <summary>복습할 차례가 된 태그 — 오래 밀린 것부터.</summary>
    public async Task<List<SyntaxMastery>> GetSyntaxReviewDueTagsAsync(int studentId, int currentUnitNo)
    {
        await using var conn = await OpenAsync();
        // A tag is due once next_review_unit is at or below the current unit. For example, next 4
        // at current 5 is due, and next 6 is not. Tags due at the same unit are ordered by
        // tag_code.
        var rows = await conn.QueryAsync<SyntaxMastery>(
            $@"SELECT {SyntaxMasteryColumns} FROM DATA_SYNTAX_MASTERY m
                WHERE m.student_id = @studentId AND m.next_review_unit <= @currentUnitNo
                ORDER BY m.next_review_unit, m.tag_code",
            new { studentId, currentUnitNo });
        return rows.ToList();
    }

    /// <summary>그 결과의 단원에서 만들어지거나 복습된 태그 숙련도.</summary>
    public async Task<List<SyntaxMastery>> GetSyntaxMasteriesByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Rows are matched by unit, not by attempt: every tag whose last_reviewed_unit equals this
        // result's unit is returned, so every attempt at that unit gets the same list.
        var rows = await conn.QueryAsync<SyntaxMastery>(
            $@"SELECT {SyntaxMasteryColumns} FROM DATA_SYNTAX_MASTERY m
                JOIN DATA_SYNTAX_RESULT r ON r.student_id = m.student_id AND r.unit_no = m.last_reviewed_unit
               WHERE r.result_id = @resultId
               ORDER BY m.tag_code",
            new { resultId });
        return rows.ToList();
    }

    public async Task<int> GetSyntaxCurrentUnitIdAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Returns 0 when the student has no SYNTAX location row or its current_unit is NULL.
        return await conn.ExecuteScalarAsync<int?>(
            "SELECT current_unit FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = 'SYNTAX'",
            new { studentId }) ?? 0;
    }
}

/*
 * Stores reading-unit attempts: one result row per attempt with per-step score columns, answer
 * logs with chunk-level detail, a per-student progress row, and a per-module position in
 * DATA_USER_LOC. Steps write their scores one column at a time, and
 * MarkReadingResultCompletedAsync averages them. Every write to a result resets sync_state to 0,
 * so GetPendingReadingResultsAsync sends the row again. MarkReadingResultSentAsync sets sync_state
 * to 1 only if completion has not changed since the rows were read. Progress falls back to the
 * DATA_USER_LOC unit when no step is in progress.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>리딩 결과·문항 기록·덩어리 기록·진행 단계(DATA_READING_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Aliases match the ReadingResult property names for Dapper's name mapping.
    /// </summary>
    const string ReadingResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, book_id AS BookId, unit_no AS UnitNo, inning AS Inning,
          journey_no AS JourneyNo, step1_score AS Step1Score, step2_passed AS Step2Passed, step3_score AS Step3Score,
          step4_score AS Step4Score, step5_score AS Step5Score, step6_score AS Step6Score, score_final AS ScoreFinal,
          duration_sec AS DurationSec, is_completed AS IsCompleted, started_at AS StartedAt, created_at AS CreatedAt,
          completed_at AS CompletedAt";

    /// <summary>
    /// Same format as Stamp, used for the reading tables.
    /// </summary>
    static string ReadingNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>이 PC 학원의 id — 학원 코드(DATA_APP_SETTING 'academy_code')가 곧 학원 번호다. 설정이 없으면 0.</summary>
    public async Task<int> GetAcademyIdAsync()
    {
        await using var conn = await OpenAsync();
        var value = await conn.ExecuteScalarAsync<string?>(
            "SELECT value FROM DATA_APP_SETTING WHERE key = 'academy_code'");
        // A missing row or a non-numeric value gives 0.
        return int.TryParse(value, out var id) ? id : 0;
    }

    /// <summary>
    /// 새 결과 행. inning 을 주지 않으면 그 단원을 마친 횟수 + 1.
    /// </summary>
    public async Task<long> InsertReadingResultStartedAsync(int studentId, int academyId, int bookId, int unitNo, int? inning = null)
    {
        var journeyNo = await GetJourneyNoAsync(studentId, "READING");
        // Without an inning, the attempt takes one past the highest completed inning of the unit;
        // completed innings 1 and 2 give 3. Unfinished attempts do not raise the maximum.
        var inn = inning ?? await GetReadingUnitMaxInningAsync(studentId, unitNo) + 1;
        await using var conn = await OpenAsync();
        var now = ReadingNow();
        // The same now fills both started_at and created_at.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_READING_RESULT (student_id, aca_id, book_id, unit_no, inning, journey_no, started_at, created_at)
              VALUES (@studentId, @academyId, @bookId, @unitNo, @inn, @journeyNo, @now, @now);
              SELECT last_insert_rowid();",
            new { studentId, academyId, bookId, unitNo, inn, journeyNo, now });
    }

    public async Task<ReadingResult?> GetLatestIncompleteReadingResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // Newest unfinished attempt of the unit, or null if there is none.
        return await conn.QueryFirstOrDefaultAsync<ReadingResult>(
            $@"SELECT {ReadingResultColumns} FROM DATA_READING_RESULT
                WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 0
                ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo });
    }

    public async Task<(int, int)> GetReadingResultInningAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(int, int)>(
            "SELECT inning, journey_no FROM DATA_READING_RESULT WHERE result_id = @resultId",
            new { resultId });
        // Casting to a nullable lets FirstOrDefault return null when no row exists, and ?? turns
        // that into (1, 1).
        return rows.Select(r => ((int, int)?)r).FirstOrDefault() ?? (1, 1);
    }

    public async Task<int> GetReadingUnitMaxInningAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // COALESCE gives 0 when no attempt of the unit is completed.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_READING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, unitNo });
    }

    /// <summary>
    /// Each step setter writes one column through SetReadingColumnAsync; step 2 stores a pass flag
    /// of 1 instead of a score.
    /// </summary>
    public Task UpdateReadingStep1ScoreAsync(long resultId, int score) => SetReadingColumnAsync(resultId, "step1_score", score);
    public Task UpdateReadingStep2PassedAsync(long resultId) => SetReadingColumnAsync(resultId, "step2_passed", 1);
    public Task UpdateReadingStep3ScoreAsync(long resultId, int score) => SetReadingColumnAsync(resultId, "step3_score", score);
    public Task UpdateReadingStep4ScoreAsync(long resultId, int score) => SetReadingColumnAsync(resultId, "step4_score", score);
    public Task UpdateReadingStep5ScoreAsync(long resultId, int score) => SetReadingColumnAsync(resultId, "step5_score", score);
    public Task UpdateReadingStep6ScoreAsync(long resultId, int score) => SetReadingColumnAsync(resultId, "step6_score", score);

    /// <summary>
    /// column is placed into the SQL text because a parameter cannot name a column, and only the
    /// fixed names from the wrappers above reach it. Setting sync_state to 0 queues the row to be
    /// sent again.
    /// </summary>
    async Task SetReadingColumnAsync(long resultId, string column, int value)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            $"UPDATE DATA_READING_RESULT SET {column} = @value, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, value });
    }

    /// <summary>완료로 표시한다. 최종 점수는 매겨진 단계 점수(1·3·4·5·6단계)의 반올림 평균.</summary>
    public async Task MarkReadingResultCompletedAsync(long resultId, int durationSec = 0)
    {
        await using var conn = await OpenAsync();
        // AVG ignores NULLs, so only the steps that have a score count, and step 2's pass flag
        // never does. Example: step1 80, step3 90, step4 75 and the rest NULL give an average of
        // 81.67, rounded to 82. If no step has a score, score_final is NULL.
        await conn.ExecuteAsync(
            @"UPDATE DATA_READING_RESULT
                 SET score_final = (SELECT CAST(ROUND(AVG(s)) AS INTEGER) FROM (
                         SELECT step1_score AS s UNION ALL SELECT step3_score UNION ALL SELECT step4_score
                         UNION ALL SELECT step5_score UNION ALL SELECT step6_score) WHERE s IS NOT NULL),
                     duration_sec = @durationSec, is_completed = 1, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, durationSec, now = ReadingNow() });
    }

    public async Task<List<ReadingResult>> GetPendingReadingResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Every row with sync_state 0, complete or not, oldest first.
        var rows = await conn.QueryAsync<ReadingResult>(
            $"SELECT {ReadingResultColumns} FROM DATA_READING_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    /// <summary>보낸 때와 완료 여부가 같을 때만 전송 완료로 둔다. 그 사이 마친 행은 다음 회차에 다시 간다.</summary>
    public async Task MarkReadingResultSentAsync(long resultId, bool completed)
    {
        await using var conn = await OpenAsync();
        // If the row was completed after the caller read it, completed no longer matches
        // is_completed, nothing changes, and the row stays pending.
        await conn.ExecuteAsync(
            "UPDATE DATA_READING_RESULT SET sync_state = 1 WHERE result_id = @resultId AND is_completed = @completed",
            new { resultId, completed = completed ? 1 : 0 });
    }

    public async Task InsertReadingLogsAsync(long resultId, int studentId, List<ReadingLogEntry> logs)
    {
        await using var conn = await OpenAsync();
        // One transaction covers all logs, chunks and the sync reset. If an exception occurs
        // before CommitAsync, the transaction is disposed without committing, so none of the rows
        // are kept.
        await using var tx = await conn.BeginTransactionAsync();
        var now = ReadingNow();
        foreach (var log in logs)
        {
            // The new log's rowid links its chunks; it is read in the same command right after the
            // insert.
            var logId = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO DATA_READING_LOG (result_id, student_id, step_type, item_id, student_input, is_correct, score, answered_at)
                  VALUES (@resultId, @studentId, @StepType, @ItemId, @StudentInput, @IsCorrect, @Score, @now);
                  SELECT last_insert_rowid();",
                new { resultId, studentId, log.StepType, log.ItemId, log.StudentInput, log.IsCorrect, log.Score, now },
                tx);
            foreach (var c in log.Chunks)
            {
                // A chunk without AnsweredAt takes the shared now.
                await conn.ExecuteAsync(
                    @"INSERT INTO DATA_READING_LOG_CHUNK (log_id, chunk_idx, chunk_code, student_chunk_words, syntax_correct,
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
        // Requeues the result, so its new logs are sent with it.
        await conn.ExecuteAsync("UPDATE DATA_READING_RESULT SET sync_state = 0 WHERE result_id = @resultId", new { resultId }, tx);
        await tx.CommitAsync();
    }

    public async Task<List<ReadingLogEntry>> GetReadingLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Chunks are not loaded here; GetReadingLogChunksByLogIdAsync reads them per log.
        var rows = await conn.QueryAsync<ReadingLogEntry>(
            @"SELECT log_id AS LogId, student_id AS StudentId, step_type AS StepType, item_id AS ItemId,
                     student_input AS StudentInput, is_correct AS IsCorrect, score AS Score, answered_at AS AnsweredAt
                FROM DATA_READING_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    public async Task<List<ReadingLogChunkEntry>> GetReadingLogChunksByLogIdAsync(long logId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ReadingLogChunkEntry>(
            @"SELECT chunk_idx AS ChunkIdx, chunk_code AS ChunkCode, student_chunk_words AS StudentChunkWords,
                     syntax_correct AS SyntaxCorrect, student_kor_input AS StudentKorInput, kor_correct AS KorCorrect,
                     kor_score AS KorScore, grade_step AS GradeStep, answered_at AS AnsweredAt
                FROM DATA_READING_LOG_CHUNK WHERE log_id = @logId ORDER BY chunk_idx",
            new { logId });
        return rows.ToList();
    }

    /// <summary>
    /// 학생의 리딩 위치(단원, 진행 단계, 마친 적 있음). 진행 중인 단원이 있으면 그 단원과 단계,
    /// 없으면 위치(DATA_USER_LOC)의 현재 단원을 0단계로.
    /// </summary>
    public async Task<(int unitId, int currentStep, int isDone)> GetReadingProgressAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // There is at most one row per student, since the upsert conflicts on student_id.
        var row = (await conn.QueryAsync<(int unitId, int step, int done)>(
            "SELECT unit_id, current_step, is_done FROM DATA_READING_PROGRESS WHERE student_id = @studentId",
            new { studentId })).Select(r => ((int, int, int)?)r).FirstOrDefault();
        // A step above 0 means a unit is in progress, so that row is returned as is.
        if (row is { } r && r.Item2 > 0) return r;
        var loc = await conn.ExecuteScalarAsync<int?>(
            "SELECT current_unit FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = 'READING'",
            new { studentId });
        // The unit comes from DATA_USER_LOC first, then from the progress row, then defaults to 1.
        var unit = loc ?? row?.Item1 ?? 1;
        // isDone is kept only when the progress row is for the same unit. For example, progress
        // (4, 0, 1) with position 5 gives (5, 0, 0).
        return (unit, 0, row is { } d && d.Item1 == unit ? d.Item3 : 0);
    }

    /// <summary>진행 단계를 적는다. 0(단원 마침)이면 마친 적 있음도 표시한다.</summary>
    public async Task UpdateReadingProgressAsync(int studentId, int unitId, int step)
    {
        await using var conn = await OpenAsync();
        // step 0 means the unit was finished and is stored as is_done 1. On the same unit, is_done
        // never drops from 1 back to 0, while a move to another unit takes the new value. The CASE
        // sees the old unit_id, because SET expressions read the row as it was before the update.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_READING_PROGRESS (student_id, unit_id, current_step, is_done, updated_at)
              VALUES (@studentId, @unitId, @step, @done, @now)
              ON CONFLICT(student_id) DO UPDATE SET
                  is_done = CASE WHEN unit_id = excluded.unit_id THEN MAX(is_done, excluded.is_done) ELSE excluded.is_done END,
                  unit_id = excluded.unit_id, current_step = excluded.current_step, updated_at = excluded.updated_at",
            new { studentId, unitId, step, done = step == 0 ? 1 : 0, now = ReadingNow() });
    }

    /// <summary>
    /// 단원을 마쳤다고 적는다 — 오늘 첫 학습이면 위치(DATA_USER_LOC)의 현재 유닛을 페이스만큼 옮기고 오늘로 갱신한다.
    /// 재학습이면 위치를 그대로 둔다.
    /// </summary>
    public async Task MarkUnitStudiedAsync(int studentId, string moduleName, bool isFirstStudyToday, int pace)
    {
        // A repeat study on the same day leaves the position alone.
        if (!isFirstStudyToday) return;
        await using var conn = await OpenAsync();
        // A new row starts at unit 1 + pace, as if moved on from unit 1; an existing row adds
        // pace, so unit 7 with pace 2 becomes 9. The stored pace column is written only on insert.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_USER_LOC (student_id, module_name, current_unit, pace, updated_at)
              VALUES (@studentId, @moduleName, 1 + @pace, @pace, @now)
              ON CONFLICT(student_id, module_name) DO UPDATE SET
                  current_unit = current_unit + @pace, updated_at = excluded.updated_at",
            new { studentId, moduleName, pace, now = ReadingNow() });
    }
}

/*
 * Stores the writing module's local records: one result row per unit attempt with three step flags
 * and write and speak scores, the graded answers, the speaking results, and one progress row per
 * student. StartWritingResultAsync creates the result row, and its id is used by
 * MarkWritingStepAsync, the two score updates, the log inserts and CompleteWritingResultAsync.
 * Each of those row updates sets sync_state to 0. GetPendingWritingResultsAsync and the two log
 * readers supply the sending side, and MarkWritingResultSentAsync sets sync_state to 1 only if the
 * row has not changed since it was read. The progress row is kept apart from the results and is
 * overwritten on each update.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>영작 결과·답안 기록·말하기 기록·진도(DATA_WRITING_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Aliases shared by GetWritingResultByIdAsync and GetPendingWritingResultsAsync, so both fill
    /// WritingResultPending the same way.
    /// </summary>
    const string WritingResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, unit_no AS UnitNo, inning AS Inning, journey_no AS JourneyNo,
          step1_passed AS Step1Passed, step2_passed AS Step2Passed, step3_passed AS Step3Passed,
          write_score_first AS WriteScoreFirst, write_score_final AS WriteScoreFinal,
          write_total_count AS WriteTotalCount, write_correct_count AS WriteCorrectCount,
          speak_score_first AS SpeakScoreFirst, speak_score_final AS SpeakScoreFinal,
          speak_total_count AS SpeakTotalCount, speak_correct_count AS SpeakCorrectCount,
          duration_sec AS DurationSec, is_completed AS IsCompleted, started_at AS StartedAt, completed_at AS CompletedAt";

    /// <summary>
    /// Aliases for WritingLogEntry used when test answers are read back.
    /// </summary>
    const string WritingLogColumns =
        @"student_id AS StudentId, sentence_id AS SentenceId, exam_step AS ExamStep, is_correct AS IsCorrect,
          score AS Score, grading_source AS GradingSource, student_answer AS StudentAnswer, answered_at AS AnsweredAt";

    /// <summary>4단계 시험 답안과 6단계 패턴 말하기의 exam_step.</summary>
    const int WritingTestStep = 4, WritingPatternStep = 6;

    /// <summary>
    /// Local time as text to the second. IsWritingUnitCompletedTodayAsync compares its first 10
    /// characters as the date.
    /// </summary>
    static string WritingNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    public async Task<(long resultId, int journeyNo)> StartWritingResultAsync(int studentId, int unitNo, int inning)
    {
        // The journey number is fetched first and returned with the new id, so the caller has the
        // value stored on the row.
        var journeyNo = await GetJourneyNoAsync(studentId, "WRITING");
        await using var conn = await OpenAsync();
        // The insert and last_insert_rowid run on one connection, so the id returned is this
        // row's. Scores and flags are not set here.
        var resultId = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_WRITING_RESULT (student_id, unit_no, inning, journey_no, started_at)
              VALUES (@studentId, @unitNo, @inning, @journeyNo, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitNo, inning, journeyNo, now = WritingNow() });
        return (resultId, journeyNo);
    }

    /// <summary>마치지 않은 최근 회차. lastStep은 통과한 단계 수.</summary>
    public async Task<(long resultId, int inning, int lastStep)?> GetIncompleteWritingResultAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // lastStep counts passed steps rather than naming the highest one. Steps 1 and 2 passed
        // give 2, while step 3 alone gives 1. The nullable cast makes an empty result null instead
        // of (0, 0, 0).
        var rows = await conn.QueryAsync<(long, int, int)>(
            @"SELECT result_id, inning, step1_passed + step2_passed + step3_passed FROM DATA_WRITING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitNo });
        return rows.Select(r => ((long, int, int)?)r).FirstOrDefault();
    }

    public async Task<int> GetWritingUnitMaxInningAsync(int studentId, int unitNo)
    {
        await using var conn = await OpenAsync();
        // COALESCE in the SQL turns "no completed row" into 0, so a plain int read is enough.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_WRITING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitNo AND is_completed = 1",
            new { studentId, unitNo });
    }

    public async Task MarkWritingStepAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // Only the flag whose number matches is set, and flags are never cleared. A stepNo outside
        // 1 to 3 changes no flag but still puts the row back to pending.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT
                 SET step1_passed = CASE WHEN @stepNo = 1 THEN 1 ELSE step1_passed END,
                     step2_passed = CASE WHEN @stepNo = 2 THEN 1 ELSE step2_passed END,
                     step3_passed = CASE WHEN @stepNo = 3 THEN 1 ELSE step3_passed END,
                     sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    public async Task CompleteWritingResultAsync(long resultId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // Marks the row finished and stores the duration. Scores are not touched.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT
                 SET duration_sec = @durationSec, is_completed = 1, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, durationSec, now = WritingNow() });
    }

    public async Task<bool> IsWritingUnitCompletedTodayAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // unitId is matched against unit_no, and only the date part of completed_at is compared
        // with today.
        return await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM DATA_WRITING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitId AND is_completed = 1
                 AND substr(completed_at, 1, 10) = @today",
            new { studentId, unitId, today = AppClock.Today }) > 0;
    }

    public async Task<WritingResultPending?> GetWritingResultByIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Returns null when the id does not exist.
        return await conn.QueryFirstOrDefaultAsync<WritingResultPending>(
            $"SELECT {WritingResultColumns} FROM DATA_WRITING_RESULT WHERE result_id = @resultId", new { resultId });
    }

    /// <summary>그 단원에서 지금까지 가장 높은 쓰기·말하기 점수. 없으면 null.</summary>
    public async Task<(int? write, int? speak)> GetWritingResultScoresAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // An aggregate without GROUP BY always yields exactly one row, so QuerySingleAsync does
        // not throw on a unit with no results; both values are null then. MAX skips nulls and
        // includes unfinished attempts.
        return await conn.QuerySingleAsync<(int?, int?)>(
            @"SELECT MAX(write_score_final), MAX(speak_score_final) FROM DATA_WRITING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitId",
            new { studentId, unitId });
    }

    public async Task UpdateWritingTestScoreAsync(long resultId, int score, int totalCount, int correctCount)
    {
        await using var conn = await OpenAsync();
        // COALESCE keeps the first score once it is set, while the final score is replaced on
        // every call. A first try of 60 and a retry of 85 leave first 60 and final 85.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT
                 SET write_score_first = COALESCE(write_score_first, @score), write_score_final = @score,
                     write_total_count = @totalCount, write_correct_count = @correctCount, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, score, totalCount, correctCount });
    }

    /// <summary>
    /// Same first-keep, final-replace rule as the test score, applied to the speak columns.
    /// </summary>
    public async Task UpdateWritingSpeakScoreAsync(long resultId, int score, int totalCount, int correctCount)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT
                 SET speak_score_first = COALESCE(speak_score_first, @score), speak_score_final = @score,
                     speak_total_count = @totalCount, speak_correct_count = @correctCount, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, score, totalCount, correctCount });
    }

    /// <summary>그 단원의 최근 회차에 시각만 적는다.</summary>
    public async Task TouchWritingResultCompletedAtAsync(int studentId, int unitId)
    {
        // The target row is the newest result for this student and unit, finished or not, and
        // is_completed stays unchanged. With no rows the subquery is NULL and nothing is updated.
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT SET completed_at = @now, sync_state = 0
               WHERE result_id = (SELECT MAX(result_id) FROM DATA_WRITING_RESULT
                                   WHERE student_id = @studentId AND unit_no = @unitId)",
            new { studentId, unitId, now = WritingNow() });
    }

    /// <summary>
    /// isCorrect arrives as an int and is stored as given. exam_step is fixed to the test step.
    /// </summary>
    public async Task InsertWritingLogAsync(long resultId, int studentId, int sentenceId, int isCorrect, int score,
        string gradingSource, string studentAnswer)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_WRITING_LOG (result_id, student_id, sentence_id, exam_step, is_correct, score,
                                            grading_source, student_answer, answered_at)
              VALUES (@resultId, @studentId, @sentenceId, @examStep, @isCorrect, @score, @gradingSource, @studentAnswer, @now)",
            new { resultId, studentId, sentenceId, examStep = WritingTestStep, isCorrect, score, gradingSource, studentAnswer, now = WritingNow() });
    }

    public async Task<List<WritingLogEntry>> GetWritingLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Rows come back in insertion order.
        var rows = await conn.QueryAsync<WritingLogEntry>(
            $"SELECT {WritingLogColumns} FROM DATA_WRITING_LOG WHERE result_id = @resultId ORDER BY log_id", new { resultId });
        return rows.ToList();
    }

    /// <summary>
    /// Reads all logs of the result, since the log table has no send flag.
    /// </summary>
    public Task<List<WritingLogEntry>> GetWritingLogsForSyncAsync(long resultId) => GetWritingLogsByResultIdAsync(resultId);

    /// <summary>문장마다 한 줄 — 맞으면 100, 틀리면 0.</summary>
    public async Task InsertWritingLogSpeakingAsync(long resultId, int studentId, IReadOnlyList<WritingPatternSpeakingResult> results)
    {
        await using var conn = await OpenAsync();
        // One transaction for the batch, so either all rows are stored or, if a call fails before
        // commit, none are.
        await using var tx = await conn.BeginTransactionAsync();
        // A single timestamp is taken so every row of the batch shares the same answered_at.
        var now = WritingNow();
        foreach (var r in results)
        {
            // The pattern id is stored in sentence_id, and match_rate is left unset.
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_WRITING_LOG_SPEAKING (result_id, student_id, sentence_id, exam_step, is_correct, score,
                                                         recognized_text, answered_at)
                  VALUES (@resultId, @studentId, @sentenceId, @examStep, @isCorrect, @score, @recognizedText, @now)",
                new
                {
                    resultId, studentId, sentenceId = r.PatternId, examStep = WritingPatternStep,
                    isCorrect = r.IsCorrect ? 1 : 0, score = r.IsCorrect ? 100 : 0, recognizedText = r.RecognizedText, now
                }, tx);
        }
        // An empty results list commits with nothing written.
        await tx.CommitAsync();
    }

    public async Task<List<WritingLogSpeakingEntry>> GetWritingLogSpeakingsForSyncAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // match_rate is read here though InsertWritingLogSpeakingAsync does not fill it.
        var rows = await conn.QueryAsync<WritingLogSpeakingEntry>(
            @"SELECT student_id AS StudentId, sentence_id AS SentenceId, exam_step AS ExamStep, is_correct AS IsCorrect,
                     score AS Score, recognized_text AS RecognizedText, match_rate AS MatchRate, answered_at AS AnsweredAt
                FROM DATA_WRITING_LOG_SPEAKING WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    public async Task<List<WritingResultPending>> GetPendingWritingResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Oldest first, and unfinished rows are included.
        var rows = await conn.QueryAsync<WritingResultPending>(
            $"SELECT {WritingResultColumns} FROM DATA_WRITING_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    /// <summary>보낸 뒤 행이 바뀌지 않았을 때만 전송 완료로 둔다. 그 사이 진행된 행은 다음 회차에 다시 간다.</summary>
    public async Task MarkWritingResultSentAsync(long resultId, int step1Passed, int step2Passed, int step3Passed, int isCompleted)
    {
        await using var conn = await OpenAsync();
        // The extra sync_state = 0 test means a row already marked sent is not updated again. For
        // example, a row sent with step2 as 0 whose step2 has since been set to 1 fails the match
        // and stays pending.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WRITING_RESULT SET sync_state = 1
               WHERE result_id = @resultId AND step1_passed = @step1Passed AND step2_passed = @step2Passed
                 AND step3_passed = @step3Passed AND is_completed = @isCompleted AND sync_state = 0",
            new { resultId, step1Passed, step2Passed, step3Passed, isCompleted });
    }

    /// <summary>학생이 마지막에 있던 단원·단계·문항. 없으면 (0, 0, 0).</summary>
    public async Task<(int unitId, int flowStep, int lastQueNo)> GetWritingProgressAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // The tuple is not nullable, so a student with no row gets (0, 0, 0).
        var rows = await conn.QueryAsync<(int, int, int)>(
            "SELECT unit_id, flow_step, last_que_no FROM DATA_WRITING_PROGRESS WHERE student_id = @studentId",
            new { studentId });
        return rows.FirstOrDefault();
    }

    public async Task UpdateWritingProgressAsync(int studentId, int unitId, int flowStep, int lastQueNo)
    {
        await using var conn = await OpenAsync();
        // student_id is the conflict key, so each student keeps a single progress row that is
        // overwritten.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_WRITING_PROGRESS (student_id, unit_id, flow_step, last_que_no, updated_at)
              VALUES (@studentId, @unitId, @flowStep, @lastQueNo, @now)
              ON CONFLICT(student_id) DO UPDATE SET unit_id = excluded.unit_id, flow_step = excluded.flow_step,
                  last_que_no = excluded.last_que_no, updated_at = excluded.updated_at",
            new { studentId, unitId, flowStep, lastQueNo, now = WritingNow() });
    }
}

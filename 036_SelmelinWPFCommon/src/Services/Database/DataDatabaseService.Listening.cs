/*
 * Tracks listening study: one progress row per student, result rows per unit opened and closed
 * across three steps, and per-question test answers and dictation attempts tied to a result. Step
 * updates address the newest open result of a student and unit through the ListeningOpenResult
 * subquery. EnsureListeningResultExistsAsync therefore has to run first, and after
 * MarkListeningSessionCompletedAsync closes a row the next call to it opens a fresh one. Changed
 * results get sync_state 0 and stay listed by GetPendingListeningResultsAsync until marked sent.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>듣기 결과·시험 답안·받아쓰기 기록·진도(DATA_LISTENING_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Aliases match the pending model's property names so Dapper maps by name.
    /// </summary>
    const string ListeningResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, unit_no AS UnitNo,
          step1_passed AS Step1Passed, step2_passed AS Step2Passed, step3_passed AS Step3Passed,
          score_first AS ScoreFirst, score_final AS ScoreFinal, total_count AS TotalCount,
          correct_count AS CorrectCount, started_at AS StartedAt, completed_at AS CompletedAt";

    /// <summary>1단계 시험 답안의 exam_step.</summary>
    const int ListeningTestStep = 1;

    /// <summary>진행 중인(마치지 않은) 그 단원의 최근 결과행.</summary>
    const string ListeningOpenResult =
        @"SELECT MAX(result_id) FROM DATA_LISTENING_RESULT
           WHERE student_id = @studentId AND unit_no = @unitId AND is_completed = 0";

    /// <summary>
    /// Timestamp text whose first ten characters are the date that
    /// IsListeningUnitCompletedTodayAsync compares.
    /// </summary>
    static string ListeningNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>학생이 마지막에 있던 단원·단계·문항(문장) 번호. 없으면 (0, 0, 0).</summary>
    public async Task<(int unitId, int currentStep, int currentWordNo)> GetListeningProgressAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // The upsert below keys this table on student_id, so at most one row comes back. With
        // none, FirstOrDefault gives the zeroed tuple.
        var rows = await conn.QueryAsync<(int, int, int)>(
            "SELECT unit_id, current_step, current_word_no FROM DATA_LISTENING_PROGRESS WHERE student_id = @studentId",
            new { studentId });
        return rows.FirstOrDefault();
    }

    public async Task UpdateListeningProgressAsync(int studentId, int unitId, int currentStep, int currentWordNo)
    {
        await using var conn = await OpenAsync();
        // Upsert on student_id: the first call inserts and later calls overwrite every field, so
        // only the latest position is kept.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LISTENING_PROGRESS (student_id, unit_id, current_step, current_word_no, updated_at)
              VALUES (@studentId, @unitId, @currentStep, @currentWordNo, @now)
              ON CONFLICT(student_id) DO UPDATE SET unit_id = excluded.unit_id, current_step = excluded.current_step,
                  current_word_no = excluded.current_word_no, updated_at = excluded.updated_at",
            new { studentId, unitId, currentStep, currentWordNo, now = ListeningNow() });
    }

    /// <summary>그 단원에 진행 중인 결과행이 없으면 새로 연다.</summary>
    public async Task EnsureListeningResultExistsAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // A single INSERT … SELECT guarded by NOT EXISTS. Nothing is inserted while an open row
        // exists for that unit, so repeated calls do not add more open rows.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LISTENING_RESULT (student_id, unit_no, started_at)
              SELECT @studentId, @unitId, @now
               WHERE NOT EXISTS (SELECT 1 FROM DATA_LISTENING_RESULT
                                  WHERE student_id = @studentId AND unit_no = @unitId AND is_completed = 0)",
            new { studentId, unitId, now = ListeningNow() });
    }

    public async Task<long?> GetListeningResultIdAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // MAX over no rows yields NULL, which comes back as null when the unit has no open result.
        return await conn.ExecuteScalarAsync<long?>(ListeningOpenResult, new { studentId, unitId });
    }

    public async Task<bool> IsListeningUnitCompletedTodayAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // Counts completed rows whose completed_at date part equals AppClock.Today.
        return await conn.ExecuteScalarAsync<long>(
            @"SELECT COUNT(*) FROM DATA_LISTENING_RESULT
               WHERE student_id = @studentId AND unit_no = @unitId AND is_completed = 1
                 AND substr(completed_at, 1, 10) = @today",
            new { studentId, unitId, today = AppClock.Today }) > 0;
    }

    public async Task InsertListeningLogAsync(long resultId, int studentId, int listId, int queNo, string studentAnswer, bool isCorrect)
    {
        await using var conn = await OpenAsync();
        // exam_step is always ListeningTestStep (1) here, and the flag is stored as 1 or 0.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LISTENING_LOG (result_id, student_id, list_id, que_no, exam_step, student_answer, is_correct, answered_at)
              VALUES (@resultId, @studentId, @listId, @queNo, @examStep, @studentAnswer, @isCorrect, @now)",
            new { resultId, studentId, listId, queNo, examStep = ListeningTestStep, studentAnswer, isCorrect = isCorrect ? 1 : 0, now = ListeningNow() });
    }

    public async Task DeleteListeningLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Clears only test answers; dictation lines have their own delete.
        await conn.ExecuteAsync("DELETE FROM DATA_LISTENING_LOG WHERE result_id = @resultId", new { resultId });
    }

    public async Task<List<ListeningLogEntry>> GetListeningLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Answers come back in log_id order, the order they were inserted.
        var rows = await conn.QueryAsync<ListeningLogEntry>(
            @"SELECT student_id AS StudentId, list_id AS ListId, que_no AS QueNo, exam_step AS ExamStep,
                     student_answer AS StudentAnswer, is_correct AS IsCorrect, answered_at AS AnsweredAt
                FROM DATA_LISTENING_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>1단계 시험을 마쳤다 — 점수(첫 점수는 그대로 둔다)와 문항 수를 적는다.</summary>
    public async Task UpdateListeningTestScoreAsync(long resultId, int score, int totalCount, int correctCount)
    {
        await using var conn = await OpenAsync();
        // score_first is set only while it is null, while score_final is always overwritten.
        // Example: 60 then 85 leaves first 60 and final 85.
        await conn.ExecuteAsync(
            @"UPDATE DATA_LISTENING_RESULT
                 SET step1_passed = 1, score_first = COALESCE(score_first, @score), score_final = @score,
                     total_count = @totalCount, correct_count = @correctCount, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, score, totalCount, correctCount });
    }

    public async Task UpdateListeningStep2PassedAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // With no open row the subquery is NULL, so nothing changes.
        await conn.ExecuteAsync(
            $"UPDATE DATA_LISTENING_RESULT SET step2_passed = 1, sync_state = 0 WHERE result_id = ({ListeningOpenResult})",
            new { studentId, unitId });
    }

    /// <summary>그 단원의 진행 중인 결과행을 마친 것으로 닫는다.</summary>
    public async Task MarkListeningSessionCompletedAsync(int studentId, int unitId)
    {
        await using var conn = await OpenAsync();
        // Once is_completed is set, this row no longer matches the open-row subquery. Later step
        // updates for the unit then do nothing until a new row is opened.
        await conn.ExecuteAsync(
            $@"UPDATE DATA_LISTENING_RESULT
                  SET step3_passed = 1, is_completed = 1, completed_at = @now, sync_state = 0
                WHERE result_id = ({ListeningOpenResult})",
            new { studentId, unitId, now = ListeningNow() });
    }

    public async Task InsertListeningDictationLogAsync(long resultId, int studentId, int sentenceId, int attemptCount,
        int isCorrect, string studentInput)
    {
        await using var conn = await OpenAsync();
        // isCorrect is stored as the int given, without conversion.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LISTENING_DICTATION_LOG (result_id, student_id, sentence_id, attempt_count, is_correct, student_input, answered_at)
              VALUES (@resultId, @studentId, @sentenceId, @attemptCount, @isCorrect, @studentInput, @now)",
            new { resultId, studentId, sentenceId, attemptCount, isCorrect, studentInput, now = ListeningNow() });
    }

    public async Task DeleteListeningDictationLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Clears only dictation lines of the result; test answers are untouched.
        await conn.ExecuteAsync("DELETE FROM DATA_LISTENING_DICTATION_LOG WHERE result_id = @resultId", new { resultId });
    }

    public async Task<List<ListeningDictationLogEntry>> GetListeningDictationLogsByResultIdAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<ListeningDictationLogEntry>(
            @"SELECT student_id AS StudentId, sentence_id AS SentenceId, attempt_count AS AttemptCount,
                     is_correct AS IsCorrect, student_input AS StudentInput, answered_at AS AnsweredAt
                FROM DATA_LISTENING_DICTATION_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    public async Task<List<ListeningResultPending>> GetPendingListeningResultsAsync()
    {
        await using var conn = await OpenAsync();
        // No limit is applied, so every pending result comes back, oldest first.
        var rows = await conn.QueryAsync<ListeningResultPending>(
            $"SELECT {ListeningResultColumns} FROM DATA_LISTENING_RESULT WHERE sync_state = 0 ORDER BY result_id");
        return rows.ToList();
    }

    public async Task MarkListeningResultSentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // The sync_state = 0 guard makes a repeated call change nothing.
        await conn.ExecuteAsync(
            "UPDATE DATA_LISTENING_RESULT SET sync_state = 1 WHERE result_id = @resultId AND sync_state = 0",
            new { resultId });
    }
}

/*
 * Keeps level-test sittings and their answers on this PC until they are sent. A sitting starts as
 * a header row whose id is returned, then gains one log row per answer and a final level per
 * section, and is closed by setting completed_at. Only closed rows with sync_state 0 are listed as
 * pending, with their logs read by submission id, and MarkLevelTestSubmissionSentAsync flips them
 * to 1. The sweep then removes old rows, along with the logs of sent or vanished sittings, in one
 * transaction.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>레벨테스트 — 응시 행(DATA_LEVELTEST_SUBMISSION)과 답 로그(DATA_LEVELTEST_LOG).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Column list aliased to the property names of the pending model so Dapper maps by name. It is
    /// spliced into the pending query.
    /// </summary>
    private const string LevelTestSubmissionColumns =
        @"submission_id AS SubmissionId, academy_code AS AcademyCode, submission_code AS SubmissionCode,
          student_name AS StudentName, grade AS Grade, study_period AS StudyPeriod, self_level AS SelfLevel,
          grammar_period AS GrammarPeriod, prev_academy AS PrevAcademy, prev_class AS PrevClass,
          friend_name AS FriendName, start_level AS StartLevel, word_final_level AS WordFinalLevel,
          grammar_final_level AS GrammarFinalLevel, reading_final_level AS ReadingFinalLevel,
          started_at AS StartedAt, completed_at AS CompletedAt";

    /// <summary>이 PC 학원의 코드(DATA_APP_SETTING 'academy_code'). 없으면 빈 글자.</summary>
    public async Task<string> GetAcademyCodeAsync()
    {
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<string?>(
            "SELECT value FROM DATA_APP_SETTING WHERE key = 'academy_code'") ?? "";
    }

    /// <summary>이 PC 학원의 코드를 적는다 — 앱이 시작할 때 활성화 기록에서.</summary>
    public async Task SetAcademyCodeAsync(string academyCode)
    {
        await using var conn = await OpenAsync();
        // Upsert on the key column: the first call inserts and later calls overwrite the stored
        // value, so there is one 'academy_code' row.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_APP_SETTING (key, value) VALUES ('academy_code', @academyCode)
              ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            new { academyCode });
    }

    /// <summary>이 학원에서 같은 접두어로 시작하는 수험 번호가 몇 개 있는가.</summary>
    public async Task<int> GetLevelTestSubmissionSequenceAsync(string academyCode, string basePrefix)
    {
        await using var conn = await OpenAsync();
        // Counts codes equal to the prefix or starting with the prefix plus a hyphen. For prefix
        // AB12 it counts AB12 and AB12-2 but not AB123, because the compared slice is one
        // character longer than the prefix.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*) FROM DATA_LEVELTEST_SUBMISSION
               WHERE academy_code = @academyCode
                 AND (submission_code = @basePrefix OR substr(submission_code, 1, length(@basePrefix) + 1) = @basePrefix || '-')",
            new { academyCode, basePrefix });
    }

    public async Task<long> InsertLevelTestSubmissionHeaderAsync(
        string academyCode, string submissionCode, string studentName, string grade, string studyPeriod,
        string selfLevel, int startLevel, string grammarPeriod, string prevAcademy, string prevClass, string friendName)
    {
        await using var conn = await OpenAsync();
        // started_at uses the round-trip "o" format, whose first ten characters are the date the
        // sweep compares. The returned value is the new submission_id from last_insert_rowid.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_LEVELTEST_SUBMISSION
                    (academy_code, submission_code, student_name, grade, study_period, self_level, start_level,
                     grammar_period, prev_academy, prev_class, friend_name, started_at)
              VALUES (@academyCode, @submissionCode, @studentName, @grade, @studyPeriod, @selfLevel, @startLevel,
                      @grammarPeriod, @prevAcademy, @prevClass, @friendName, @now);
              SELECT last_insert_rowid();",
            new
            {
                academyCode, submissionCode, studentName, grade, studyPeriod, selfLevel, startLevel,
                grammarPeriod, prevAcademy, prevClass, friendName, now = AppClock.Now.ToString("o"),
            });
    }

    /// <summary>
    /// Each of the four update wrappers passes a fixed column name to the shared setter below.
    /// </summary>
    public Task UpdateLevelTestSubmissionWordFinalLevelAsync(long submissionId, int level) =>
        SetLevelTestSubmissionColumnAsync(submissionId, "word_final_level", level);

    public Task UpdateLevelTestSubmissionGrammarFinalLevelAsync(long submissionId, int level) =>
        SetLevelTestSubmissionColumnAsync(submissionId, "grammar_final_level", level);

    public Task UpdateLevelTestSubmissionReadingFinalLevelAsync(long submissionId, int level) =>
        SetLevelTestSubmissionColumnAsync(submissionId, "reading_final_level", level);

    public Task UpdateLevelTestSubmissionCompletedAtAsync(long submissionId, string completedAt) =>
        SetLevelTestSubmissionColumnAsync(submissionId, "completed_at", completedAt);

    private async Task SetLevelTestSubmissionColumnAsync(long submissionId, string column, object value)
    {
        await using var conn = await OpenAsync();
        // The column name goes into the SQL text rather than being bound, so it must be one of the
        // literal names from the wrappers. Only the value is a parameter.
        await conn.ExecuteAsync(
            $"UPDATE DATA_LEVELTEST_SUBMISSION SET {column} = @value WHERE submission_id = @submissionId",
            new { submissionId, value });
    }

    public async Task InsertLevelTestLogAsync(
        long submissionId, string phase, int level, int batchNo, int questionId,
        string studentAnswer, bool isCorrect, int? timeSpentSec)
    {
        await using var conn = await OpenAsync();
        // A null answer is stored as an empty string and the flag as 1 or 0. answered_at is
        // stamped here, not by the caller.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LEVELTEST_LOG
                    (submission_id, phase, level, batch_no, question_id, student_answer, is_correct, time_spent_sec, answered_at)
              VALUES (@submissionId, @phase, @level, @batchNo, @questionId, @studentAnswer, @isCorrect, @timeSpentSec, @now)",
            new
            {
                submissionId, phase, level, batchNo, questionId, studentAnswer = studentAnswer ?? "",
                isCorrect = isCorrect ? 1 : 0, timeSpentSec, now = AppClock.Now.ToString("o"),
            });
    }

    /// <summary>마쳤고 아직 보내지 않은 응시, 오래된 순으로 limit 개까지.</summary>
    public async Task<List<LevelTestSubmissionPending>> GetPendingLevelTestSubmissionsAsync(int limit = 100)
    {
        await using var conn = await OpenAsync();
        // Rows still open (completed_at null) are never returned, however old. The aliased column
        // list lets Dapper fill the model by name.
        var rows = await conn.QueryAsync<LevelTestSubmissionPending>(
            $@"SELECT {LevelTestSubmissionColumns} FROM DATA_LEVELTEST_SUBMISSION
                WHERE completed_at IS NOT NULL AND sync_state = 0
                ORDER BY submission_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task<List<LevelTestLogSendItem>> GetLevelTestLogsBySubmissionIdAsync(long submissionId)
    {
        await using var conn = await OpenAsync();
        // Answers come back in log_id order, the order InsertLevelTestLogAsync wrote them.
        var rows = await conn.QueryAsync<LevelTestLogSendItem>(
            @"SELECT phase AS Phase, level AS Level, batch_no AS BatchNo, question_id AS QuestionId,
                     student_answer AS StudentAnswer, is_correct AS IsCorrect, time_spent_sec AS TimeSpentSec,
                     answered_at AS AnsweredAt
                FROM DATA_LEVELTEST_LOG WHERE submission_id = @submissionId ORDER BY log_id",
            new { submissionId });
        return rows.ToList();
    }

    public async Task MarkLevelTestSubmissionSentAsync(long submissionId)
    {
        await using var conn = await OpenAsync();
        // A sent sitting drops out of the pending query and becomes deletable by the sweep,
        // together with its logs.
        await conn.ExecuteAsync(
            "UPDATE DATA_LEVELTEST_SUBMISSION SET sync_state = 1 WHERE submission_id = @submissionId",
            new { submissionId });
    }

    /// <summary>
    /// 오늘 것이 아닌 응시 행(마쳤는데 못 보낸 행은 남김)과, 보냈거나 응시 행이 없는 답 줄을 지운다.
    /// </summary>
    public async Task<(int rowsDeleted, int logsDeleted)> SweepLevelTestSubmissionsAsync(DateTime now)
    {
        await using var conn = await OpenAsync();
        // Both deletes share one transaction, so rows and logs go together or not at all. The
        // counts are returned only after the commit.
        await using var tx = await conn.BeginTransactionAsync();
        // The day compared is taken from the now argument. A sitting from an earlier day is
        // deleted if it was sent, and also if it was never closed. One that is closed but unsent
        // is kept. Sittings started on that day all stay.
        var rows = await conn.ExecuteAsync(
            @"DELETE FROM DATA_LEVELTEST_SUBMISSION
               WHERE substr(started_at, 1, 10) <> @today
                 AND NOT (completed_at IS NOT NULL AND sync_state = 0)",
            new { today = now.ToString("yyyy-MM-dd") }, tx);
        // Removes logs whose sitting no longer exists, including those just deleted above. It also
        // removes logs of sent sittings, even a sitting from today that itself stays.
        var logs = await conn.ExecuteAsync(
            @"DELETE FROM DATA_LEVELTEST_LOG
               WHERE submission_id NOT IN (SELECT submission_id FROM DATA_LEVELTEST_SUBMISSION)
                  OR submission_id IN (SELECT submission_id FROM DATA_LEVELTEST_SUBMISSION WHERE sync_state = 1)",
            transaction: tx);
        await tx.CommitAsync();
        return (rows, logs);
    }
}

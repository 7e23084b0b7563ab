/*
 * Records when a learning host shows a step and when it leaves it, as rows of DATA_LEARNING_STEP.
 * StartLearningStepAsync inserts the row and returns its log_id. The caller keeps that id and
 * later hands it to EndLearningStepAsync to close the same row.
 */
using Dapper;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>학습 호스트가 적는 단계 기록(DATA_LEARNING_STEP) — 보인 때 한 줄, 떠날 때 끝 시각.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Local timestamp text whose first ten characters are the yyyy-MM-dd date.
    /// </summary>
    static string StepNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    public async Task<long> StartLearningStepAsync(int studentId, string moduleName, int level, int unitNo, int inning, string stepCode, long resultId)
    {
        await using var conn = await OpenAsync();
        // The INSERT and last_insert_rowid run as one batch on the same connection, so the scalar
        // is the log_id of the row just added.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_LEARNING_STEP (student_id, module_name, level, unit_no, inning, step_code, started_at, result_id)
              VALUES (@studentId, @moduleName, @level, @unitNo, @inning, @stepCode, @now, @resultId);
              SELECT last_insert_rowid();",
            new { studentId, moduleName, level, unitNo, inning, stepCode, resultId, now = StepNow() });
    }

    public async Task EndLearningStepAsync(long logId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // durationSec comes from the caller and is not worked out from started_at. Setting
        // sync_state to 0 queues the closed row for sending. An unknown logId updates nothing.
        await conn.ExecuteAsync(
            "UPDATE DATA_LEARNING_STEP SET ended_at = @now, duration_sec = @durationSec, sync_state = 0 WHERE log_id = @logId",
            new { logId, durationSec, now = StepNow() });
    }
}

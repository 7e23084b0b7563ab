/*
 * Holds the class's shared state: the database path, schema creation and the connection opener
 * used by every query in the partial files. It also reads and clears the DATA_LEARNING_STEP rows
 * attached to one result.
 */
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>이 PC의 학습 기록 DB(selmelin_data.db). 결과를 쌓아 두었다가 서버로 보낸다.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// The default constructor uses selmelin_data.db in the application data folder.
    /// </summary>
    public DataDatabaseService() : this(Path.Combine(AppConfig.AppDataFolder, "selmelin_data.db")) { }

    public DataDatabaseService(string dbPath) => DbPath = dbPath;

    public string DbPath { get; }

    /// <summary>DB 파일이 없으면 만들고, 없는 테이블을 스키마(Schema/Data)대로 짓는다.</summary>
    public Task InitializeAsync() => LocalSchema.CreateAsync(DbPath, "Data");

    /// <summary>
    /// Each query method calls this and disposes its own connection.
    /// </summary>
    protected Task<SqliteConnection> OpenAsync() => LocalSchema.OpenAsync(DbPath);

    /// <summary>한 세션(모듈·결과)에 딸린, 아직 안 보낸 학습 스텝.</summary>
    public async Task<List<LearningStepPending>> GetLearningStepsForSyncAsync(string moduleName, long resultId)
    {
        await using var conn = await OpenAsync();
        // Only unsent steps for this module and result are returned, in insertion order.
        var rows = await conn.QueryAsync<LearningStepPending>(
            @"SELECT log_id AS LogId, student_id AS StudentId, module_name AS ModuleName, level AS Level,
                     unit_no AS UnitNo, inning AS Inning, step_code AS StepCode, started_at AS StartedAt,
                     ended_at AS EndedAt, duration_sec AS DurationSec, result_id AS ResultId
                FROM DATA_LEARNING_STEP
               WHERE module_name = @moduleName AND result_id = @resultId AND sync_state = 0
               ORDER BY log_id",
            new { moduleName, resultId });
        return rows.ToList();
    }

    public async Task MarkLearningStepsSentAsync(string moduleName, long resultId)
    {
        await using var conn = await OpenAsync();
        // Clears only rows still at 0 that belong to this module and result.
        await conn.ExecuteAsync(
            "UPDATE DATA_LEARNING_STEP SET sync_state = 1 WHERE module_name = @moduleName AND result_id = @resultId AND sync_state = 0",
            new { moduleName, resultId });
    }
}

/*
 * Checks that DataDatabaseService builds its database from schema in a folder that does not exist
 * yet and reopens the file without losing rows. It also checks that learning steps are filtered
 * and marked as sent by module and result id.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.Common;

public sealed class LocalDatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-data-").FullName;

    /// <summary>
    /// Pooled connections keep the database file open, so the pools are cleared before the folder
    /// is deleted.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Data_database_is_created_from_schema_in_empty_folder_and_opens_again()
    {
        // The sub folder does not exist yet; InitializeAsync has to create it along with the file.
        var path = Path.Combine(_dir, "sub", "selmelin_data.db");
        await new DataDatabaseService(path).InitializeAsync();
        using (var conn = new SqliteConnection($"Data Source={path}"))
            conn.Execute("""
                INSERT INTO DATA_LEARNING_STEP (student_id, module_name, step_code, result_id) VALUES
                    (7, 'WORD', 'S1', 5), (7, 'WORD', 'S2', 5), (7, 'GRAMMAR', 'S1', 5), (7, 'WORD', 'S1', 6);
                """);

        // A second instance over the same file shows that initialization leaves existing rows in
        // place.
        var db = new DataDatabaseService(path);
        await db.InitializeAsync();
        var steps = await db.GetLearningStepsForSyncAsync("WORD", 5);
        // WORD with result 5 gives only S1 and S2; the GRAMMAR row and the row with result 6 fall
        // outside.
        Assert.Equal(new[] { "S1", "S2" }, steps.Select(s => s.StepCode));
        Assert.All(steps, s => Assert.Equal(7, s.StudentId));

        // Marking is scoped the same way, so the GRAMMAR row and the result 6 row stay pending.
        await db.MarkLearningStepsSentAsync("WORD", 5);
        Assert.Empty(await db.GetLearningStepsForSyncAsync("WORD", 5));
        Assert.Single(await db.GetLearningStepsForSyncAsync("GRAMMAR", 5));
        Assert.Single(await db.GetLearningStepsForSyncAsync("WORD", 6));
    }
}

using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.History;

public class HistoryTests
{
    [Fact]
    public async Task Local_history_holds_the_finished_results_of_the_period_newest_first()
    {
        var path = Path.Combine(Path.GetTempPath(), $"history-{Guid.NewGuid():N}.db");
        await new DataDatabaseService(path).InitializeAsync();
        await using (var conn = new SqliteConnection($"Data Source={path}"))
        {
            await conn.ExecuteAsync(@"
                INSERT INTO DATA_EXTRA_STUDY (result_uid) VALUES ('g2');
                INSERT INTO DATA_GRAMMAR_RESULT (result_id, result_uid, student_id, unit_no, inning, score_final, completed_at) VALUES
                    (1, 'g1', 7, 3, 1, 85, '2025-03-04 10:00:00'),
                    (2, 'g2', 7, 3, 2, 90, '2025-03-31 18:30:00'),
                    (3, 'g3', 7, 4, 1, 0, ''),
                    (4, 'g4', 8, 3, 1, 70, '2025-03-05 10:00:00'),
                    (5, 'g5', 7, 5, 1, 60, '2025-04-01 09:00:00');
                INSERT INTO DATA_LIBRARY_RESULT (result_id, student_id, book_id, completed_at) VALUES (9, 7, 7001, '2025-03-10 08:00:00');
                INSERT INTO DATA_MOCKTEST_RESULT (result_id, student_id, level_no, day_no, test_score, completed_at) VALUES (6, 7, 2, 12, 72, '2025-03-20 08:00:00');
                INSERT INTO DATA_PHONICS_FINALTEST_RESULT (result_id, student_id, course_id, write_score, completed_at) VALUES (8, 7, 2, 95, '2025-03-15 08:00:00');");
        }
        SqliteConnection.ClearAllPools();

        var rows = await new DataDatabaseService(path).GetHistoryEntriesAsync(7, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));

        Assert.Equal(new[] { ("GRAMMAR", 2L, 3, 90, true), ("MOCKTEST", 6L, 12, 72, false), ("PHONICS_TEST", 8L, 2, 95, false),
                ("LIBRARY", 9L, 7001, -1, false), ("GRAMMAR", 1L, 3, 85, false) },
            rows.Select(r => (r.ModuleName, r.ResultId, r.UnitNo, r.Score ?? -1, r.IsExtra)));
        Assert.Equal(2, rows[0].Inning);
        File.Delete(path);
    }
}

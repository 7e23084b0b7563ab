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
        await using (var conn = new SqliteConnection($"Data Source={path}"))
        {
            await conn.ExecuteAsync(@"
                CREATE TABLE DATA_EXTRA_STUDY (result_uid TEXT PRIMARY KEY);
                CREATE TABLE DATA_GRAMMAR_RESULT (result_id INTEGER PRIMARY KEY, result_uid TEXT, student_id INTEGER,
                    unit_no INTEGER, inning INTEGER, score INTEGER, completed_at TEXT NOT NULL DEFAULT '');
                CREATE TABLE DATA_LIBRARY_RESULT (result_id INTEGER PRIMARY KEY, student_id INTEGER, book_id INTEGER, completed_at TEXT);
                INSERT INTO DATA_EXTRA_STUDY VALUES ('g2');
                INSERT INTO DATA_GRAMMAR_RESULT VALUES
                    (1, 'g1', 7, 3, 1, 85, '2025-03-04 10:00:00'),
                    (2, 'g2', 7, 3, 2, 90, '2025-03-31 18:30:00'),
                    (3, 'g3', 7, 4, 1, NULL, ''),
                    (4, 'g4', 8, 3, 1, 70, '2025-03-05 10:00:00'),
                    (5, 'g5', 7, 5, 1, 60, '2025-04-01 09:00:00');
                INSERT INTO DATA_LIBRARY_RESULT VALUES (9, 7, 7001, '2025-03-10 08:00:00');");
        }
        SqliteConnection.ClearAllPools();

        var rows = await new DataDatabaseService(path).GetHistoryEntriesAsync(7, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));

        Assert.Equal(new[] { ("GRAMMAR", 2L, 3, 90, true), ("LIBRARY", 9L, 7001, -1, false), ("GRAMMAR", 1L, 3, 85, false) },
            rows.Select(r => (r.ModuleName, r.ResultId, r.UnitNo, r.Score ?? -1, r.IsExtra)));
        Assert.Equal(2, rows[0].Inning);
        File.Delete(path);
    }

    [Theory]
    [InlineData("2024-02-28", "2024-02-29")]
    [InlineData("2024-12-31", "2025-01-01")]
    [InlineData("", "")]   // no date given: nothing to move
    public void Answers_open_the_day_after(string given, string opens) =>
        Assert.Equal(opens, HomeworkCheckRule.AddDays(given, 1));
}

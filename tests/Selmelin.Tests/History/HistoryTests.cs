using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Library.Services;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Shared.Academy;
using Selmelin.Tests.AppHost;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.History;

public class HistoryTests
{
    [Fact]
    public async Task Local_history_holds_the_finished_results_of_the_period_newest_first()
    {
        // A GUID-named file keeps runs apart, and InitializeAsync on the new file creates the
        // tables that the inserts below write to.
        var path = Path.Combine(Path.GetTempPath(), $"history-{Guid.NewGuid():N}.db");
        await new DataDatabaseService(path).InitializeAsync();
        await using (var conn = new SqliteConnection($"Data Source={path}"))
        {
            // Three grammar rows are meant to be left out: g3 has an empty completed_at, g4
            // belongs to student 8 and g5 finishes after the period. g2 finishes late on the
            // period's last day and must still count, so the end date covers that whole day; g2 is
            // also listed as extra study.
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
                INSERT INTO DATA_PHONICS_FINALTEST_RESULT (result_id, student_id, course_id, write_score, completed_at) VALUES (8, 7, 2, 95, '2025-03-15 08:00:00');
                INSERT INTO DATA_LISTENING_RESULT (result_id, student_id, unit_no, score_final, completed_at) VALUES (10, 7, 2, 88, '2025-03-25 08:00:00');");
        }
        SqliteConnection.ClearAllPools();

        var rows = await new DataDatabaseService(path).GetHistoryEntriesAsync(7, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31));

        // UnitNo comes from each module's own column (day_no for the mock test, course_id for the
        // phonics test, book_id for the library), and Score from score_final, test_score or
        // write_score. The library row has no score, so null is mapped to -1 for the comparison.
        // Rows come newest completion first across all modules.
        Assert.Equal(new[] { ("GRAMMAR", 2L, 3, 90, true), ("LISTENING", 10L, 2, 88, false), ("MOCKTEST", 6L, 12, 72, false), ("PHONICS_TEST", 8L, 2, 95, false),
                ("LIBRARY", 9L, 7001, -1, false), ("GRAMMAR", 1L, 3, 85, false) },
            rows.Select(r => (r.ModuleName, r.ResultId, r.UnitNo, r.Score ?? -1, r.IsExtra)));
        // The inning of the leading grammar row (g2) is carried through as well.
        Assert.Equal(2, rows[0].Inning);
        File.Delete(path);
    }

    [Fact]
    public async Task Server_history_gives_mock_test_book_and_phonics_final_cards_as_the_client_reads_them()
    {
        const int student = 9301;
        var dir = Directory.CreateTempSubdirectory("selmelin-history-").FullName;
        var db = new DataDatabaseService(Path.Combine(dir, "data.db"));
        await db.InitializeAsync();
        // The 4 passed to StartRowAsync comes back on the server card as the unit number checked
        // below.
        var mock = new LibraryMockResultStore(db) { Level = 3 };
        var day = await mock.StartRowAsync(student, 4, 1);
        await db.SaveMocktestTestAsync(day, student, 80, 5, 4, 300, []);
        await mock.CompleteAsync(day, 600, new ResultBody { Score = 80 });
        // The book row is opened and completed in one line, and its server card is expected to
        // carry no score.
        await db.CompleteLibraryBookAsync(await db.OpenLibraryBookAsync(student, 7001, 1, 1, null), 125);
        var final = await db.StartPhonicsFinalTestAsync(student, 2);
        // A single answer is logged as correct before the final test is completed, and the server
        // card for course 2 reads 100.
        await db.InsertPhonicsFinalTestLogAsync(final, student, 503, 1, "cloze", "pig", "pig", null, true);
        await db.CompletePhonicsFinalTestAsync(final);
        var session = new SessionService();
        session.Login("S9301", "student", new StudentInfo { StudentId = student });
        var api = Central.Api();
        var recordings = new PhonicsFinalTestRecordingStore(new FileRecordingStore(Path.Combine(dir, "rec")));

        await new ResultLoop([new LibraryMockResultOutbox(db), new LibraryResultOutbox(db), new PhonicsFinalOutbox(db, recordings)],
            [], api, session, Central.Log).SyncNowAsync();
        // The server history is asked for today only, by AppClock, so the results just written
        // must fall on that day.
        var cards = (await new StudentRecordApiClient(api).GetHistoryAsync(student, AppClock.TodayDate, AppClock.TodayDate))!
            .Select(c => (c.ModuleName, c.UnitNo, c.Score)).ToList();

        Assert.Contains(("MOCKTEST", 4, (int?)80), cards);
        Assert.Contains(("LIBRARY", 7001, (int?)null), cards);
        Assert.Contains(("PHONICS_TEST", 2, (int?)100), cards);
        // Pooled connections are released before the folder is deleted, because an open pooled
        // connection can keep the data file from being removed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, recursive: true);
    }
}

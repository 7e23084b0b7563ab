/*
 * Exercises the VocaPhonics flow against a real SQLite file in a temporary folder made for each
 * test instance. VocaPhonicsResultStore starts, steps and completes a result row, which writes
 * answer logs and moves the student's location. VocaPhonicsScheduleService builds today's plan
 * from served content, and VocaPhonicsResultOutbox packages a completed row and its recordings as
 * one letter. Every database comes from DbAsync, which initializes it before returning, and every
 * store comes from a session logged in as student 7. A theory pins the shadow scorer's score and
 * verdict for a handful of heard strings.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.Shared.Academy;
using Selmelin.Tests.Content;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.VocaPhonics;

public sealed class VocaPhonicsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and data.db.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-vocaphonics-").FullName;
    /// <summary>
    /// The last argument is 7, the same number every test uses as the student id.
    /// </summary>
    private static readonly SyncRound Round = new(10, false, 7);

    public void Dispose()
    {
        // Pooled connections can keep data.db open, so the pools are cleared first to let the
        // recursive delete remove the file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<DataDatabaseService> DbAsync()
    {
        var db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        await db.InitializeAsync();
        return db;
    }

    /// <summary>
    /// The store takes the student from this session, which is why every call in these tests uses
    /// 7.
    /// </summary>
    private static VocaPhonicsResultStore Store(DataDatabaseService db)
    {
        var session = new SessionService();
        session.Login("s7", "student", new StudentInfo { StudentId = 7 });
        return new VocaPhonicsResultStore(db, session);
    }

    [Fact]
    public async Task Unit_started_stepped_and_completed_saves_the_answers_and_moves_the_location()
    {
        var db = await DbAsync();
        // Seeds the location at unit 3, so completing unit 3 can be seen moving it to 4.
        await db.UpdateVocaPhonicsLocAsync(7, 1, 3, false, 0);
        var store = Store(db);
        // Set to 2 to match the two answers assigned before completion.
        store.WordCount = 2;

        var id = await store.StartRowAsync(7, 3, 1);
        await store.MarkStepAsync(id, 1);
        // After step 1 the row is still open, and it reads back as inning 1 with step 1.
        Assert.Equal(new IncompleteRow(id, 1, 1), await store.FindIncompleteAsync(7, 3));

        // The last field of each tuple is what comes back as GradingSource on the stored logs.
        store.Answers = [(11, "cat", true, "cat", "WHISPER"), (12, "dog", false, "", "NO_AUDIO")];
        await store.CompleteAsync(id, 80, new ResultBody { Score = 20 });
        // Once completed, the row is no longer found as incomplete and counts as completed inning
        // 1 for today.
        Assert.Null(await store.FindIncompleteAsync(7, 3));
        Assert.Equal(1, await store.MaxCompletedInningAsync(7, 3));
        Assert.Contains(3L, await db.GetVocaPhonicsUnitIdsCompletedTodayAsync(7));

        var loc = await db.GetVocaPhonicsLocAsync(7);
        // Unit 3 has moved to 4, and with a daily quota of 1 that single advance finishes today's
        // work.
        Assert.Equal(4, loc.UnitId);
        Assert.True(TodayQuota.IsFinished("VOCAPHONICS", 1, loc.LastStudiedDate, loc.LastAdvance, AppClock.Today));
        var logs = await db.GetVocaPhonicsLogsForSyncAsync(id);
        Assert.Equal(["WHISPER", "NO_AUDIO"], logs.Select(l => l.GradingSource));
        // Every stored log gets a non-empty answer time, even the one graded NO_AUDIO.
        Assert.All(logs, l => Assert.NotEqual("", l.AnsweredAt));
    }

    [Fact]
    public async Task New_students_first_unit_opens_on_the_served_content_and_its_test_moves_the_location()
    {
        var db = await DbAsync();
        var schedule = new VocaPhonicsScheduleService(ServedContent.Service(_dir), db, null!);
        // A student with no saved location gets exactly one unit in today's plan.
        var unit = Assert.Single((await schedule.GetTodayPlanAsync(7))!.Units);
        var store = Store(db);
        store.WordCount = unit.Words.Count;

        var id = await store.StartRowAsync(7, (int)unit.UnitId, 1);
        foreach (var step in new[] { 1, 2, 3 })
            await store.MarkStepAsync(id, step);
        // Every word is answered correctly with its own text, so the completion is a full pass.
        store.Answers = unit.Words.Select(w => (w.WordId, w.Word, true, w.Word, (string?)"WHISPER")).ToList();
        await store.CompleteAsync(id, 90, new ResultBody { Score = 20 * unit.Words.Count });

        // The first served unit is unit 1 with five words, and each word carries a meaning and an
        // audio URL.
        Assert.Equal((1, 5), (unit.UnitNo, unit.Words.Count));
        Assert.All(unit.Words, w => Assert.False(string.IsNullOrEmpty(w.Meaning) || string.IsNullOrEmpty(w.AudioUrl)));
        Assert.Equal(2, (await db.GetVocaPhonicsLocAsync(7)).UnitId);
        // After the move to unit 2, asking for today's plan again gives a restudy plan.
        Assert.True((await schedule.GetTodayPlanAsync(7))!.IsRestudy);
    }

    [Fact]
    public async Task Completed_unit_goes_out_as_one_letter_with_its_recording_then_is_not_taken_again()
    {
        var db = await DbAsync();
        var recordings = new VocaPhonicsRecordingStore(new FileRecordingStore(Path.Combine(_dir, "rec")));
        var outbox = new VocaPhonicsResultOutbox(db, recordings);
        var store = Store(db);
        store.WordCount = 1;

        var id = await store.StartRowAsync(7, 5, 1);
        store.Answers = [(21, "pig", false, "big", "WHISPER")];
        await store.CompleteAsync(id, 30, new ResultBody { Score = 0 });
        // Writes a machine score of 67 and a PASS verdict onto word 21's log after the row is
        // already complete.
        await db.UpdateVocaPhonicsLogMachineAsync(id, 21, 67, "PASS", VocaPhonicsShadowScorer.RecognizerVersion, "");
        // Saves three bytes as the recording for student 7, this row and word 21.
        recordings.Save(7, id, 21, [1, 2, 3]);

        // The letter is keyed by the row's result UID, carries the machine score in its first log,
        // and attaches the recording tagged with wordId "21".
        var letter = Assert.Single(await outbox.TakeAsync(Round));
        var log = JsonSerializer.SerializeToElement(letter.Body).GetProperty("logs")[0];
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        Assert.True(letter.Head.IsCompleted);
        Assert.Equal(67, log.GetProperty("machineScore").GetInt32());
        Assert.Equal("21", Assert.Single(letter.Attachments).Fields["wordId"]);
        // While the letter is still pending, its recording is not counted as a leftover.
        Assert.Empty(await outbox.LeftoverAttachmentsAsync());

        // After acceptance the row is not taken again, and its recording now shows up as a
        // leftover.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(Round));
        Assert.Single(await outbox.LeftoverAttachmentsAsync());
    }

    [Fact]
    public async Task Stamped_course_move_is_read_as_target_level_and_unit_and_a_jump_clears_it()
    {
        var db = await DbAsync();
        await db.UpdateVocaPhonicsLocAsync(7, 1, 5, false, 0);
        // Writes current_level 2 and pending_level_move 1 straight onto the student's VOCAPHONICS
        // location row, bypassing the service methods.
        await using (var conn = new SqliteConnection($"Data Source={Path.Combine(_dir, "data.db")}"))
            await conn.ExecuteAsync(
                "UPDATE DATA_USER_LOC SET current_level = 2, pending_level_move = 1 WHERE student_id = 7 AND module_name = 'VOCAPHONICS'");

        // The stamp reads back as level 2, reset type 1 and the unit 5 seeded above.
        Assert.Equal((2, 1, 5), await db.GetModuleLevelResetAsync(7, "VOCAPHONICS"));
        // Jumping to level 2, unit 22 rewrites the location and sets the reset type back to 0.
        await db.ApplyModuleLevelJumpAsync(7, "VOCAPHONICS", 2, 22);
        var loc = await db.GetVocaPhonicsLocAsync(7);
        Assert.Equal((2, 22), (loc.Level, loc.UnitId));
        Assert.Equal(0, (await db.GetModuleLevelResetAsync(7, "VOCAPHONICS"))!.Value.ResetType);
    }

    [Theory]
    [InlineData("Cat.", 100, "PASS")]
    [InlineData("cap", 67, "PASS")]
    [InlineData("kat", 100, "PASS")]
    [InlineData("dog", 0, "FAIL")]
    [InlineData("", 0, "NO_ATTEMPT")]
    public void Shadow_score_is_the_spelling_score_of_what_was_heard_against_the_word_or_an_alias(string heard, int score, string verdict)
    {
        // Against "cat" with alias "kat": "Cat." matches despite case and the period, "cap"
        // differs in one of three letters and still passes with 67, the alias scores 100, "dog"
        // fails and empty input is NO_ATTEMPT.
        var v = VocaPhonicsShadowScorer.Score(heard, "cat", ["kat"]);
        Assert.Equal((score, verdict), (v.Score, v.Verdict));
    }
}

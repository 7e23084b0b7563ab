/*
 * Runs the speaking lesson against a throwaway SQLite data database. SpeakingResultStore starts,
 * steps and completes a result row. SpeakingSessionService turns self-graded exam results into
 * per-sentence mastery and a score. SpeakingResultOutbox packs a completed row and its saved
 * recordings into one outgoing letter. Each test calls InitializeAsync on its own database before
 * seeding or reading. The pure score, mastery, review-gap and review-only rules are checked as
 * tables of inputs against expected outputs.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Learning.Speaking.ViewModels.Phases;
using Selmelin.Tests.Content;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Speaking;

public sealed class SpeakingLessonTests : IDisposable
{
    /// <summary>
    /// Student id used for the login, the seeded location and every row in these tests.
    /// </summary>
    private const int Student = 9;
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-speaking-").FullName;
    private readonly DataDatabaseService _db;
    private readonly SpeakingSessionService _speaking;
    private readonly SpeakingRecordingStore _recordings;
    private readonly SessionService _session = new();

    public SpeakingLessonTests()
    {
        _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        // This content service reads from the test folder, while the level-1 test uses
        // ServedContent instead.
        _speaking = new SpeakingSessionService(_db, new ContentDatabaseService(new LogService(_dir)));
        // Recordings are written as files under rec in the test folder, which Dispose removes.
        _recordings = new SpeakingRecordingStore(new FileRecordingStore(Path.Combine(_dir, "rec")));
        // The store built later takes _session, so the login must happen here, before any test
        // runs.
        _session.Login("S9", "STUDENT", new StudentInfo { StudentId = Student });
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open; clearing the pools first lets
        // the folder delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Only self-grade 2 counts as correct, and the English text is derived from the id, so
    /// Result(11, 2) is a correct "s11".
    /// </summary>
    private static SpeakingExamResult Result(int sentenceId, int grade)
        => new() { Sentence = new SpeakingSentence { SentenceId = sentenceId, SentenceEn = $"s{sentenceId}" }, SelfGrade = grade, IsCorrect = grade == 2 };

    [Fact]
    public async Task Lesson_row_is_started_stepped_completed_and_sent_as_one_letter_with_its_recording()
    {
        // Creates the tables, which the raw insert below needs.
        await _db.InitializeAsync();
        // Seeds the speaking place as level 2, unit 5; GetSpeakingProgressAsync later reads unit 5
        // and level 2 back from here.
        using (var conn = new SqliteConnection($"Data Source={_db.DbPath}"))
            conn.Execute("INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit) VALUES (@Student, 'SPEAKING', 2, 5)", new { Student });
        var store = new SpeakingResultStore(_db, _session) { Level = 2, ResumeStep = 2 };
        var outbox = new SpeakingResultOutbox(_db, _recordings);

        // Starts inning 1 of unit 5 and returns the row id that every later store, database and
        // outbox call uses.
        var id = await store.StartRowAsync(Student, 5, 1);
        await store.MarkStepAsync(id, 2);
        await _db.MarkSpeakingStepPassedAsync(id, 1);
        // After the step mark and step 1 being passed, the open row reports inning 1 and step 1.
        Assert.Equal(new IncompleteRow(id, 1, 1), await store.FindIncompleteAsync(Student, 5));
        Assert.Equal((5, 2, 2), await _db.GetSpeakingProgressAsync(Student));

        var session = new SpeakingSession { SessionUnitNo = 5, NewSentences = { Result(11, 2).Sentence, Result(12, 0).Sentence } };
        // Persists by default. Sentence 11 (grade 2) gains mastery, while sentence 12 (grade 0)
        // does not.
        var outcomes = await _speaking.ApplyExamStatusAsync(Student, 5, [Result(11, 2), Result(12, 0)]);
        var summary = await _speaking.SaveExamStageAsync(Student, id, session, [], outcomes);
        // One correct out of two gives CalcScore(1, 2) = 50.
        Assert.Equal((50, 1, 2), (summary.Score, summary.CorrectCount, summary.TotalCount));
        var statuses = await _db.GetSpeakingStatusBatchAsync(Student, [11, 12]);
        // From 0, one correct answer gives count 1 and mastery 20, and schedules the next review
        // at unit 6 for unit 5.
        Assert.Equal((1, 20, 6), (statuses[11].Count, statuses[11].MasteryPercent, statuses[11].NextReviewUnitNo));
        Assert.Equal(0, statuses[12].MasteryPercent);
        // The recording is tied to the row and sentence 11 before completion and comes back as the
        // letter's single attachment.
        _recordings.Save(Student, id, 11, [1, 2, 3]);
        // The 90 passed here reappears as durationSec in the letter body.
        await store.CompleteAsync(id, 90, new ResultBody { Score = 50 });

        // Completion closes the row: nothing is left open, inning 1 becomes the highest completed,
        // and the unit counts as done today.
        Assert.Null(await store.FindIncompleteAsync(Student, 5));
        Assert.Equal(1, await store.MaxCompletedInningAsync(Student, 5));
        Assert.True(await _db.IsSpeakingUnitCompletedTodayAsync(Student, 5));

        // Exactly one letter is taken, keyed by the row's result uid.
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        Assert.Equal((true, 50, 1, 2), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal((10, 90, 4), (body.GetProperty("step1Count").GetInt32(), body.GetProperty("durationSec").GetInt32(), body.GetProperty("logs").GetArrayLength()));
        Assert.Equal("11", Assert.Single(letter.Attachments).Fields["sentenceId"]);

        // Once the letter is accepted, the row is not taken again, but its recording still shows
        // as a leftover attachment.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        Assert.Single(await outbox.LeftoverAttachmentsAsync());
    }

    [Fact]
    public async Task First_unit_of_level_1_opens_on_the_served_content_and_its_exam_completes_it()
    {
        await _db.InitializeAsync();
        using (var conn = new SqliteConnection($"Data Source={_db.DbPath}"))
            conn.Execute("INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit) VALUES (@Student, 'SPEAKING', 1, 1)", new { Student });
        // Served content replaces the content service built in the constructor.
        var speaking = new SpeakingSessionService(_db, ServedContent.Service(_dir));
        var session = await speaking.LoadSessionAsync(Student, 1);
        var store = new SpeakingResultStore(_db, _session) { Level = 1 };

        var id = await store.StartRowAsync(Student, 1, 1);
        var outcomes = await speaking.ApplyExamStatusAsync(Student, 1,
            session.NewSentences.Select(s => new SpeakingExamResult { Sentence = s, SelfGrade = 2, IsCorrect = true }).ToList());
        var summary = await speaking.SaveExamStageAsync(Student, id, session, [], outcomes);
        await store.CompleteAsync(id, 120, new ResultBody { Score = summary.Score });

        // Level 1 has 2 units; unit 1 serves 3 new sentences, each with Korean text and a video
        // clip.
        Assert.Equal((2, 3), (session.TotalUnitsInLevel, session.NewSentences.Count));
        Assert.All(session.NewSentences, s => Assert.False(string.IsNullOrEmpty(s.SentenceKo) || string.IsNullOrEmpty(s.VideoClipUrl)));
        // Three correct out of three scores 100.
        Assert.Equal((100, 3), (summary.Score, summary.TotalCount));
        Assert.True(await _db.IsSpeakingUnitCompletedTodayAsync(Student, 1));
    }

    [Fact]
    public async Task Refused_letter_is_not_taken_again_and_an_empty_exam_changes_nothing()
    {
        await _db.InitializeAsync();
        var outbox = new SpeakingResultOutbox(_db, _recordings);
        // The row is only started, yet the outbox still takes it as a letter.
        await new SpeakingResultStore(_db, _session).StartRowAsync(Student, 1, 1);

        // Rejecting the letter keeps the next TakeAsync from returning it.
        await outbox.RejectedAsync(Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, Student))));

        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        // An empty exam yields no outcomes and leaves the mastery stats at (0, 0).
        Assert.Empty(await _speaking.ApplyExamStatusAsync(Student, 1, []));
        Assert.Equal((0, 0), await _db.GetSpeakingMasteryStatsAsync(Student));
    }

    [Fact]
    public async Task Preview_reports_the_mastery_it_would_reach_and_writes_nothing()
    {
        await _db.InitializeAsync();

        // With persist: false, the outcome is computed but nothing is written.
        var outcome = Assert.Single(await _speaking.ApplyExamStatusAsync(Student, 5, [Result(11, 2)], persist: false));

        // Grade 2 moves mastery from 0 to 20 and counts as a grade upgrade.
        Assert.Equal((0, 20, true), (outcome.BeforeMastery, outcome.AfterMastery, outcome.GradeUpgraded));
        Assert.Empty(await _db.GetSpeakingStatusBatchAsync(Student, [11]));
    }

    /// <summary>
    /// CalcScore cases: 1/8 = 12.5 becomes 13, 2/3 = 66.67 becomes 67, and a total of 0 gives 0
    /// rather than a division error.
    /// </summary>
    [Theory]
    [InlineData(1, 8, 13)]
    [InlineData(2, 3, 67)]
    [InlineData(0, 0, 0)]
    public void Score_rounds_half_away_and_an_empty_exam_scores_zero(int correct, int total, int score)
        => Assert.Equal(score, SpeakingSessionService.CalcScore(correct, total));

    /// <summary>
    /// NextMastery cases: grade 2 lifts 95 only to the 100 cap, grade 1 lifts 70 to 80, grade 0
    /// takes 5 to 0, and the out-of-range grade 9 lowers 40 to 30. GradeIndexOf puts 100 and 80 in
    /// band 4, 30 in band 1 and 0 in band 0.
    /// </summary>
    [Theory]
    [InlineData(95, 2, 100, 4)]
    [InlineData(70, 1, 80, 4)]
    [InlineData(5, 0, 0, 0)]
    [InlineData(40, 9, 30, 1)]
    public void Mastery_moves_by_self_grade_within_0_to_100(int before, int grade, int after, int band)
    {
        Assert.Equal(after, SpeakingSessionService.NextMastery(before, grade));
        Assert.Equal(band, SpeakingSessionService.GradeIndexOf(after));
    }

    /// <summary>
    /// The gap between reviews widens with the count, from 2 at count 3 to 8 at count 6, and at
    /// count 7 it is 60 and the sentence has graduated.
    /// </summary>
    [Theory]
    [InlineData(3, 2, false)]
    [InlineData(6, 8, false)]
    [InlineData(7, 60, true)]
    public void Review_gap_grows_with_count_until_graduation(int count, int offset, bool graduated)
    {
        Assert.Equal(offset, SpeakingSessionService.ReviewOffset(count));
        Assert.Equal(graduated, SpeakingSessionService.IsGraduated(count));
    }

    /// <summary>
    /// Unit 30 of 30 is still a lesson day; unit 31 of 30 is review-only, both through the static
    /// helper and through the session property.
    /// </summary>
    [Fact]
    public void Day_past_the_last_unit_is_review_only()
    {
        Assert.False(SpeakingSessionService.IsReviewOnlyDay(30, 30));
        Assert.True(new SpeakingSession { SessionUnitNo = 31, TotalUnitsInLevel = 30 }.IsReviewOnlyDay);
    }
}

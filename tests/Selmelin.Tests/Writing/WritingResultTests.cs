/*
 * Runs the writing round on two SQLite files in a temporary folder for each test: a data database
 * for results, progress and logs, and a learned database that the Kit's ScoringService reads.
 * RunTestAsync drives step 4 as the lesson does, typing each answer into
 * WritingStep4_TestViewModel and submitting it. The tests then read back the stored result row,
 * complete it through WritingResultStore and take it from WritingResultOutbox as a letter. Each
 * test must initialize _db itself, while RunTestAsync initializes _learned on every call.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Writing.Services;
using Selmelin.Learning.Writing.ViewModels.Phases;
using Selmelin.Tests.Content;
using Selmelin.Tests.Points;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Tests.Writing;

/// <summary>The writing round on a SQLite file; step 4 asks the stand-in server (127.0.0.1:5080) for the server's best.</summary>
public sealed class WritingResultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-writing-").FullName;
    private readonly DataDatabaseService _db;
    private readonly LearnedDatabaseService _learned;

    /// <summary>
    /// The constructor only builds the services; no file work happens until a test calls
    /// InitializeAsync.
    /// </summary>
    public WritingResultTests()
    {
        _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        _learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Every test in this class records its results against this unit, 9012.
    /// </summary>
    private static readonly WritingUnit Unit = new() { UnitId = 9012, CourseId = 3, UnitNo = 12, UnitTitle = "Tall" };

    /// <summary>
    /// Question 1 has two accepted lines that differ only by "very", and question 2 has one, so
    /// every run types exactly two answers.
    /// </summary>
    private static readonly List<WritingSentenceLine> Sentences =
    [
        new() { SentenceId = 1, QueNo = 1, LineNo = 1, KorText = "그는 키가 크다.", EngText = "He is [tall]." },
        new() { SentenceId = 2, QueNo = 1, LineNo = 2, KorText = "그는 키가 크다.", EngText = "He is very [tall]." },
        new() { SentenceId = 3, QueNo = 2, LineNo = 1, KorText = "나는 사과를 좋아한다.", EngText = "I like apples." },
    ];

    /// <summary>Step 4 as the lesson runs it: the Kit's grader, the answers typed, then the stored result.</summary>
    private async Task RunTestAsync(long resultId, params string[] answers)
    {
        // This runs on every call, including twice in the retake test, so a second initialization
        // must not fail.
        await _learned.InitializeAsync();
        var vm = new WritingStep4_TestViewModel(new ScoringService(null!, _learned, null!, null!), _db,
            new StudentRecordApiClient(PointVaultTests.StandInApi.Create()));
        var done = false;
        // The view model raises this only after the last answer, so the assertion below proves
        // both answers were taken.
        vm.OnNextRequested = () => done = true;
        // 101 is the same student id the result rows are started under.
        vm.Initialize(Unit, 101, resultId, Sentences, "");
        foreach (var answer in answers)
        {
            vm.UserInput = answer;
            await vm.SubmitAsync();
        }
        Assert.True(done);
    }

    [Fact]
    public async Task Round_is_started_stepped_tested_completed_and_sent_as_one_letter()
    {
        await _db.InitializeAsync();
        var store = new WritingResultStore(_db);
        var outbox = new WritingResultOutbox(_db);

        // Inning 1 is this student's first attempt at the unit.
        var id = await store.StartRowAsync(101, Unit.UnitId, 1);
        foreach (var step in new[] { 1, 2, 3, 4 }) await store.MarkStepAsync(id, step);
        Assert.Equal(new IncompleteRow(id, 1, 3), await store.FindIncompleteAsync(101, Unit.UnitId));

        // A lower-case version of question 1's second line, then a blank answer for question 2.
        await RunTestAsync(id, "he is very tall.", "");
        var row = await _db.GetWritingResultByIdAsync(id);
        // The stored 38 equals (75 + 0) / 2 = 37.5 rounded up, with one of the two answers counted
        // correct.
        Assert.Equal((38, 2, 1), (row!.WriteScoreFinal, row.WriteTotalCount, row.WriteCorrectCount));

        // One speaking result has recognized text and one has null text and false; both come back
        // in the letter's SpeakingLogs.
        await _db.InsertWritingLogSpeakingAsync(id, 101, [new WritingPatternSpeakingResult(0, 7, "I like apples", true), new(1, 8, null, false)]);
        await store.CompleteAsync(id, 300, ResultBody.None);
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, Unit.UnitId));
        Assert.True(await _db.IsWritingUnitCompletedTodayAsync(101, Unit.UnitId));

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        // The letter head carries the completed flag and the same score and counts as the stored
        // row.
        Assert.Equal((true, 38, 1, 2), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        // The log sources appear in answer order, and the first answer's 75 is the per-answer
        // score behind the 38.
        Assert.Equal(["ORIGIN", "GPT"], body.GetProperty("Logs").EnumerateArray().Select(l => l.GetProperty("GradingSource").GetString()));
        Assert.Equal(75, body.GetProperty("Logs")[0].GetProperty("Score").GetInt32());
        Assert.Equal(2, body.GetProperty("SpeakingLogs").GetArrayLength());

        // An accepted letter is not taken in the next round.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Lesson_for_a_new_student_opens_on_the_served_content_and_its_test_takes_a_reference_line_and_a_synonym()
    {
        await _db.InitializeAsync();
        await _learned.InitializeAsync();
        var content = ServedContent.Service(_dir);
        // A student with no history starts at the unit this range points to, and the served
        // content must hold that unit's course name and speaking patterns.
        var (unitId, _) = await _db.GetUnitRangeToStudyAsync(101, "WRITING");
        var unit = (await content.GetWritingUnitByIdAsync(unitId))!;
        Assert.NotNull(await content.GetWritingCourseNameAsync(unit.CourseId));
        Assert.NotEmpty(await content.GetWritingPatternSpeakingByUnitAsync(unitId));

        var words = await content.GetWritingWordsByUnitIdAsync(unitId);
        var voca = new WritingStep1_VocaViewModel(words, unit, 101, _db, new Dictionary<int, string>());
        var vocaDone = false;
        voca.OnNextRequested = () => vocaDone = true;
        await voca.InitializeAsync();
        // Each word is typed exactly, so step 1 finishes without a miss.
        foreach (var word in words)
        {
            voca.UserInput = word.Word;
            await voca.SubmitAsync();
        }
        Assert.True(vocaDone);

        var id = await new WritingResultStore(_db).StartRowAsync(101, unitId, 1);
        var test = new WritingStep4_TestViewModel(new ScoringService(content, _learned, null!, null!), _db,
            new StudentRecordApiClient(PointVaultTests.StandInApi.Create()));
        var testDone = false;
        test.OnNextRequested = () => testDone = true;
        // Uses the unit's STUDY sentences from the served content rather than the fixed Sentences
        // list.
        test.Initialize(unit, 101, id, await content.GetWritingSentencesByUnitAsync(unitId, "STUDY"), "");
        // Neither answer copies a stored line word for word; one follows a reference line and the
        // other uses a synonym.
        foreach (var answer in new[] { "My brother is very tall.", "She isn't small." })
        {
            test.UserInput = answer;
            await test.SubmitAsync();
        }

        Assert.True(testDone);
        var row = await _db.GetWritingResultByIdAsync(id);
        // Both answers are accepted in full, giving 100 with 2 of 2 correct.
        Assert.Equal((100, 2, 2), (row!.WriteScoreFinal, row.WriteTotalCount, row.WriteCorrectCount));
    }

    [Fact]
    public async Task Retake_scoring_no_higher_keeps_the_best_and_a_refused_letter_is_not_taken_again()
    {
        await _db.InitializeAsync();
        var store = new WritingResultStore(_db);
        var outbox = new WritingResultOutbox(_db);
        var first = await store.StartRowAsync(101, Unit.UnitId, 1);
        // This first run gives a best of 88, which is (100 + 75) / 2 = 87.5 rounded up.
        await RunTestAsync(first, "He is tall.", "I like apples");
        var retake = await store.StartRowAsync(101, Unit.UnitId, 2);

        // The retake is inning 2, and both answers are left blank.
        await RunTestAsync(retake, "", "");

        // The blank retake stores no final score, so the best score for the unit stays at the
        // first run's 88.
        Assert.Null((await _db.GetWritingResultByIdAsync(retake))!.WriteScoreFinal);
        Assert.Equal(88, (await _db.GetWritingResultScoresAsync(101, Unit.UnitId)).write);
        // Every letter taken is refused, and a refused letter is not offered again.
        foreach (var letter in await outbox.TakeAsync(new SyncRound(10, false, 101))) await outbox.RejectedAsync(letter);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Result_rows_show_each_answer_on_the_five_point_scale()
    {
        await _db.InitializeAsync();
        var id = await new WritingResultStore(_db).StartRowAsync(101, Unit.UnitId, 1);
        await RunTestAsync(id, "He is tall.", "I like apples");

        var vm = new WritingStep5_ResultViewModel(_db, ServedContent.Service(_dir));
        await vm.InitializeAsync(id, Unit);

        // The same two answers that give 88 above appear as 5 and 4 on the five-point scale.
        Assert.Equal([5, 4], vm.Rows.Select(r => r.Score));
    }
}

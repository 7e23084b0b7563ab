/*
 * Tests grammar lesson results over a fresh data database per test class instance.
 * GrammarResultStore carries a lesson row through start, step and completion. GrammarResultOutbox
 * turns pending rows into letters, clears them once accepted, and keeps pending a row that changed
 * while it was being sent. Further tests run a lesson on the downloaded content, drive
 * GrammarLearningViewModel through exam and retest phases with a scripted grader and a proxy host,
 * and check a double submit in GrammarCumulativeViewModel. WaitUntil polls for the view models'
 * asynchronous progress.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Grammar.ViewModels;
using Selmelin.Learning.Grammar.ViewModels.Phases;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Tests.Content;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.Grammar;

public sealed class GrammarResultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-grammar-").FullName;
    private readonly DataDatabaseService _db;

    /// <summary>
    /// Only the path is set here; each test calls InitializeAsync itself before using the database.
    /// </summary>
    public GrammarResultTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Lesson_row_is_started_stepped_completed_and_sent_as_one_letter()
    {
        await _db.InitializeAsync();
        var store = new GrammarResultStore(_db);
        var outbox = new GrammarResultOutbox(_db);

        // Student 101, unit 12, inning 1. The incomplete-row check below echoes the inning and the
        // step last marked.
        var id = await store.StartRowAsync(101, 12, 1);
        await store.MarkStepAsync(id, 2);
        Assert.Equal(new IncompleteRow(id, 1, 2), await store.FindIncompleteAsync(101, 12));

        // These counters are set on the store before CompleteAsync, and the letter later carries
        // them as CorrectCount, SentenceCount and scoreFirst.
        store.ScoreFirst = 70;
        store.TotalCount = 10;
        store.CorrectCount = 9;
        await store.CompleteAsync(id, 300, new ResultBody { Score = 90 });
        // Logs and mastery are written directly under the same result id and student, and they
        // travel in the letter body.
        await _db.InsertGrammarLogsAsync(id, 101, [
            new GrammarLogEntry { GrammarId = 5, ExamStep = 1, IsCorrect = false, StudentAnswer = "2" },
            new GrammarLogEntry { GrammarId = 5, ExamStep = 2, IsCorrect = true, StudentAnswer = "1" }]);
        await _db.InsertGrammarMasteryAsync(101, "SV", 12, 15);

        // Once completed, the row is no longer incomplete and inning 1 counts as completed.
        Assert.Null(await store.FindIncompleteAsync(101, 12));
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, 12));

        // The completed row yields one letter keyed by the row's result uid.
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        Assert.Equal((true, 90, 9, 10), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(70, body.GetProperty("scoreFirst").GetInt32());
        // IsCorrect goes out as a 0/1 integer, in step order.
        Assert.Equal([0, 1], body.GetProperty("logs").EnumerateArray().Select(l => l.GetProperty("isCorrect").GetInt32()));
        Assert.Equal("SV", body.GetProperty("masteries")[0].GetProperty("tagCode").GetString());

        // Accepting the letter clears the row, so the next take is empty.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Lesson_for_a_new_student_opens_on_the_served_content_and_is_passed_with_its_reference_answers()
    {
        await _db.InitializeAsync();
        var content = ServedContent.Service(_dir);
        var learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
        await learned.InitializeAsync();
        var session = new GrammarSessionService(content, _db);
        // For a student with no history, the data database names the first unit to study.
        var (unitId, _) = await _db.GetUnitRangeToStudyAsync(101, "GRAMMAR");
        var unit = (await content.GetGrammarUnitByIdAsync(unitId))!;
        Assert.True(await session.HasVideoAsync(unitId) && await session.HasExplAsync(unitId));
        Assert.NotNull(await content.GetGrammarCourseNameAsync(unit.CourseId));

        // Ten items are requested; the test expects a mix that has exactly one short-answer item.
        var items = await session.LoadExamItemsAsync(unitId, 10);
        Assert.Contains(items, i => i.IsMultipleChoice);
        var written = Assert.Single(items, i => i.IsShortAnswer);
        var extra = (await content.GetAnswersByItemIdAsync(written.GrammarId)).Select(a => a.AnswerText).ToList();
        // Grades the short answer using its own first reference answer as the student's reply. The
        // null! dependencies are not reached on this path.
        var graded = await new ScoringService(content, learned, null!, null!).ScoreGrammarAnswerAsync(
            unit.CourseId, unitId, written.GrammarId, written.Direction, written.Example ?? "", written.Answer ?? "", extra, extra[0], 101);
        Assert.True(graded.IsCorrect);

        var store = new GrammarResultStore(_db);
        var id = await store.StartRowAsync(101, unitId, 1);
        (store.ScoreFirst, store.TotalCount, store.CorrectCount) = (100, items.Count, items.Count);
        await store.CompleteAsync(id, 120, new ResultBody { Score = 100 });
        // The review unit lies the mastery-1 interval ahead of the studied unit. Mastery rows for
        // each of the unit's tags point there.
        var reviewUnit = unitId + await session.GetGrammarReviewIntervalAsync(1);
        foreach (var tag in unit.GetTagCodes()) await _db.InsertGrammarMasteryAsync(101, tag, unitId, reviewUnit);

        Assert.Equal(100, (await _db.GetTodayGrammarResultAsync(101, unitId))!.ScoreFinal);
        // Those mastery rows make review items available at the later unit.
        Assert.NotEmpty(await session.LoadReviewItemsAsync(101, reviewUnit));
    }

    [Fact]
    public async Task Row_that_moved_on_while_sending_stays_pending_and_a_refused_row_is_not_retaken()
    {
        await _db.InitializeAsync();
        var store = new GrammarResultStore(_db);
        var outbox = new GrammarResultOutbox(_db);
        // Two rows for different students. The take below is expected to return them in this
        // order.
        var moving = await store.StartRowAsync(101, 12, 1);
        var refused = await store.StartRowAsync(102, 12, 1);

        var letters = await outbox.TakeAsync(new SyncRound(10, false, 101));
        // The row changes after it was taken, so accepting the now stale letter must not clear it.
        await store.MarkStepAsync(moving, 1);
        await outbox.AcceptedAsync(letters[0], default);
        // The refused row is left out of later takes.
        await outbox.RejectedAsync(letters[1]);

        var again = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(moving, ((Selmelin.WPF.Common.Models.Result.GrammarResultPending)again.Tag!).ResultId);
        // The note of the retaken letter reflects the step marked after the first take.
        Assert.Contains("step=1", again.Note);
    }

    [Fact]
    public async Task Run_answered_all_right_after_a_retested_run_reaches_its_result_with_full_marks()
    {
        await _db.InitializeAsync();
        var content = ServedContent.Service(_dir);
        var session = new SessionService();
        session.Login("S101", "student", new StudentInfo { StudentId = 101 });
        var (unitId, _) = await _db.GetUnitRangeToStudyAsync(101, "GRAMMAR");
        var grader = new Grader();
        // Dependencies the lesson flow does not reach are passed as null!. The host is a
        // DispatchProxy, so only the calls ExamHost answers need handling.
        var vm = new GrammarLearningViewModel(null!, session, new GrammarSessionService(content, _db), content, _db, null!, null!, null!,
            grader, DispatchProxy.Create<ILearningHost, ExamHost>(), new GrammarResultStore(_db)) { Extra = new ExtraUnit(1, "GRAMMAR", 1, unitId, "") };
        await vm.InitializeAsync();
        // The start phase lists one unit; its start callback begins each run.
        var start = Assert.IsType<GrammarSessionStartViewModel>(vm.CurrentPhaseViewModel).UnitItems.Single();

        // The first run is answered all wrong, which leads through the retest. The second run is
        // answered all right, and the result shows its scores.
        foreach (var right in new[] { false, true })
        {
            grader.Right = right;
            start.OnStartRequested!();
            await WaitUntil(() => vm.CurrentPhaseViewModel is GrammarExamViewModel);
            while (vm.CurrentPhaseViewModel is GrammarExamViewModel or GrammarRetestViewModel)
            {
                var phase = vm.CurrentPhaseViewModel;
                // dynamic lets the same code drive both the exam and the retest view models
                // through their shared member names.
                dynamic step = phase;
                int answered = step.Results.Count;
                // Choice 1 or 2 decides a multiple-choice answer; short answers are decided by
                // grader.Right.
                if (step.IsMultipleChoice) step.SelectedChoiceNumber = right ? 1 : 2;
                else step.StudentAnswer = "am";
                step.SubmitCommand.Execute(null);
                // Waits until the phase changes or a new result appears. If neither happens within
                // about five seconds, the loop breaks instead of hanging.
                if (!await WaitUntil(() => vm.CurrentPhaseViewModel != phase || step.Results.Count > answered)) break;
            }
        }

        var result = Assert.IsType<GrammarResultViewModel>(vm.CurrentPhaseViewModel);
        // Full marks on both the first and final scores come from the all-right run.
        Assert.Equal((100, 100), (result.FirstScore, result.FinalScore));
    }

    [Fact]
    public async Task Cumulative_answer_submitted_again_while_it_is_graded_is_recorded_once()
    {
        // The grade stays pending until SetResult, so the second submit arrives while the first is
        // still being graded.
        var grading = new TaskCompletionSource<ScoringService.GrammarScoringResult>();
        var items = new List<GrammarReviewItem> { new() { ReviewId = 1, CNum = 4, TagCode = "GR-BE" }, new() { ReviewId = 2, CNum = 4, TagCode = "GR-BE" } };
        var vm = new GrammarCumulativeViewModel(items, ServedContent.Service(_dir), new Grader { Pending = grading.Task }, 1, 1, 101);

        await Task.Run(() =>
        {
            vm.StudentAnswer = "am";
            vm.SubmitCommand.Execute(null);
            vm.SubmitCommand.Execute(null);
            grading.SetResult(new ScoringService.GrammarScoringResult { IsCorrect = true });
        });

        Assert.True(await WaitUntil(() => vm.Results.Count > 0));
        Assert.Equal([true], vm.Results);
        // One answered item moves on to number 2, and the tag records one right out of one.
        Assert.Equal((2, (1, 1)), (vm.CurrentNumber, vm.TagResults["GR-BE"]));
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds in all, then returns the last check.
    /// </summary>
    private static async Task<bool> WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        return done();
    }

    /// <summary>A host that resumes every unit at its exam and keeps no rows.</summary>
    public class ExamHost : DispatchProxy
    {
        /// <summary>
        /// StartAsync answers with a ticket for student 101 whose LastStepNo of 2 resumes at the
        /// exam, and CompleteAsync gives 0. Other Task-returning methods complete at once, and
        /// anything else returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(ILearningHost.StartAsync) => Task.FromResult(new LearningTicket { StudentId = 101, Module = "GRAMMAR", UnitNo = 0, LastStepNo = 2 }),
            nameof(ILearningHost.CompleteAsync) => Task.FromResult(0L),
            _ => method.ReturnType == typeof(Task) ? Task.CompletedTask : null,
        };
    }

    private sealed class Grader : IGrammarAnswerGrader
    {
        public bool Right { get; set; }
        /// <summary>
        /// When Pending is set, every call returns it and Right is ignored.
        /// </summary>
        public Task<ScoringService.GrammarScoringResult>? Pending { get; init; }

        public Task<ScoringService.GrammarScoringResult> ScoreGrammarAnswerAsync(int courseId, int unitId, int itemId, string direction,
            string example, string mainAnswer, IReadOnlyList<string> extraAnswers, string studentAnswer, int? studentId = null, int? academyId = null) =>
            Pending ?? Task.FromResult(new ScoringService.GrammarScoringResult { IsCorrect = Right });
    }
}

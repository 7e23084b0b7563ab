/*
 * Drives the listening view models on a real DataDatabaseService backed by a temp SQLite file,
 * then reads back what they stored: the step 1 test, the step 2 result and the step 3 dictation.
 * Audio goes through DispatchProxy fakes: Silent returns defaults, and Clips also hands out a
 * one-byte clip and counts PlayAsync calls. The data database must be initialized and a result row
 * opened (OpenResultAsync, or the same calls made inline) before a view model is initialized with
 * that result id. TypeAsync stands for a student who types a word and presses space, which submits
 * it.
 */
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Content;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Tests.Content;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Academy;

/// <summary>The listening test (step 1) and the dictation (step 3) on a SQLite data file; no audio is played.</summary>
public sealed class ListeningTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-listening-").FullName;
    private readonly DataDatabaseService _db;
    /// <summary>
    /// One unit shared by every test; its UnitId 7 keys the result rows and the progress check.
    /// </summary>
    private static readonly ListeningUnit Unit = new() { UnitId = 7, CourseId = 1, UnitTitle = "Unit 7" };

    public ListeningTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Creates the schema, makes sure student 101 has a listening result for unit 7, and returns
    /// that row's id; `.Value` throws if no row was made.
    /// </summary>
    private async Task<long> OpenResultAsync()
    {
        await _db.InitializeAsync();
        await _db.EnsureListeningResultExistsAsync(101, Unit.UnitId);
        return (await _db.GetListeningResultIdAsync(101, Unit.UnitId))!.Value;
    }

    [Fact]
    public async Task Test_scores_the_last_answer_of_each_question_and_keeps_the_result_pending()
    {
        var resultId = await OpenResultAsync();
        var vm = new ListeningStep1_TestViewModel(_db, new ContentDatabaseService(new LogService(_dir)), null!,
            Silent.Of<IAudioPlayer>(), Silent.Of<IAudioCache>());
        var done = false;
        vm.OnNextRequested = () => done = true;
        List<ListeningQuestion> questions =
        [
            new() { QueNo = 1, ListId = 11, AnswerNo = 2 },
            new() { QueNo = 2, ListId = 12, AnswerNo = 4 },
            new() { QueNo = 3, ListId = 13, AnswerNo = 1 },
        ];
        await vm.InitializeAsync(Unit, 101, resultId, questions);
        // Against answers 2, 4 and 1 these choices are right, wrong, right.
        foreach (var choice in new[] { 2, 3, 1 })
            await vm.AnswerAsync(choice);

        Assert.True(done);
        var logs = await _db.GetListeningLogsByResultIdAsync(resultId);
        Assert.Equal([true, false, true], logs.Select(l => l.IsCorrect));
        var result = Assert.Single(await _db.GetPendingListeningResultsAsync());
        // Two of three correct gives 2/3 = 66.7, stored as 67 for both the first and the final
        // score. Step 1 counts as passed, yet the result still stays pending.
        Assert.Equal((1, 67, 67, 3, 2), (result.Step1Passed, result.ScoreFirst, result.ScoreFinal, result.TotalCount, result.CorrectCount));

        var step2 = new ListeningStep2_ResultViewModel();
        await step2.InitializeAsync(Unit, 101, resultId, questions, logs, new());
        // The one false log is the only wrong question step 2 counts.
        Assert.Equal(1, step2.WrongCount);
    }

    [Fact]
    public async Task Dictation_skips_an_empty_answer_retries_a_wrong_one_and_reveals_after_three()
    {
        var resultId = await OpenResultAsync();
        var vm = new ListeningStep3_DictationViewModel(_db, new CdnService(null!, null!),
            Silent.Of<IAudioPlayer>(), Silent.Of<IAudioCache>());
        var done = false;
        vm.OnNextRequested = () => done = true;
        List<ListeningSentence> sentences =
        [
            new() { SentenceId = 1, ListId = 11, SentenceNo = 1, SentenceEn = "I went home." },
            new() { SentenceId = 2, ListId = 11, SentenceNo = 2, SentenceEn = "We like apples." },
        ];
        await vm.InitializeAsync(Unit, 101, resultId, 1, sentences);

        Assert.Equal("went", vm.Items.Single(i => i.IsBlank).Word);
        // An empty answer is skipped: it is not counted as an attempt, since sentence 1 ends with
        // an attempt count of 2.
        await TypeAsync(vm, "");
        await TypeAsync(vm, "gone");
        // The wrong "gone" clears the input and leaves the same blank in place for a retry.
        Assert.Equal("", vm.Items.Single(i => i.IsBlank).StudentInput);
        // "Went" passes despite its capital letter, and the dictation moves on to sentence 2.
        await TypeAsync(vm, "Went");
        Assert.Equal("apples.", vm.Items.Single(i => i.IsBlank).Word);
        foreach (var wrong in new[] { "apple", "aples", "apps" })
            await TypeAsync(vm, wrong);

        Assert.True(done);
        Assert.Equal([true, false], vm.ProgressMarks);
        var logs = await _db.GetListeningDictationLogsByResultIdAsync(resultId);
        // Sentence 1 took 2 attempts ("gone", then "Went"), and its logged input is "went".
        // Sentence 2 failed three times and is logged as wrong with the revealed word "apples." as
        // its input.
        Assert.Equal([(1, 2, true, "went"), (2, 3, false, "apples.")],
            logs.Select(l => (l.SentenceId, l.AttemptCount, l.IsCorrect, l.StudentInput)));
        // The progress for student 101 must read unit 7 followed by 3 and 2.
        Assert.Equal((Unit.UnitId, 3, 2), await _db.GetListeningProgressAsync(101));
    }

    [Fact]
    public async Task Dictation_plays_the_sentence_on_entry_and_after_a_wrong_answer_while_the_keys_go_to_the_blanks()
    {
        var resultId = await OpenResultAsync();
        var player = DispatchProxy.Create<IAudioPlayer, Clips>();
        // The cache is a Clips too, so every clip lookup finds a one-byte clip and playback can
        // start.
        var vm = new ListeningStep3_DictationViewModel(_db, new CdnService(null!, null!),
            player, DispatchProxy.Create<IAudioCache, Clips>()) { IsTypingInProgress = true };
        await vm.InitializeAsync(Unit, 101, resultId, 1,
            [new() { SentenceId = 1, ListId = 11, SentenceNo = 1, SentenceEn = "I went home.", AudioClipUrl = "http://cdn/1.mp3" }]);
        await TypeAsync(vm, "gone");
        vm.PlayAudioCommand.Execute(null);

        // Two plays: one on entry and one after the wrong "gone". Running PlayAudioCommand while
        // typing is in progress adds none.
        Assert.Equal(2, ((Clips)(object)player).Plays);
    }

    [Fact]
    public async Task Day_done_by_a_student_with_no_position_row_moves_them_to_unit_2()
    {
        await _db.InitializeAsync();
        // Marks a LISTENING day done for a student who has no position row, using the pace stored
        // for them.
        await _db.MarkUnitStudiedAsync(101, "LISTENING", true, await _db.GetUserLocPaceAsync(101, "LISTENING"));
        // Backdating the row makes the marked day an earlier day, so the next range is worked out
        // from it.
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(_dir, "data.db")}"))
            conn.Execute("UPDATE DATA_USER_LOC SET updated_at = '2000-01-01'");

        Assert.Equal((2, 2), await _db.GetUnitRangeToStudyAsync(101, "LISTENING"));
    }

    [Fact]
    public async Task Lesson_at_the_seeded_place_runs_on_the_served_content_from_the_test_through_the_dictation()
    {
        await _db.InitializeAsync();
        // Seeds student 101 at LISTENING level 1, unit 1, pace 2.
        await _db.UpsertStudentFromServerAsync(101, "LOCAL-ACADEMY", "S101", "Kim Minji", 1, true, "", "",
            [new UserLocSync { ModuleName = "LISTENING", CurrentLevel = 1, CurrentUnit = 1, Pace = 2 }]);
        var content = new ContentDbReader(ServedContent.DbPath);
        var (start, end) = await _db.GetUnitRangeToStudyAsync(101, "LISTENING");
        // The served content must have questions for the last unit of the range, not only for the
        // first.
        Assert.NotEmpty(await content.GetListeningQuestionsByUnitAsync(end));
        var unit = (await content.GetListeningUnitByIdAsync(start))!;
        var questions = await content.GetListeningQuestionsByUnitAsync(unit.UnitId);
        await _db.EnsureListeningResultExistsAsync(101, unit.UnitId);
        var resultId = (await _db.GetListeningResultIdAsync(101, unit.UnitId))!.Value;

        var test = new ListeningStep1_TestViewModel(_db, new ContentDatabaseService(new LogService(_dir)), null!,
            Silent.Of<IAudioPlayer>(), Silent.Of<IAudioCache>());
        await test.InitializeAsync(unit, 101, resultId, questions);
        foreach (var q in questions)
            await test.AnswerAsync(q == questions[0] ? q.AnswerNo % ListeningStep1_TestViewModel.ChoiceCount + 1 : q.AnswerNo);
        // Sentences grouped by list, each group in SentenceNo order, as step 2 and the dictation
        // take them.
        var scripts = (await content.GetListeningSentencesByListIdsAsync(questions.Select(q => q.ListId).ToList()))
            .GroupBy(s => s.ListId).ToDictionary(g => g.Key, g => g.OrderBy(s => s.SentenceNo).ToList());
        var result = new ListeningStep2_ResultViewModel();
        await result.InitializeAsync(unit, 101, resultId, questions, await _db.GetListeningLogsByResultIdAsync(resultId), scripts);
        Assert.Equal(1, result.WrongCount);

        var dictation = new ListeningStep3_DictationViewModel(_db, new CdnService(null!, null!),
            Silent.Of<IAudioPlayer>(), Silent.Of<IAudioCache>());
        var done = false;
        dictation.OnNextRequested = () => done = true;
        // The dictation runs on the script of the wrongly answered question.
        var wrong = scripts[questions[0].ListId];
        await dictation.InitializeAsync(unit, 101, resultId, await content.GetListeningBlankNoByCourseAsync(unit.CourseId), wrong);
        // Each blank gets its own word, so every sentence passes on its first try.
        foreach (var _ in wrong)
            await TypeAsync(dictation, dictation.Items.Single(i => i.IsBlank).Word);
        Assert.True(done);
        await _db.MarkListeningSessionCompletedAsync(101, unit.UnitId);
        Assert.True(await _db.IsListeningUnitCompletedTodayAsync(101, unit.UnitId));
    }

    private static async Task TypeAsync(ListeningStep3_DictationViewModel vm, string text)
    {
        foreach (var ch in text) vm.OnCharacterInput(ch);
        await vm.OnSpacePressedAsync();
    }

    /// <summary>Audio that does nothing: every call returns at once with a default value.</summary>
    public class Silent : DispatchProxy
    {
        public static T Of<T>() where T : class => Create<T, Silent>();

        /// <summary>
        /// typeof(void) reports IsValueType as true but cannot be instantiated, so void is excluded
        /// here. Other value types get their default, Task gets a completed task, and everything
        /// else gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType)
            : null;
    }

    /// <summary>Audio that holds a one-byte clip for every address and counts what it is asked to play.</summary>
    public class Clips : Silent
    {
        public int Plays { get; private set; }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Counts every call named PlayAsync, whatever the overload.
            if (method!.Name == nameof(IAudioPlayer.PlayAsync)) Plays++;
            // Any method returning byte[] gets a one-byte clip; all others behave as in Silent.
            return method.ReturnType == typeof(byte[]) ? new byte[] { 1 } : base.Invoke(method, args);
        }
    }
}

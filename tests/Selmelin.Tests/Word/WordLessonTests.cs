/*
 * Tests drive the word-lesson module against a fresh SQLite data database and served content in a
 * temporary directory. The main flow loads a unit session, starts and steps a result row, answers
 * the exam view model item by item, completes the row and takes it from the outbox as one letter.
 * Other tests check several things: the build-then-spell write step, outbox handling when a row
 * changes while its letter is out, review scheduling on save, restudy saves, and retest scoring.
 * All tests share the database service, the word service and a session logged in as student 7.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Word.Services;
using Selmelin.Learning.Word.ViewModels.Phases;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Content;
using static Selmelin.Tests.Reading.ReadingStepsTests;
using Selmelin.WPF.Academy.Services.Network.Gpt;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Word;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own directory and database,
/// which Dispose removes.
/// </summary>
public sealed class WordLessonTests : IDisposable
{
    /// <summary>
    /// The same id is used for login, the seeded location row and every store and outbox call, so
    /// they must stay equal.
    /// </summary>
    private const int Student = 7;
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-word-").FullName;
    private readonly DataDatabaseService _db;
    private readonly ContentDatabaseService _content;
    private readonly WordSessionService _words;
    private readonly SessionService _session = new();

    public WordLessonTests()
    {
        _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        _content = ServedContent.Service(_dir);
        // The word service is built with a network scorer client, but the tests below that score
        // answers avoid calling it.
        _words = new WordSessionService(_content, _db,
            new MiniServerGptClient(new HttpClient(), Central.Config("MiniServerBaseUrl", Central.StandIn), Central.Api()));
        _session.Login("S7", "STUDENT", new StudentInfo { StudentId = Student });
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep data.db open, and deleting the directory can fail while
        // that handle is held.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<WordResultStore> StoreAsync()
    {
        // The schema must exist before the raw insert below can reach DATA_USER_LOC.
        await _db.InitializeAsync();
        using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        // Seeds the WORD position at level 3001, unit 1, journey 2. Journey 2 comes back later as
        // the letter head's JourneyNo.
        conn.Execute("INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit, journey_no) VALUES (@Student, 'WORD', 3001, 1, 2)", new { Student });
        // The store's Level matches the seeded level. NewWordCount is overwritten by the first
        // test once the real count is known.
        return new WordResultStore(_db, _words, _session) { Level = 3001, SessionType = "daily", NewWordCount = 2 };
    }

    /// <summary>
    /// A null status marks the item as new. The one score fills both the first-round and step-2
    /// fields, so both rounds agree unless a test changes ScoreStep2.
    /// </summary>
    private static SessionWordItem Item(int wordId, int? score, WordStatus? status = null)
        => new() { Content = new WordItem { WordId = wordId, Word = $"w{wordId}" }, IsNew = status == null, Status = status, ScoreFirstRound = score, ScoreStep2 = score };

    /// <summary>
    /// Rows are ordered by word_id so they can be compared with an ordered tuple list.
    /// </summary>
    private List<(int WordId, int Mastery, string Next, int Pool, int Wrong)> Statuses()
    {
        using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        return conn.Query<(int, int, string, int, int)>(
            "SELECT word_id, mastery_level, next_review_date, in_error_pool, wrong_count FROM DATA_WORD_STATUS ORDER BY word_id").ToList();
    }

    [Fact]
    public async Task Lesson_opens_on_the_served_content_its_exam_is_scored_and_the_row_is_sent_as_one_letter()
    {
        var store = await StoreAsync();
        var outbox = new WordResultOutbox(_db);
        var session = await _words.LoadUnitSessionAsync(Student, 1, []);
        Assert.Equal(("Word Level 1", "Unit 1"), (await _content.GetWordCourseNameAsync(3001), (await _content.GetWordUnitAsync(3001, 1))!.UnitTitle));
        Assert.True(session.NewWords.Single(w => w.Content.Word == "unhappy").Content.HasBuild);
        var progress = (await _content.GetCourseProgressAsync("WORD", 3001, 1))!;
        Assert.Equal((1, 2, false), (progress.UnitNo, progress.TotalUnits, progress.IsCourseFinished));
        Assert.Equal(["Unit 1", "Unit 2"], (await _content.GetExtraUnitRowsAsync("WORD")).Select(r => r.Title));

        store.NewWordCount = session.NewWords.Count;
        // Starting the row and marking steps 1 and 2 leaves it incomplete at inning 1, last step
        // 2.
        var id = await store.StartRowAsync(Student, 1, 1);
        await store.MarkStepAsync(id, 1);
        await store.MarkStepAsync(id, 2);
        Assert.Equal(new IncompleteRow(id, 1, 2), await store.FindIncompleteAsync(Student, 1));
        Assert.Equal((1, 2), await store.ReadInningAsync(id, Student));

        session.ResultId = id;
        var exam = new WordExamViewModel(session, _words, Present.Of<IAudioCache>(), Present.Of<IAudioPlayer>(), Present.Of<ISoundEffectPlayer>(), showTimer: false);
        var done = false;
        exam.Completed += () => done = true;
        while (!done)
        {
            var number = exam.CurrentNumber;
            // Only "river" gets a misspelled answer, so exactly one of the ten items is wrong.
            exam.StudentAnswer = exam.CurrentItem!.Content.Word == "river" ? "rivr" : exam.CurrentItem.Content.Word;
            exam.SubmitCommand.Execute(null);
            // Waits up to 200 × 50 ms = 10 s for the exam to move past the current item or finish,
            // because Submit advances asynchronously.
            for (var i = 0; i < 200 && !done && exam.CurrentNumber == number; i++) await Task.Delay(50);
        }
        // The round score must be committed before ScoreFinal is read into the result body.
        session.CommitRoundScore();
        store.Current = session;
        store.Loc = session.UserLoc;
        await store.CompleteAsync(id, 120, new ResultBody { Score = session.ScoreFinal });

        Assert.Null(await store.FindIncompleteAsync(Student, 1));
        // Completion clears the incomplete row and records inning 1 as the highest completed one.
        Assert.Equal(1, await store.MaxCompletedInningAsync(Student, 1));

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        // Nine correct out of ten sentences gives the score of 90.
        Assert.Equal((true, 90, 9, 10, 2), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount, letter.Head.JourneyNo));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(90, body.GetProperty("score_first").GetInt32());
        Assert.Equal(120, body.GetProperty("duration_sec").GetInt32());
        // The one log with is_correct 0 is word 102, the misspelled item.
        Assert.Equal(102, body.GetProperty("logs").EnumerateArray().Single(l => l.GetProperty("is_correct").GetInt32() == 0).GetProperty("word_id").GetInt32());
        Assert.Equal(Enumerable.Range(101, 10), body.GetProperty("statuses").EnumerateArray().Select(s => s.GetProperty("word_id").GetInt32()));

        await outbox.AcceptedAsync(letter, default);
        // Once a letter is accepted, its row is no longer returned by later takes.
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, Student)));
    }

    [Fact]
    public async Task Built_word_with_no_sound_takes_its_three_spellings_after_the_build()
    {
        // Build parts make the write step play the build before any input is allowed.
        var word = new SessionWordItem { Content = new WordItem { WordId = 1, Word = "unhappy", EtymologySplit = "un.happy", BuildBody = "unhappy", BuildParts = { new WordBuildPart { PartText = "un" } } } };
        var vm = new WordStep1_2WriteViewModel([word], Present.Of<IAudioCache>(), Present.Of<IAudioPlayer>(), Present.Of<ISoundEffectPlayer>(), Present.Of<ICdnService>());
        var done = false;
        vm.Completed += () => done = true;
        await vm.InitializeAsync();
        // No real audio plays here, so the end of build playback is signalled by hand. The next
        // loop then waits up to 5 s for input to open.
        vm.OnBuildPlaybackCompleted();
        for (var i = 0; i < 100 && !vm.CanInput; i++) await Task.Delay(50);
        for (var i = 0; i < 3; i++)
        {
            // The answer differs from the word only in case, and three submissions still complete
            // the step.
            vm.UserInput = "Unhappy";
            vm.SubmitCommand.Execute(null);
        }
        for (var i = 0; i < 100 && !done; i++) await Task.Delay(50);
        Assert.True(done);
    }

    [Fact]
    public async Task Row_stepped_while_its_letter_was_out_stays_pending_and_a_refused_row_is_not_retaken()
    {
        var store = await StoreAsync();
        var outbox = new WordResultOutbox(_db);
        var moving = await store.StartRowAsync(Student, 4, 1);
        await store.StartRowAsync(Student, 5, 1);

        // Both rows leave in this take, so each has a letter out when the next steps are marked.
        var letters = await outbox.TakeAsync(new SyncRound(10, false, Student));
        await store.MarkStepAsync(moving, 3);
        await store.MarkStepAsync(moving, 4);
        // The first letter is accepted after its row was stepped again, so the row stays pending
        // rather than being cleared.
        await outbox.AcceptedAsync(letters[0], default);
        // The rejected row is not offered again, so the next take returns only the moved row.
        await outbox.RejectedAsync(letters[1]);

        var again = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        var row = (WordResultPending)again.Tag!;
        Assert.Equal((moving, 0, 1), (row.ResultId, row.Step1_2Passed, row.Step1_3Passed));
        Assert.Equal(3, (await store.FindIncompleteAsync(Student, 4))!.Value.LastStepNo);
    }

    [Fact]
    public async Task Saving_a_lesson_sets_each_words_next_review_by_pass_mark_and_mastery()
    {
        await StoreAsync();
        var today = AppClock.TodayDate;
        // Dates are compared as the yyyy-MM-dd strings stored in next_review_date.
        string Day(int d) => today.AddDays(d).ToString("yyyy-MM-dd");
        var session = new WordSession
        {
            NewWords = { Item(1, 60), Item(2, 59), Item(3, null) },
            ReviewWords =
            {
                Item(4, 80, new WordStatus { WordId = 4, MasteryLevel = 2 }),
                Item(5, 100, new WordStatus { WordId = 5, MasteryLevel = 4 }),
                Item(6, 50, new WordStatus { WordId = 6, MasteryLevel = 1 }),
            },
        };

        await _words.SaveSessionAsync(Student, session, session.UserLoc);

        // Reading the table: new word 1 at 60 gets mastery 1, review in 3 days and no error-pool
        // mark. Word 2 at 59 and word 3 with no score get mastery 0, next-day review, the error
        // pool and one wrong. Review word 5 at mastery 4 waits 30 days. Word 6 at 50 keeps mastery
        // 1, is reviewed in 3 days and is pooled with one wrong.
        Assert.Equal([
            (1, 1, Day(3), 0, 0), (2, 0, Day(1), 1, 1), (3, 0, Day(1), 1, 1),
            (4, 2, Day(7), 1, 0), (5, 4, Day(30), 0, 0), (6, 1, Day(3), 1, 1)], Statuses());
    }

    [Fact]
    public async Task Restudy_keeps_the_review_schedule_and_a_blank_answer_scores_zero_without_the_scorer()
    {
        await StoreAsync();
        var session = new WordSession { IsRestudy = true, NewWords = { Item(1, 100) } };
        await _words.SaveSessionAsync(Student, session, session.UserLoc);
        // A restudy save writes no status rows, so existing schedules are left alone.
        Assert.Empty(Statuses());

        // A whitespace-only answer scores 0 without going through the scorer client.
        Assert.Equal(0, await _words.ScoreAsync(Item(1, null), "  "));
    }

    [Fact]
    public void Retest_keeps_the_first_score_and_an_unscored_new_word_counts_as_zero()
    {
        var session = new WordSession { NewWords = { Item(1, 100), Item(2, 0), Item(3, null), Item(4, 100) } };
        session.CommitRoundScore();
        // The scores 100, 0, null (counted as 0) and 100 sum to 200, and 200 / 4 = 50. Two answers
        // are correct, and each question is worth 100 / 4 = 25.
        Assert.Equal((50, 50, 2, 25), (session.ScoreFirst, session.ScoreFinal, session.FinalNewCorrectCount, session.PointPerQuestion));

        session.ExamRound = 2;
        session.NewWords[1].ScoreStep2 = 100;
        session.NewWords[2].ScoreStep2 = 60;
        session.CommitRoundScore();
        // In round 2 the step-2 scores are 100, 100, 60 and 100, so the final score is 360 / 4 =
        // 90 while ScoreFirst stays 50. Three words count as correct, and the one scored 60 is not
        // among them.
        Assert.Equal((50, 90, 3), (session.ScoreFirst, session.ScoreFinal, session.FinalNewCorrectCount));
    }
}

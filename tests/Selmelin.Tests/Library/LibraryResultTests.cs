using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Content;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Library.Services;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Learning.Library.ViewModels.Phases.Mock;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Content;
using Selmelin.Tests.Points;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Tests.Library;

public sealed class LibraryResultTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each fact gets its own temp folder and its
    /// own data.db.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-library-").FullName;
    private readonly DataDatabaseService _db;

    public LibraryResultTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep data.db open, and the recursive delete can then fail
        // on the locked file, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Builds one logged item with a single chunk, and both carry the same answer and score, so a
    /// test can find the answer at either level of the letter body.
    /// </summary>
    private static LibraryLogRecord Log(string answer, int score) => new()
    {
        ItemNo = 1, ItemText = "I like apples.", MyAnswer = answer, Score = score,
        Chunks = [new LibraryLogChunkRecord { ChunkNo = 1, EngText = "I like", MyAnswer = answer, Score = score }],
    };

    [Fact]
    public async Task Mock_day_is_started_stepped_completed_and_sent_as_one_letter()
    {
        await _db.InitializeAsync();
        // The level comes from the store rather than from the row calls, and it shows up as 3 both
        // in HasTodayMocktestResultAsync and in the letter's level_no.
        var store = new LibraryMockResultStore(_db) { Level = 3 };
        var outbox = new LibraryMockResultOutbox(_db);

        var id = await store.StartRowAsync(201, 4, 1);
        await store.MarkStepAsync(id, 2);
        // The incomplete row carries the third StartRowAsync argument (1) and the step just marked
        // (2).
        Assert.Equal(new IncompleteRow(id, 1, 2), await store.FindIncompleteAsync(201, 4));

        await _db.SaveMocktestTestAsync(id, 201, 80, 5, 4, 300,
            [new MocktestLogLine { QuestionId = 31, PassageId = 11, MyAnswer = 2, IsCorrect = true, SolveSec = 60 }]);
        await _db.SaveMocktestStepAsync(id, 201, 11, "TRANSLATE", 70, null, null, [Log("나는 좋아한다", 70)]);
        // Completing clears the incomplete row and raises the max completed value to 1, as the
        // next three asserts check.
        await store.CompleteAsync(id, 600, new ResultBody { Score = 75 });

        Assert.Null(await store.FindIncompleteAsync(201, 4));
        Assert.Equal(1, await store.MaxCompletedInningAsync(201, 4));
        Assert.True(await _db.HasTodayMocktestResultAsync(201, 3, 4));

        // One completed day yields exactly one letter, and its key is the row's result uid.
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 201)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        var body = JsonSerializer.SerializeToElement(letter.Body);
        // Level 3 comes from the store, day 4 from StartRowAsync, and 80 from the saved test score
        // rather than the 75 passed to CompleteAsync.
        Assert.Equal((3, 4, 80, true), (body.GetProperty("level_no").GetInt32(), body.GetProperty("day_no").GetInt32(),
            body.GetProperty("test_score").GetInt32(), body.GetProperty("is_completed").GetBoolean()));
        Assert.Equal(31, body.GetProperty("logs")[0].GetProperty("question_id").GetInt64());
        var stepLog = body.GetProperty("steps")[0].GetProperty("step_logs")[0];
        Assert.Equal("I like", stepLog.GetProperty("chunks")[0].GetProperty("eng_text").GetString());

        // Once a letter is accepted, the same round takes nothing, so a sent day is never resent.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 201)));
    }

    [Fact]
    public async Task Book_row_is_opened_scored_completed_and_a_refused_letter_is_not_retaken()
    {
        await _db.InitializeAsync();
        var outbox = new LibraryResultOutbox(_db);

        // Opens a row for book 7 at rev 2, and the letter later reports these as bookId and
        // bookRev.
        var id = await _db.OpenLibraryBookAsync(201, 7, 2, 3, null);
        await _db.SaveLibraryStepAsync(id, 201, 7, "WORD", 90, [Log("사과", 90)]);
        await _db.CompleteLibraryBookAsync(id, 125);

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 201)));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        // durationSec is the 125 given at completion, and lastStepNo is 1 because only one step
        // was saved.
        Assert.Equal((7, 2, 125, 1), (body.GetProperty("bookId").GetInt32(), body.GetProperty("bookRev").GetInt32(),
            body.GetProperty("durationSec").GetInt32(), body.GetProperty("lastStepNo").GetInt32()));
        Assert.Equal("사과", body.GetProperty("steps")[0].GetProperty("logs")[0].GetProperty("myAnswer").GetString());
        Assert.Contains("끝", letter.Note);

        // A refused letter is dropped from the outbox just like an accepted one, so the next take
        // is empty.
        await outbox.RejectedAsync(letter);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 201)));
    }

    [Fact]
    public async Task A_lower_retry_keeps_the_best_score_and_its_answers_and_reading_keeps_the_fastest_time()
    {
        await _db.InitializeAsync();
        var id = await _db.OpenMocktestDayAsync(201, 3, 4, null);
        await _db.SaveMocktestStepAsync(id, 201, 11, "TRANSLATE", 70, null, null, [Log("first", 70)]);
        // The lower retry (60) only raises the try count and leaves the best score at 70.
        await _db.SaveMocktestStepAsync(id, 201, 11, "TRANSLATE", 60, null, null, [Log("second", 60)]);
        await _db.SaveMocktestStepAsync(id, 201, 11, "READ", null, 50, 120, null);
        // The second read is faster (40 s against 50 s) but slower in wpm, yet the record keeps 40
        // s and the first try's 120 wpm.
        await _db.SaveMocktestStepAsync(id, 201, 11, "READ", null, 40, 100, null);

        var steps = await _db.GetMocktestStepsAsync(id);
        var translate = steps.Single(s => s.StepCode == "TRANSLATE");
        var read = steps.Single(s => s.StepCode == "READ");
        Assert.Equal((70, 2), (translate.BestScore, translate.Tries));
        Assert.Equal((null, 40, 120), (read.BestScore, read.ReadSec, read.Wpm));
        // Only one log row remains, and it holds the answer from the best-scoring try, not the
        // later lower one.
        Assert.Equal("first", Assert.Single(await _db.GetMocktestStepLogsAsync(id)).MyAnswer);
    }

    [Fact]
    public async Task Mock_day_of_level_one_on_the_served_content_is_answered_and_every_passage_step_opens_to_completion()
    {
        await _db.InitializeAsync();
        var content = new ContentDbReader(ServedContent.DbPath);
        var shelfDay = Assert.Single(await content.GetMocktestShelfAsync(1));
        // The served content has exactly one level-one day, and that day has two passages and two
        // questions.
        Assert.Equal((2, 2), (shelfDay.PassageCount, shelfDay.QuestionCount));
        var day = (await content.GetMocktestDayAsync(1, shelfDay.DayNo))!;

        var lines = day.Passages.SelectMany(p => p.Questions.Select(q => new MockAnswerLine(q, p.PassageId, q.AnswerNo, 40))).ToList();
        // Every line answers with the question's own AnswerNo, so all are correct, and MyAnswer is
        // 1-based when it indexes Choices.
        Assert.All(lines, l => Assert.True(l.IsCorrect && l.Question.Choices[l.MyAnswer - 1].Length > 0));

        var id = await _db.OpenMocktestDayAsync(101, 1, day.DayNo, null);
        await _db.SaveMocktestTestAsync(id, 101, 100, lines.Count, lines.Count, 80,
            lines.Select(l => new MocktestLogLine { QuestionId = l.Question.QuestionId, PassageId = l.PassageId, MyAnswer = l.MyAnswer, IsCorrect = l.IsCorrect, SolveSec = l.SolveSec }).ToList());
        var record = (await _db.GetMocktestRecordAsync(id))!;
        // Asks the view model for the next open activity and saves it until none is left. READ
        // steps get a 60-second read time and no score, and the others get a score of 100.
        while (LibraryMockDayViewModel.NextActivity(day, record) is var (index, step))
        {
            await _db.SaveMocktestStepAsync(id, 101, day.Passages[index].PassageId, step, step == "READ" ? null : 100, step == "READ" ? 60 : null, null, null);
            record = (await _db.GetMocktestRecordAsync(id))!;
        }
        // The loop must end with six step rows across the two passages, and only then is the day
        // completed.
        Assert.Equal(6, record.Steps.Count);
        await _db.CompleteMocktestDayAsync(id, 900);
        Assert.True((await _db.GetMocktestRecordAsync(id))!.IsCompleted);
    }

    [Fact]
    public async Task Story_chapters_and_the_seeded_book_open_every_step_and_a_chapter_is_recorded_under_its_story()
    {
        await _db.InitializeAsync();
        var content = new ContentDbReader(ServedContent.DbPath);
        var books = (await content.GetReadingBooksAsync()).ToDictionary(b => b.BookId);
        // Picks the single fiction story whose book is level 1, joining stories to books through
        // BookId.
        var story = Assert.Single(await content.GetReadingStoriesAllAsync(), s => books[s.BookId] is { IsFiction: true, Level: 1 });
        var chapters = await content.GetReadingUnitsByStoryAsync(story.StoryId);
        Assert.Equal(story.UnitCount, chapters.Count);
        foreach (var unit in chapters)
        {
            var sentences = await content.GetReadingSentencesByUnitAsync(unit.UnitId);
            var words = await content.GetReadingWordsByUnitAsync(unit.UnitId);
            // OpenOf yields one flag per step, and every flag must be true for each chapter of the
            // story.
            Assert.All(LibraryChapterSteps.OpenOf(sentences, words, await content.GetReadingQuizzesByUnitAsync(unit.UnitId)), Assert.True);
            Assert.All(LibraryChapterMaterial.WordSpots(words, sentences), w => Assert.NotNull(w.Spot));
            // The unit id must map back to its own story id, which is what lets a chapter be
            // recorded under its story.
            Assert.Equal(story.StoryId, LibraryBookIds.StoryOf(unit.UnitId));
        }
        var book = (await new LibraryShelfClient(PointVaultTests.StandInApi.Create()).GetBookAsync(7001))!;
        Assert.All(LibraryBookStartViewModel.OpenSteps(book), Assert.True);

        var chapter = chapters[0];
        var id = await _db.OpenLibraryBookAsync(101, chapter.UnitId, 1, books[story.BookId].Level, null);
        foreach (var code in LibraryChapterSteps.Codes)
            await _db.SaveLibraryStepAsync(id, 101, chapter.UnitId, code, code == "READ" ? null : 100, null);
        await _db.CompleteLibraryBookAsync(id, 300);
        var body = JsonSerializer.SerializeToElement(Assert.Single(await new LibraryResultOutbox(_db).TakeAsync(new SyncRound(10, false, 101))).Body);
        // Saving every code in LibraryChapterSteps.Codes leaves lastStepNo at 5, and the letter's
        // bookId is the chapter's unit id.
        Assert.Equal((chapter.UnitId, 5), (body.GetProperty("bookId").GetInt32(), body.GetProperty("lastStepNo").GetInt32()));
    }

    [Fact]
    public async Task Translations_are_graded_group_by_group_against_the_sentence_the_stand_in_holds()
    {
        var client = new LibraryShelfClient(Central.Api());
        var content = new ContentDbReader(ServedContent.DbPath);
        // Marks the line active, applies the written cuts and answers, and stores the grade
        // returned by the given grading call.
        async Task<LibraryTranslateLine> Graded(TranslateSentence sentence, LibraryTranslateViewModel.GradeFunc grade, int[] cuts, string[] answers)
        {
            var line = new LibraryTranslateLine(sentence, 0) { State = TranslateState.Active };
            line.SetWritten(cuts, answers);
            line.Grade = await grade(sentence.SentenceId, line.Cuts.ToList(), line.Answers);
            return line;
        }

        var book = await Graded(TranslateSentence.From((await client.GetBookAsync(7001))!.Sentences[0]), client.GradeTranslationAsync,
            [2], ["벌은 함께 산다", "아무 말"]);
        // One cut gives two groups, one scored 100 and one 0, so the sentence scores 50, and the
        // grader kept the written cut.
        Assert.Equal((50, false), (book.Score, book.CutDiffers));
        Assert.Equal([(100, "벌은 함께 산다"), (0, "벌집에서")], book.Groups.Select(g => (g.Score, g.Answer)));

        var mock = await Graded(TranslateSentence.From((await content.GetMocktestSentenceAsync(910101))!), client.GradeMockTranslationAsync,
            [1, 4], ["우리 마을", "도서관은 문을 닫을 것입니다", "2주 동안"]);
        // The cuts were written as [1, 4], but the graded groups hold two cuts and one cut, so
        // CutDiffers is true.
        Assert.Equal((100, true), (mock.Score, mock.CutDiffers));
        Assert.Equal([2, 1], mock.Groups.Select(g => g.Cuts.Count));

        var chapter = LibraryChapterMaterial.TranslateSentences(await content.GetReadingSentencesByUnitAsync(100110011))[0];
        Assert.Equal(100, (await Graded(chapter, client.GradeReadingTranslationAsync, [], ["미아는 작은 씨앗을 가지고 있다."])).Score);
        // An unknown sentence id yields no grade at all rather than a zero grade.
        Assert.Null(await client.GradeReadingTranslationAsync(1, [], ["아무 말"]));
    }
}

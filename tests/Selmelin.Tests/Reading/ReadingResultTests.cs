/*
 * Exercises reading lesson results against a real SQLite data database that each test instance
 * creates in its own temporary folder, together with the served content database and the scoring
 * service. A lesson row is started through ReadingResultStore, advanced by the per-step update
 * calls and completed. ReadingResultOutbox then pulls it as a letter whose head and JSON body are
 * checked, and accepting or rejecting that letter decides whether the next TakeAsync returns it
 * again. Other tests open a lesson at the seeded unit, judge step 6 translations with and without
 * the mini-server grader, and move the reading place forward after a finished unit.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Content;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Reading.Services;
using Selmelin.Learning.Reading.ViewModels.Phases;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Content;
using Selmelin.WPF.Academy.Services.Network.Gpt;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.Reading;

public sealed class ReadingResultTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, so the data.db and learned.db files of one
    /// test never meet another's.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-reading-").FullName;
    private readonly DataDatabaseService _db;

    public ReadingResultTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Lesson_row_is_started_stepped_completed_and_sent_with_its_logs_as_one_letter()
    {
        // Every test that touches _db calls InitializeAsync first, before any store, outbox or
        // update call.
        await _db.InitializeAsync();
        var store = new ReadingResultStore(_db) { BookId = 3 };
        var outbox = new ReadingResultOutbox(_db);

        // Starting a row for student 101 on item 12 at inning 1 leaves it incomplete at step 0,
        // which FindIncompleteAsync reports back as IncompleteRow(id, 1, 0).
        var id = await store.StartRowAsync(101, 12, 1);
        Assert.Equal(new IncompleteRow(id, 1, 0), await store.FindIncompleteAsync(101, 12));
        await _db.UpdateReadingStep1ScoreAsync(id, 80);
        await _db.UpdateReadingStep2PassedAsync(id);
        await _db.UpdateReadingProgressAsync(101, 12, 3);
        // GetReadingProgressAsync returns a (unit, step, third value) tuple; after the update it
        // holds unit 12 at step 3.
        Assert.Equal((12, 3, 0), await _db.GetReadingProgressAsync(101));
        // The logs hang off the result row; the second entry carries one chunk whose GradeStep
        // later appears under grade_step in the sent body.
        await _db.InsertReadingLogsAsync(id, 101,
        [
            new ReadingLogEntry { StepType = "READ", ItemId = 12, IsCorrect = true, Score = 100 },
            new ReadingLogEntry
            {
                StepType = "SYNTAX", ItemId = 7, StudentInput = "소년은 / ", Score = 60,
                Chunks = [new ReadingLogChunkEntry { ChunkIdx = 0, ChunkCode = "S", SyntaxCorrect = true, StudentKorInput = "소년은", KorCorrect = true, KorScore = 100, GradeStep = "CACHE" }],
            },
        ]);
        await _db.UpdateReadingStep6ScoreAsync(id, 60);

        // Completing raises the completed inning to 1 and removes the row from the incomplete
        // lookup.
        await store.CompleteAsync(id, 300, new ResultBody { Score = 60 });
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, 12));
        Assert.Null(await store.FindIncompleteAsync(101, 12));

        // SyncRound(10, false, 101) is the round used for every take here; one completed row
        // yields exactly one letter, keyed by the row's result uid.
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        // The head score is expected at 70 although CompleteAsync was given 60, with step 1 stored
        // as 80 and step 6 as 60; the level 3 equals the step stored by
        // UpdateReadingProgressAsync.
        Assert.Equal((true, 70, 3), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.Level));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        // Body keys are snake_case: step2_passed is sent as 1 after UpdateReadingStep2PassedAsync,
        // and duration_sec carries the 300 passed to CompleteAsync.
        Assert.Equal((80, 1, 300), (body.GetProperty("step1_score").GetInt32(), body.GetProperty("step2_passed").GetInt32(), body.GetProperty("duration_sec").GetInt32()));
        var logs = body.GetProperty("logs");
        Assert.Equal(2, logs.GetArrayLength());
        Assert.Equal("CACHE", logs[1].GetProperty("chunks")[0].GetProperty("grade_step").GetString());

        // Once accepted, the letter is not taken again with the same round settings.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Lesson_at_the_seeded_place_opens_on_the_served_content_and_every_step_has_its_material()
    {
        await _db.InitializeAsync();
        // Seeds the student's reading place at level 1, unit 100110011, which the served content
        // resolves to the course checked below.
        await _db.UpsertStudentFromServerAsync(101, "LOCAL-ACADEMY", "S101", "Kim Minji", 1, true, "", "",
            [new UserLocSync { ModuleName = "READING", CurrentLevel = 1, CurrentUnit = 100110011 }]);
        var content = new ContentDbReader(ServedContent.DbPath);

        var (unitId, step, _) = await _db.GetReadingProgressAsync(101);
        var unit = (await content.GetReadingUnitByIdAsync(unitId))!;
        Assert.Equal((0, "The Little Seed"), (step, await content.GetReadingCourseNameAsync(unit.BookId)));
        var sentences = await content.GetReadingSentencesByUnitAsync(unitId);
        // Only the sentences and words are used by passage initialisation here; the other four
        // constructor arguments are null.
        var passage = new ReadingStep1_1PassageViewModel(sentences, await content.GetReadingWordsByUnitAsync(unitId), null!, null!, null!, null!);
        await passage.InitializeAsync();
        // TargetTotal for the served unit is expected at 5.
        Assert.Equal(5, passage.TargetTotal);
        // Every served sentence must split into as many Korean answer chunks as English chunks, so
        // each write chunk has one answer.
        Assert.All(sentences.Select(s => new SentenceWriteItem(s)), s => Assert.Equal(s.Chunks.Count, s.AnsChunks.Length));
        var card = (await content.GetReadingGrammarCardAsync(unitId))!;
        Assert.Equal((1, 2), (card.GetBlankChoices().Length, (await content.GetReadingGrammarTestQuestionsAsync(card.CardId)).Count));
        var syntax = await content.GetReadingSyntaxSentencesAsync(unitId);
        // The first syntax sentence is skipped; every later one needs as many Korean chunks as the
        // built script has chunks.
        Assert.All(syntax.Skip(1), s => Assert.Equal(s.GetKorChunks().Length, ReadingSyntaxScript.Build(s, unit.UnitTitle, 1, true).Chunks.Length));

        // The row is started directly on the database with the academy id, then found by a store
        // whose BookId matches the unit's book.
        var id = await _db.InsertReadingResultStartedAsync(101, await _db.GetAcademyIdAsync(), unit.BookId, unitId);
        var store = new ReadingResultStore(_db) { BookId = unit.BookId };
        Assert.Equal(id, (await store.FindIncompleteAsync(101, unitId))?.ResultId);
        await store.CompleteAsync(id, 300, new ResultBody { Score = 80 });
        // Step 0 together with MarkUnitStudiedAsync moves the place on, and the new unit id must
        // still resolve in the served content.
        await _db.UpdateReadingProgressAsync(101, unitId, 0);
        await _db.MarkUnitStudiedAsync(101, "READING", true, 1);
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, unitId));
        Assert.NotNull(await content.GetReadingUnitByIdAsync((await _db.GetReadingProgressAsync(101)).unitId));
    }

    [Fact]
    public async Task Step6_exam_translation_is_judged_against_its_accepted_chunks_on_the_served_content()
    {
        // ServedContent.Service gives a content service over the served data, while learned.db
        // holds cached answers in the same temporary folder.
        var content = ServedContent.Service(_dir);
        var learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
        await learned.InitializeAsync();
        var exam = (await content.GetReadingSyntaxSentencesAsync(100110011)).Skip(1).First();
        var plan = ReadingSyntaxScript.Build(exam, null, 1, true);

        // The grader is built with null for its GPT client and log, so the three expected verdicts
        // come from the accepted Korean answers loaded for the sentence; "-" is the same key the
        // mini-server test uses to read the answer cache.
        var kor = await new ScoringService(content, learned, null!, null!).JudgeSentenceAsync(1, exam.UnitId, exam.SentenceId, "-", plan.Chunks.Length,
            exam.GetEngChunks(), await new ReadingSyntaxRule(content).LoadKoreanAnswersAsync(exam.SentenceId), ["씨앗이", "필요하다", "물을"]);

        // An exact accepted chunk scores 100 by MORPH or ADMIN, and a partial one scores 50 by
        // MORPH.
        Assert.Equal([("MORPH", 100d), ("ADMIN", 100d), ("MORPH", 50d)], kor.Select(k => (k.GradeStep, k.Score)));
    }

    [Fact]
    public async Task Row_sent_in_progress_goes_again_once_completed_and_a_refused_one_stays_back()
    {
        await _db.InitializeAsync();
        var store = new ReadingResultStore(_db);
        var outbox = new ReadingResultOutbox(_db);
        var id = await store.StartRowAsync(101, 12, 1);

        // A row is already taken while still in progress; completing it between the take and the
        // accept makes the next take return it again.
        var early = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        await _db.MarkReadingResultCompletedAsync(id);
        await outbox.AcceptedAsync(early, default);

        var done = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.True(done.Head!.IsCompleted);
        // Score stays null because the row was marked completed directly, without CompleteAsync
        // and a ResultBody.
        Assert.Null(done.Head.Score);
        // A rejected letter is held back, so the next take returns nothing.
        await outbox.RejectedAsync(done);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Finished_unit_moves_the_reading_place_to_the_next_unit_once_a_day()
    {
        await _db.InitializeAsync();
        // Step 6 of unit 1 is stored as progress as given.
        await _db.UpdateReadingProgressAsync(101, 1, 6);
        Assert.Equal((1, 6, 0), await _db.GetReadingProgressAsync(101));

        await _db.UpdateReadingProgressAsync(101, 1, 0);
        // Finishing with step 0 and MarkUnitStudiedAsync(true) moves the place to unit 2 at step
        // 0.
        await _db.MarkUnitStudiedAsync(101, "READING", true, 1);
        Assert.Equal((2, 0, 0), await _db.GetReadingProgressAsync(101));

        // A further call with false leaves the place on unit 2.
        await _db.MarkUnitStudiedAsync(101, "READING", false, 1);
        Assert.Equal((2, 0, 0), await _db.GetReadingProgressAsync(101));
    }

    [Fact]
    public async Task Step6_translation_graded_by_the_mini_server_refuses_a_wrong_chunk_passes_the_reference_and_learns_only_the_pass()
    {
        var content = ServedContent.Service(_dir);
        var learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
        await learned.InitializeAsync();
        // Unlike the earlier step 6 test, this grader has a mini-server GPT client, an API and a
        // log taken from Central.
        var grader = new ScoringService(content, learned,
            new MiniServerGptClient(new HttpClient(), Central.Config("MiniServerBaseUrl", Central.StandIn), Central.Api()), Central.Log);
        var exam = (await content.GetReadingSyntaxSentencesAsync(100110011)).Skip(1).First();
        var kor = exam.GetKorChunks();

        // No accepted answers are passed, and the first chunk is replaced with an unrelated phrase
        // while the rest match the reference chunks.
        var graded = await grader.JudgeSentenceAsync(1, exam.UnitId, exam.SentenceId, "-", kor.Length, exam.GetEngChunks(),
            [], ["아무 말", .. kor[1..]]);

        // The replaced chunk is judged WRONG with 0, and each reference chunk passes as GPT_1 with
        // 100.
        Assert.Equal([("WRONG", 0), .. kor[1..].Select(_ => ("GPT_1", 100))], graded.Select(g => (g.GradeStep, g.Score)));
        // Only the passed chunks are written to the learned cache, in chunk order.
        Assert.Equal(kor[1..], (await learned.GetCachedAnswersAsync(1, exam.UnitId, exam.SentenceId, "-")).Select(e => e.KorInput));
    }
}

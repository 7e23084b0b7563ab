/*
 * Runs level-test sittings against a temporary data file: LevelTestSessionService grades each
 * answer, each answer is logged with its verdict, and LevelTestOutbox hands the finished
 * submission out as one letter. One test follows that letter through acceptance and one checks
 * allowed grammar answers. Two drive the word, grammar and reading decisions over content served
 * from the test folder, and the last of them checks the letter's final levels and log count.
 * Dispose releases pooled connections before deleting the folder.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.Tests.Content;
using Selmelin.Tests.Points;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.LevelTest;

/// <summary>A level-test sitting kept in SQLite and taken by LevelTestOutbox; grading against the stand-in on 127.0.0.1:5080.</summary>
public sealed class LevelTestSubmissionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-leveltest-").FullName;
    private readonly DataDatabaseService _db;

    public LevelTestSubmissionTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Finished_sitting_is_graded_kept_and_sent_once_with_its_answers()
    {
        await _db.InitializeAsync();
        var service = new LevelTestSessionService(null!, new LevelTestApiClient(PointVaultTests.StandInApi.Create()));
        var outbox = new LevelTestOutbox(_db, new LogService(Path.Combine(_dir, "logs")));
        var word = new LevelTestWordItem { WordId = 11, Level = 3, Word = "apple", PrimaryMeaning = "사과" };

        // The header is stored under a new id, and the sequence for this academy and submission
        // code pair starts at 1.
        var id = await _db.InsertLevelTestSubmissionHeaderAsync("A1", "260101-Kim", "Kim", "중1", "1년 이하", "중", 2, "1년", "", "", "");
        Assert.Equal(1, await _db.GetLevelTestSubmissionSequenceAsync("A1", "260101-Kim"));
        // Each answer is graded by the service and logged in order: the primary meaning passes and
        // the blank fails, and the letter's logs repeat that order below.
        foreach (var answer in new[] { "사과", "" })
            await _db.InsertLevelTestLogAsync(id, "WORD", 3, 1, word.WordId, answer, await service.GradeWordAnswerAsync(word, answer), null);
        await _db.UpdateLevelTestSubmissionWordFinalLevelAsync(id, 3);
        // Without completed_at the sitting is not taken, even with a word level already set.
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 0)));

        // Setting completed_at makes the outbox take the sitting; the value is written in the
        // round-trip "o" format.
        await _db.UpdateLevelTestSubmissionCompletedAtAsync(id, AppClock.Now.ToString("o"));
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 0)));
        // The key is the submission id as text, and the route is the level-test submit endpoint.
        Assert.Equal(("LEVELTEST", id.ToString(), "/api/level-test/submit"), (letter.Module, letter.Key, letter.Route));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(("260101-Kim", 3), (body.GetProperty("submission_code").GetString(), body.GetProperty("word_final_level").GetInt32()));
        Assert.Equal([true, false], body.GetProperty("logs").EnumerateArray().Select(l => l.GetProperty("is_correct").GetBoolean()));

        // After acceptance there is nothing left to take and the logs are deleted, while the
        // sequence for the same pair still reads 1.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 0)));
        Assert.Empty(await _db.GetLevelTestLogsBySubmissionIdAsync(id));
        Assert.Equal(1, await _db.GetLevelTestSubmissionSequenceAsync("A1", "260101-Kim"));
    }

    [Fact]
    public async Task Grammar_answer_passes_on_an_allowed_answer_as_well_as_the_primary_one()
    {
        var service = new LevelTestSessionService(null!, new LevelTestApiClient(PointVaultTests.StandInApi.Create()));
        var item = new LevelTestGrammarItem { GrammarId = 7, PrimaryAnswer = "I am happy.", AllowedAnswers = ["I'm happy."] };

        Assert.True(await service.GradeGrammarAnswerAsync(item, "I'm happy"));
        Assert.False(await service.GradeGrammarAnswerAsync(item, "I happy"));
    }

    [Fact]
    public async Task Word_section_passed_at_every_level_climbs_the_served_content_to_the_ceiling()
    {
        var service = new LevelTestSessionService(ServedContent.Service(_dir), null!);
        var (level, arrival) = (1, LevelTestArrival.Start);
        LevelTestWordBatchDecision word;
        // Each pass loads both batches of the level, ten items each, decides batch 1 with 9 right,
        // and feeds NextLevel and ArrivalForNext into the next pass. 9 right moves up every time
        // until level 10 confirms at the ceiling.
        do
        {
            Assert.Equal((10, 10), ((await service.LoadWordBatchAsync(level, 1)).Count, (await service.LoadWordBatchAsync(level, 2)).Count));
            word = await service.DecideWordBatchAsync(level, 9, 1, arrival);
            (level, arrival) = (word.NextLevel, word.ArrivalForNext);
        } while (word.Decision != LevelTestDecision.Confirm);

        Assert.Equal((10, LevelTestConfirmReason.MaxLevelCeiling), (word.FinalLevel, word.ConfirmReason));
    }

    [Fact]
    public async Task Guest_sitting_runs_word_grammar_and_reading_on_the_served_content_to_a_sent_result()
    {
        await _db.InitializeAsync();
        var service = new LevelTestSessionService(ServedContent.Service(_dir), new LevelTestApiClient(PointVaultTests.StandInApi.Create()));
        var outbox = new LevelTestOutbox(_db, new LogService(Path.Combine(_dir, "logs")));
        const string grade = "초등 1~2학년";
        var id = await _db.InsertLevelTestSubmissionHeaderAsync("LOCAL-ACADEMY", "260101-Guest", "Guest", grade, "1년 이하", "중", 1, "없음", "", "", "");
        // Awaits the grading task, logs the answer with its verdict under the submission id, and
        // returns the verdict so the callers can count right answers.
        async Task<bool> LogAsync(string phase, int level, int batchNo, int questionId, string answer, Task<bool> grading)
        {
            var ok = await grading;
            await _db.InsertLevelTestLogAsync(id, phase, level, batchNo, questionId, answer, ok, null);
            return ok;
        }

        // Words: level 1 passed with accepted meanings, level 2 left blank, so level 1 is confirmed.
        var (level, batch, arrival) = (LevelTestSessionService.MapWordStartLevel(grade, "1년 이하", "중"), 1, LevelTestArrival.Start);
        LevelTestWordBatchDecision word;
        do
        {
            int correct = 0, answered = 0;
            foreach (var item in await service.LoadWordBatchAsync(level, batch))
            {
                // At level 1 the first allowed meaning is given, or the primary one when none is
                // listed; every other level is left blank.
                var answer = level == 1 ? item.AllowedMeanings.FirstOrDefault() ?? item.PrimaryMeaning : "";
                if (await LogAsync("WORD", level, batch, item.WordId, answer, service.GradeWordAnswerAsync(item, answer))) correct++;
                // Answering stops once the rest of the batch cannot change the outcome, and this
                // sets the word log count. Nine right at level 1 already fix a move up, and five
                // blanks at level 2 already fix a move down, which after arriving from below
                // confirms level 1.
                if (LevelTestSessionService.IsBatchOutcomeDetermined(correct, ++answered, batch)) break;
            }
            // NextBatchNo carries an add-ten decision into batch 2 of the same level.
            word = await service.DecideWordBatchAsync(level, correct, batch, arrival);
            (level, batch, arrival) = (word.NextLevel, word.NextBatchNo, word.ArrivalForNext);
        } while (word.Decision != LevelTestDecision.Confirm);

        // Grammar: band 1 answered right moves up to band 2, whose first three items left blank confirm its entrance level.
        var band = LevelTestSessionService.MapGrammarStartBand(word.FinalLevel, grade, "없음");
        var bandLevel = LevelTestSessionService.BandEntrance(band);
        // Both batches of the entrance level are answered with their primary answers, and all 20
        // are right.
        var items = (await service.LoadGrammarBatchAsync(bandLevel, 1)).Concat(await service.LoadGrammarBatchAsync(bandLevel, 2)).ToList();
        var right = 0;
        foreach (var item in items)
            if (await LogAsync("GRAMMAR", bandLevel, item.BatchNo, item.GrammarId, item.PrimaryAnswer, service.GradeGrammarAnswerAsync(item, item.PrimaryAnswer))) right++;
        var floor = LevelTestSessionService.GrammarFloorBand(grade);
        // Band 1 is exhausted with no wrong answers and moves up; its NextBand and ArrivalForNext
        // feed the next decision.
        var up = await service.DecideGrammarBandAsync(band, right, items.Count - right, true, LevelTestArrival.Start, floor);
        // Only the first three items of band 2 are answered, all blank, and those three wrong
        // answers confirm band 2's entrance level.
        var upper = (await service.LoadGrammarBatchAsync(LevelTestSessionService.BandEntrance(up.NextBand), 1)).Take(3).ToList();
        foreach (var item in upper)
            await LogAsync("GRAMMAR", item.Level, item.BatchNo, item.GrammarId, "", service.GradeGrammarAnswerAsync(item, ""));
        var grammar = await service.DecideGrammarBandAsync(up.NextBand, 0, upper.Count, false, up.ArrivalForNext, floor);

        // Reading: every planned sentence translated as its reference.
        var center = LevelTestSessionService.ResolveReadingCenterBand(grammar.FinalLevel, word.FinalLevel);
        var plan = await service.LoadReadingPlanAsync(center);
        // The reading tier doubles as the batch number in the log, and every reference translation
        // must pass.
        foreach (var p in plan)
            Assert.True(await LogAsync("READING", p.Level, (int)p.Tier, p.Item.ReadingId, p.Item.PrimaryTranslation, service.GradeReadingAnswerAsync(p.Item, p.Item.PrimaryTranslation)));

        // Final levels are written before completed_at, because the outbox takes a sitting only
        // once completed_at is set.
        await _db.UpdateLevelTestSubmissionWordFinalLevelAsync(id, word.FinalLevel);
        await _db.UpdateLevelTestSubmissionGrammarFinalLevelAsync(id, grammar.FinalLevel);
        // The reading level is derived from the center band and comes to 3 here.
        await _db.UpdateLevelTestSubmissionReadingFinalLevelAsync(id, LevelTestSessionService.ReadingCenterLevel(center));
        await _db.UpdateLevelTestSubmissionCompletedAtAsync(id, AppClock.Now.ToString("o"));

        // The grammar section has twenty items, all right, and the reading plan has nine
        // sentences.
        Assert.Equal((LevelTestConfirmReason.ReturnedFromUpper, 20, 20, 9), (word.ConfirmReason, items.Count, right, plan.Count));
        var body = JsonSerializer.SerializeToElement(Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 0))).Body);
        Assert.Equal((1, 3, 3), (body.GetProperty("word_final_level").GetInt32(), body.GetProperty("grammar_final_level").GetInt32(), body.GetProperty("reading_final_level").GetInt32()));
        // The letter holds 9 + 5 word answers, 20 + 3 grammar answers and 9 reading answers.
        Assert.Equal(9 + 5 + 20 + 3 + 9, body.GetProperty("logs").GetArrayLength());
    }
}

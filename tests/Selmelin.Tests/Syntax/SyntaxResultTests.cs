/*
 * Follows a syntax lesson row through SyntaxResultStore and SyntaxResultOutbox on a throwaway data
 * database. The row is started with logs, resumed, completed with its scores, and sent as one
 * letter carrying logs and masteries. A further test opens a new student's lesson on the served
 * content and checks that the reference answers score full marks for both the chunk split and the
 * Korean translation. Another test checks that a rejected letter is not offered again. Each test
 * initializes its own database under a fresh temporary folder.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Syntax.Services;
using Selmelin.Tests.Content;
using Selmelin.Tests.Points;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using static Selmelin.Learning.Syntax.Services.SyntaxSessionService;

namespace Selmelin.Tests.Syntax;

public sealed class SyntaxResultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-syntax-").FullName;
    private readonly DataDatabaseService _db;

    /// <summary>
    /// The database file is only named here; each test calls InitializeAsync itself.
    /// </summary>
    public SyntaxResultTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Builds a log with one chunk. A correct chunk scores 100/100/100, a wrong one 50/100/75, and
    /// the tag is always SVO.
    /// </summary>
    private static SyntaxLogEntry Log(int sentenceId, int stepType, string listType, bool chunkOk) => new()
    {
        SentenceId = sentenceId, StepType = stepType, ListType = listType, TagCode = "SVO",
        IsCorrect = chunkOk, SyntaxScore = chunkOk ? 100 : 50, KorScore = 100, SentenceScore = chunkOk ? 100 : 75,
        Chunks = [new SyntaxLogChunkEntry { ChunkIdx = 0, ChunkCode = "S", SyntaxCorrect = chunkOk, StudentKorInput = "소년은", KorCorrect = true, KorScore = 100, GradeStep = "CACHE" }],
    };

    [Fact]
    public async Task Lesson_row_is_started_resumed_completed_and_sent_with_its_logs_as_one_letter()
    {
        await _db.InitializeAsync();
        var store = new SyntaxResultStore(_db);
        var outbox = new SyntaxResultOutbox(_db);

        // Starts inning 1 of unit 205 for student 101.
        var id = await store.StartRowAsync(101, 205, 1);
        // Logs a step-1 log for sentence 7 and a step-2 REVIEW log for sentence 9.
        await _db.InsertSyntaxLogsAsync(id, 101, [Log(7, 1, "-", true), Log(9, 2, "REVIEW", false)]);
        await store.MarkStepAsync(id, 2);
        // After the step-2 mark, the open row reports inning 1 and step 2.
        Assert.Equal(new IncompleteRow(id, 1, 2), await store.FindIncompleteAsync(101, 205));

        // Resuming at step 2 drops that step's REVIEW log and keeps the step-1 log with its chunk
        // input.
        await store.PrepareResumeAsync(id, 2);
        var kept = Assert.Single(await _db.GetSyntaxLogDetailsByResultIdAsync(id));
        Assert.Equal((7, 1, "소년은"), (kept.SentenceId, kept.StepType, kept.Chunks[0].StudentKorInput));

        // The store's scores and counts must be set before CompleteAsync, because the letter reads
        // them from the completed row.
        store.ScoreFirst = 80;
        store.ScoreReview = 60;
        store.TotalCount = 2;
        store.CorrectCount = 1;
        await store.CompleteAsync(id, 240, new ResultBody { Score = 70 });
        // Adds the SVO mastery, which has to exist before the letter is taken so it appears under
        // masteries.
        await _db.InsertSyntaxMasteryAsync(101, "SVO", 205, 208);
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, 205));
        Assert.NotNull(await _db.GetTodaySyntaxResultAsync(101, 205));

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        // Score 70 comes from the ResultBody, and the counts 1 of 2 come from the store.
        Assert.Equal((true, 70, 1, 2), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(60, body.GetProperty("scoreReview").GetInt32());
        // The letter carries one log, because the resume deleted the other.
        var log = Assert.Single(body.GetProperty("logs").EnumerateArray());
        Assert.Equal("CACHE", log.GetProperty("chunks")[0].GetProperty("gradeStep").GetString());
        Assert.Equal("SVO", body.GetProperty("masteries")[0].GetProperty("tagCode").GetString());

        // Once the letter is accepted, the row is no longer taken.
        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Lesson_for_a_new_student_opens_on_the_served_content_and_its_exam_is_passed_with_the_reference_chunks()
    {
        await _db.InitializeAsync();
        var content = ServedContent.Service(_dir);
        var learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
        await learned.InitializeAsync();
        var session = new SyntaxSessionService(content, _db, new StudentRecordApiClient(PointVaultTests.StandInApi.Create()));
        // A new student's SYNTAX place is a sequence number, which is then mapped to a unit id.
        var (seq, _) = await _db.GetUnitRangeToStudyAsync(101, "SYNTAX");
        var unit = (await session.GetUnitAsync((await content.GetSyntaxUnitIdOfSeqAsync(seq))!.Value))!;
        var study = await session.LoadStudySentencesAsync(unit.UnitId);
        // The demo part built from the study sentences must not be empty.
        Assert.NotEmpty(SyntaxDemoScript.DemoPart(study));
        Assert.NotNull(await content.GetSyntaxCourseNameAsync(unit.CourseId));

        var grader = new ScoringService(content, learned, null!, null!);
        var solo = SyntaxDemoScript.SoloPart(study, await session.LoadExamSentencesAsync(unit.UnitId));
        Assert.NotEmpty(solo);
        // For each exam sentence, chunks copied from the plan's own reference chunks must score a
        // full ratio of 1.
        foreach (var s in solo)
        {
            var plan = SyntaxDemoScript.Build(s, unit.UnitTitle, unit.CourseId, true);
            var chunks = plan.Chunks.Select(c => new StudentChunk { WordIndices = [.. c.WordIndices], ComponentCode = c.Role, Kind = c.Kind }).ToList();
            Assert.Equal(1d, JudgeSentence(plan, s.SentenceId, chunks, plan.Form?.Kind).ScoreRatio);
            // The reference Korean chunks are graded against the stored answers, and every chunk
            // must score 100.
            var kor = await grader.JudgeSentenceAsync(unit.CourseId, unit.UnitId, s.SentenceId, "-", plan.Chunks.Length,
                s.GetEngChunks(), await session.LoadKoreanAnswersAsync(s.SentenceId), s.GetKorChunks());
            Assert.All(kor, k => Assert.Equal(100, k.Score));
        }
        // A three-piece translation that is not the reference grades as MORPH 100, ADMIN 100,
        // MORPH 50.
        var other = await grader.JudgeSentenceAsync(unit.CourseId, unit.UnitId, solo[0].SentenceId, "-", 3,
            solo[0].GetEngChunks(), await session.LoadKoreanAnswersAsync(solo[0].SentenceId), ["그녀가", "달린다", "빨리"]);
        Assert.Equal([("MORPH", 100d), ("ADMIN", 100d), ("MORPH", 50d)], other.Select(k => (k.GradeStep, k.Score)));

        var store = new SyntaxResultStore(_db);
        var id = await store.StartRowAsync(101, unit.UnitId, 1);
        (store.ScoreFirst, store.TotalCount, store.CorrectCount) = (100, solo.Count, solo.Count);
        await store.CompleteAsync(id, 240, new ResultBody { Score = 100 });
        // The review unit is this unit plus the review interval for count 1.
        var reviewUnit = unit.UnitId + await session.GetSyntaxReviewIntervalAsync(1);
        // Storing the mastery at reviewUnit is what makes review sentences load for that unit
        // below.
        await _db.InsertSyntaxMasteryAsync(101, unit.TagCode, unit.UnitId, reviewUnit);

        Assert.NotNull(await _db.GetTodaySyntaxResultAsync(101, unit.UnitId));
        Assert.NotEmpty(await session.LoadReviewSentencesAsync(101, reviewUnit));
    }

    [Fact]
    public async Task Refused_letter_is_not_taken_again()
    {
        await _db.InitializeAsync();
        var outbox = new SyntaxResultOutbox(_db);
        // The row is only started, yet it is taken as a letter.
        await new SyntaxResultStore(_db).StartRowAsync(101, 205, 1);

        // After rejection, the next take returns nothing.
        await outbox.RejectedAsync(Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101))));

        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }
}

using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.Syntax;

public sealed class SyntaxResultTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-syntax-").FullName;
    private readonly DataDatabaseService _db;

    public SyntaxResultTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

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

        var id = await store.StartRowAsync(101, 205, 1);
        await _db.InsertSyntaxLogsAsync(id, 101, [Log(7, 1, "-", true), Log(9, 2, "REVIEW", false)]);
        await store.MarkStepAsync(id, 2);
        Assert.Equal(new IncompleteRow(id, 1, 2), await store.FindIncompleteAsync(101, 205));

        await store.PrepareResumeAsync(id, 2);
        var kept = Assert.Single(await _db.GetSyntaxLogDetailsByResultIdAsync(id));
        Assert.Equal((7, 1, "소년은"), (kept.SentenceId, kept.StepType, kept.Chunks[0].StudentKorInput));

        store.ScoreFirst = 80;
        store.ScoreReview = 60;
        store.TotalCount = 2;
        store.CorrectCount = 1;
        await store.CompleteAsync(id, 240, new ResultBody { Score = 70 });
        await _db.InsertSyntaxMasteryAsync(101, "SVO", 205, 208);
        Assert.Equal(1, await store.MaxCompletedInningAsync(101, 205));
        Assert.NotNull(await _db.GetTodaySyntaxResultAsync(101, 205));

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101)));
        Assert.Equal(await store.ResultUidAsync(id), letter.Key);
        Assert.Equal((true, 70, 1, 2), (letter.Head!.IsCompleted, letter.Head.Score, letter.Head.CorrectCount, letter.Head.SentenceCount));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(60, body.GetProperty("scoreReview").GetInt32());
        var log = Assert.Single(body.GetProperty("logs").EnumerateArray());
        Assert.Equal("CACHE", log.GetProperty("chunks")[0].GetProperty("gradeStep").GetString());
        Assert.Equal("SVO", body.GetProperty("masteries")[0].GetProperty("tagCode").GetString());

        await outbox.AcceptedAsync(letter, default);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }

    [Fact]
    public async Task Refused_letter_is_not_taken_again()
    {
        await _db.InitializeAsync();
        var outbox = new SyntaxResultOutbox(_db);
        await new SyntaxResultStore(_db).StartRowAsync(101, 205, 1);

        await outbox.RejectedAsync(Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 101))));

        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 101)));
    }
}

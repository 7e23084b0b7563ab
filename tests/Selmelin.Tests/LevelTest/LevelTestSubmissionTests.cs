using System.Text.Json;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.LevelTest.Services;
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

        var id = await _db.InsertLevelTestSubmissionHeaderAsync("A1", "260101-Kim", "Kim", "중1", "1년 이하", "중", 2, "1년", "", "", "");
        Assert.Equal(1, await _db.GetLevelTestSubmissionSequenceAsync("A1", "260101-Kim"));
        foreach (var answer in new[] { "사과", "" })
            await _db.InsertLevelTestLogAsync(id, "WORD", 3, 1, word.WordId, answer, await service.GradeWordAnswerAsync(word, answer), null);
        await _db.UpdateLevelTestSubmissionWordFinalLevelAsync(id, 3);
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, 0)));

        await _db.UpdateLevelTestSubmissionCompletedAtAsync(id, AppClock.Now.ToString("o"));
        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, 0)));
        Assert.Equal(("LEVELTEST", id.ToString(), "/api/level-test/submit"), (letter.Module, letter.Key, letter.Route));
        var body = JsonSerializer.SerializeToElement(letter.Body);
        Assert.Equal(("260101-Kim", 3), (body.GetProperty("submission_code").GetString(), body.GetProperty("word_final_level").GetInt32()));
        Assert.Equal([true, false], body.GetProperty("logs").EnumerateArray().Select(l => l.GetProperty("is_correct").GetBoolean()));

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
}

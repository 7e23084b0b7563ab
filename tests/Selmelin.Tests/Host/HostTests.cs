using System.Net.Http.Json;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Points;
using Selmelin.WPF.AppHost.Extensions;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.Tests.Host;

/// <summary>The learning host, screen runner and result loop as AddHostInfrastructure joins them, with Grammar's store and outbox.</summary>
public sealed class HostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-host-").FullName;
    private readonly DataDatabaseService _db;
    private readonly ServiceProvider _services;

    public HostTests()
    {
        _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(Central.Config("CentralServerBaseUrl", Central.StandIn));
        services.AddSingleton(Central.Log);
        services.AddSingleton(_db);
        services.AddHostInfrastructure("teacher");
        services.AddSingleton(PointVaultTests.StandInApi.Create());
        services.AddGrammarModule();
        _services = services.BuildServiceProvider();
        // The session is logged in as student 101 before each test, the same id the outbox round
        // in the lesson test asks for.
        _services.GetRequiredService<SessionService>().Login("S101", "student", new StudentInfo { StudentId = 101, Name = "Kim Minji" });
    }

    public void Dispose()
    {
        // The provider is disposed and pools are cleared first, releasing handles that could keep
        // the folder from being deleted.
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Lesson_is_started_stepped_resumed_completed_and_synced_to_the_stand_in()
    {
        await _db.InitializeAsync();
        var host = _services.GetRequiredService<ILearningHost>();
        // The store comes from a new scope, and the same instance is used for every start and for
        // the completion, so the counts set below are the ones it completes with.
        var store = _services.CreateScope().ServiceProvider.GetRequiredService<GrammarResultStore>();
        var slot = new LearningSlot { Module = "GRAMMAR", UnitNo = 12 };

        // The first start opens a new row at inning 1 with no steps done.
        var first = await host.StartAsync(store, slot);
        Assert.Equal((false, 1, 0), (first.IsResume, first.Inning, first.LastStepNo));
        host.StepShown("video");
        await host.StepDoneAsync(1);
        host.StepLeft();

        // Starting the same slot again resumes the open row instead of opening another, and
        // reports step 1 as the last one done.
        var resumed = await host.StartAsync(store, slot);
        Assert.Equal((true, first.ResultId, 1), (resumed.IsResume, resumed.ResultId, resumed.LastStepNo));
        host.StepShown("exam");
        // Counts are set on the store before CompleteAsync, which completes the row already open
        // and returns its id.
        store.TotalCount = 10;
        store.CorrectCount = 9;
        var id = await host.CompleteAsync(new ResultBody { Score = 90 });
        Assert.Equal(first.ResultId, id);
        // Both screens, shown before and after the break, are queued for sync in the order they
        // were shown.
        Assert.Equal(["video", "exam"], (await _db.GetLearningStepsForSyncAsync("GRAMMAR", id)).Select(s => s.StepCode));

        // The award for this result is 10 here.
        Assert.Equal(10, await host.WaitAwardAsync(id));
        // After one sync the queued steps are gone and the grammar outbox has nothing left for
        // student 101, so the result counts as sent.
        await host.SyncNowAsync();
        Assert.Empty(await _db.GetLearningStepsForSyncAsync("GRAMMAR", id));
        Assert.Empty(await new GrammarResultOutbox(_db).TakeAsync(new SyncRound(10, false, 101)));

        // With the earlier row completed, the next start of the slot opens inning 2.
        var next = await host.StartAsync(store, slot);
        Assert.Equal((false, 2), (next.IsResume, next.Inning));
    }

    [Theory]
    [InlineData(true, SyncState.Rejected)]  // the server answers success=false: refused, not sent
    [InlineData(false, 0)]                  // nobody answers: left for the next round
    public async Task Letter_not_accepted_is_never_marked_sent(bool answers, int state)
    {
        await _db.InitializeAsync();
        var store = new GrammarResultStore(_db);
        var id = await store.StartRowAsync(101, 7, 1);
        await store.CompleteAsync(id, 60, new ResultBody { Score = 50 });
        using var server = new OneAnswerServer("{\"success\":false}");
        // The other address has no listener, so the post fails without any answer.
        var baseUrl = answers ? server.BaseUrl : "http://127.0.0.1:1";
        var loop = new ResultLoop([new GrammarResultOutbox(_db)], [], OneServerApi.Create(baseUrl),
            _services.GetRequiredService<SessionService>(), Central.Log);

        await loop.SyncNowAsync();

        await using var conn = new SqliteConnection($"Data Source={_db.DbPath}");
        // sync_state is read as an int, which is why the cases give SyncState.Rejected and 0 for
        // the same column.
        Assert.Equal(state, await conn.ExecuteScalarAsync<int>("SELECT sync_state FROM DATA_GRAMMAR_RESULT WHERE result_id = @id", new { id }));
    }

    /// <summary>IApiService posting to one base address.</summary>
    public class OneServerApi : DispatchProxy
    {
        private HttpClient _http = null!;

        /// <summary>
        /// DispatchProxy.Create builds a generated subclass of OneServerApi that implements
        /// IApiService. The cast through object reaches that instance so its client can be set
        /// right after creation.
        /// </summary>
        public static IApiService Create(string baseUrl)
        {
            var api = Create<IApiService, OneServerApi>();
            ((OneServerApi)(object)api)._http = new HttpClient { BaseAddress = new Uri(baseUrl) };
            return api;
        }

        /// <summary>
        /// Only PostRawAsync is served: its first argument is the route relative to BaseAddress and
        /// its second is the body sent as JSON, and the posting task is returned as the call's
        /// result. Any other IApiService member throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "PostRawAsync" => _http.PostAsJsonAsync((string)args![0]!, args[1]),
            _ => throw new NotSupportedException(method.Name),
        };
    }
}

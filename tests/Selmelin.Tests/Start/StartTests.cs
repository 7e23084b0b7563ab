/*
 * Exercises program start-up against a temporary data database: creating and reopening both local
 * databases, the dashboard queries over seeded rows, and login through AuthServiceWithLocation.
 * Login needs a device activation to pass the location check. It fills SessionService and
 * AcademyContext, and logout empties them. A finished grammar and syntax lesson, sent by
 * ResultLoop, moves the next login to the next unit, and a pending phonics level move is
 * acknowledged once. StandInApi is a DispatchProxy over IApiService that forwards raw HTTP calls
 * and the bearer token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Syntax.Services;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Content;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Academy.Services.Auth;
using Selmelin.WPF.CentralClient.Services.Security;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Startup;

/// <summary>The program's start: its two local databases, the dashboard's reads and the login against the stand-in on 127.0.0.1:5080.</summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Every test gets its own folder, so database files never carry over between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-start-").FullName;
    private readonly DataDatabaseService _data;

    public StartTests()
    {
        _data = new DataDatabaseService(Path.Combine(_dir, "data", "selmelin_data.db"));
        // A constructor cannot await, so initialization blocks until the tables exist.
        _data.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Seeds rows with raw SQL on a short-lived connection to the data database.
    /// </summary>
    private void Exec(string sql, object? args = null)
    {
        using var conn = new SqliteConnection($"Data Source={_data.DbPath}");
        conn.Execute(sql, args);
    }

    [Fact]
    public async Task Both_databases_start_in_an_empty_folder_and_keep_the_student_on_the_next_start()
    {
        var learned = new LearnedDatabaseService(Path.Combine(_dir, "learned", "selmelin_learned.db"));
        await learned.InitializeAsync();
        // Stores the student with a single WORD place, level 3 unit 4, which must survive the
        // restart below.
        await _data.UpsertStudentFromServerAsync(7, "AC", "S7", "Kim", 2, true, "tok", "", new() { new UserLocSync { ModuleName = "WORD", CurrentLevel = 3, CurrentUnit = 4 } });

        // New service objects over the existing files act as a second program start; the test
        // expects the rows still to be there afterwards.
        await new DataDatabaseService(_data.DbPath).InitializeAsync();
        await new LearnedDatabaseService(learned.DbPath).InitializeAsync();

        var student = await _data.GetStudentByCodeAsync("S7");
        Assert.Equal((7, "Kim", "AC", true), (student!.StudentId, student.Name, student.AcademyCode, student.OrientationCompleted));
        Assert.Equal(3, (await _data.GetWordUserLocAsync(7))!.CurrentLevel);
        using var conn = new SqliteConnection($"Data Source={learned.DbPath}");
        // The learned database must have created at least one table whose name starts with
        // LEARNED_.
        Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name LIKE 'LEARNED_%'") > 0);
    }

    [Fact]
    public async Task Dashboard_reads_track_today_state_and_todays_final_score()
    {
        // Today is written in the same text form the queries compare against, taken from AppClock
        // so it matches the code under test.
        var today = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // WORD rows for student 7: 55 finished on 2000-01-01, 85 finished today, and 20
        // unfinished. The student 8 row must be ignored. The GRAMMAR place was last updated on
        // 2000-01-01.
        Exec("""
            INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit, updated_at) VALUES
                (7, 'WORD', 2, 5, @today), (7, 'GRAMMAR', 1, 3, '2000-01-01 09:00:00');
            INSERT INTO DATA_WORD_RESULT (student_id, level, unit_no, score_final, started_at, completed_at, is_completed) VALUES
                (7, 2, 4, 55, @today, '2000-01-01 09:00:00', 1),
                (7, 2, 4, 85, @today, @today, 1),
                (7, 2, 5, 20, @today, @today, 0),
                (8, 2, 4, 10, @today, @today, 1);
            """, new { today });

        var track = await _data.GetDomainTrackStatusAsync(7);
        // Tracks come back ordered by module name, GRAMMAR before WORD.
        Assert.Equal(new[] { ("GRAMMAR", 1, 3), ("WORD", 2, 5) }, track.Tracks.Select(t => (t.ModuleName, t.CurrentLevel, t.CurrentUnit)));

        // WORD, with a unit finished today, gives Empty. GRAMMAR, last updated on 2000-01-01, and
        // SYNTAX, with no place at all, give Available.
        Assert.Equal(StudyAvailability.Empty, await _data.ShouldStudyTodayAsync(7, "WORD", "AC"));
        Assert.Equal(StudyAvailability.Available, await _data.ShouldStudyTodayAsync(7, "GRAMMAR", "AC"));
        Assert.Equal(StudyAvailability.Available, await _data.ShouldStudyTodayAsync(7, "SYNTAX", "AC"));

        // Only student 7's completed row finished today counts, so the result is 85; modules with
        // no such row return null.
        Assert.Equal(85, await _data.GetTodayScoreFinalAsync(7, "WORD"));
        Assert.Null(await _data.GetTodayScoreFinalAsync(7, "GRAMMAR"));
        Assert.Null(await _data.GetTodayScoreFinalAsync(7, "LISTENING"));
        Assert.Null(await _data.GetTodayScoreFinalAsync(7, "PHONICS"));
    }

    [Fact]
    public async Task Location_is_checked_from_the_activated_device_before_login_and_login_loads_the_student()
    {
        // The activation is kept under this test-only app type so that clearing it touches nothing
        // else.
        const string appType = "start-test-device";
        var session = new SessionService();
        var academy = new AcademyContext();
        // Activation is bound to this machine's fingerprint and carries the academy code that
        // login later copies into AcademyContext.
        ActivationStore.Save(new ActivationInfo(appType, DeviceFingerprint.Get(), 1, "Local Academy", DateTime.Now, "LOCAL-ACADEMY"));
        // The finally block clears the activation even if an assert throws.
        try
        {
            IAuthService auth = new AuthServiceWithLocation(session, _data, Central.Api(appType), academy);
            Assert.True(await auth.VerifyLocationAsync());

            var result = await auth.LoginAsync("S101");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(("Kim Minji", 101, true), (result.Student!.Name, result.Student.StudentId, result.Student.OrientationCompleted));
            // Login stores the very same student object it returns.
            Assert.Same(result.Student, session.CurrentStudent);
            Assert.Equal("LOCAL-ACADEMY", academy.Code);

            // Logout clears both the student and the academy code.
            await auth.LogoutAsync();
            Assert.Null(session.CurrentStudent);
            Assert.Equal("", academy.Code);
        }
        finally { ActivationStore.Clear(appType); }
        // With the activation cleared, a fresh service fails the location check.
        Assert.False(await new AuthServiceWithLocation(session, _data, Central.Api(appType), academy).VerifyLocationAsync());
    }

    [Fact]
    public async Task Next_login_after_a_finished_unit_gives_the_next_unit_in_the_modules_own_numbering()
    {
        var session = new SessionService();
        var api = Central.Api();
        var auth = new AuthServiceWithLocation(session, _data, api, new AcademyContext());
        // Reads a module's current unit from the dashboard places of student 102.
        async Task<int> Unit(string module) => (await _data.GetUserLocsForDashboardAsync(102)).Single(l => l.ModuleName == module).CurrentUnit;
        Assert.True((await auth.LoginAsync("S102")).Success);
        // SYNTAX's place holds a sequence number, so it is turned into a unit id before a row is
        // started.
        var (grammarUnit, seq) = (await Unit("GRAMMAR"), await Unit("SYNTAX"));
        var syntaxUnit = (await ServedContent.Service(_dir).GetSyntaxUnitIdOfSeqAsync(seq))!.Value;
        // For each module, one row is started and completed with score 90.
        foreach (var (store, unit) in new (IResultStore, int)[] { (new GrammarResultStore(_data), grammarUnit), (new SyntaxResultStore(_data), syntaxUnit) })
            await store.CompleteAsync(await store.StartRowAsync(102, unit, 1), 60, new ResultBody { Score = 90 });

        // Sending the completed rows now is what lets the next login return advanced places.
        await new ResultLoop([new GrammarResultOutbox(_data), new SyntaxResultOutbox(_data)], [], api, session, Central.Log).SyncNowAsync();
        Assert.True((await auth.LoginAsync("S102")).Success);

        // Each module moves one step in its own numbering: grammar unit + 1 and syntax sequence +
        // 1, not syntax unit id + 1.
        Assert.Equal((grammarUnit + 1, seq + 1), (await Unit("GRAMMAR"), await Unit("SYNTAX")));
    }

    [Fact]
    public async Task Level_move_in_the_login_reply_takes_the_phonics_place_into_the_level_and_is_acked_once()
    {
        // The phonics place is at level 1, unit 25, pace 2, with a level move pending.
        await _data.UpsertStudentFromServerAsync(7, "AC", "S7", "Kim", 1, true, "", "",
            [new UserLocSync { ModuleName = "PHONICS", CurrentLevel = 1, CurrentUnit = 25, Pace = 2, PendingLevelMove = 1 }]);
        var acks = new Acks();
        var schedule = new PhonicsScheduleService(ServedContent.Service(_dir), _data, acks);

        // The plan is asked for twice, and the acknowledgement must still happen only once.
        var plan = (await schedule.GetTodayPlanAsync(7))!;
        await schedule.GetTodayPlanAsync(7);

        // Applying the move restarts the plan at unit 1 of level 1 and keeps pace 2.
        Assert.Equal((1, 2, 1), (plan.Level, plan.Pace, plan.Units[0].UnitNo));
        Assert.Equal(["PHONICS"], acks);
    }

    /// <summary>
    /// Records each acknowledged area, so the test can count the acknowledgements.
    /// </summary>
    private sealed class Acks : List<string>, ILevelMoveAck
    {
        public Task AckAsync(long studentId, string area) { Add(area); return Task.CompletedTask; }
    }

    /// <summary>
    /// Covers a blank code and an unknown code, each with the Korean message login returns for it.
    /// </summary>
    [Theory]
    [InlineData("   ", "코드를 입력해 주세요.")]
    [InlineData("NOPE", "등록되지 않은 코드입니다.")]
    public async Task Login_with_a_wrong_code_fails_with_its_message_and_no_student(string code, string message)
    {
        var session = new SessionService();
        var auth = new AuthServiceWithLocation(session, _data, StandInApi.Create(), new AcademyContext());

        var result = await auth.LoginAsync(code);

        Assert.False(result.Success);
        Assert.Equal(message, result.ErrorMessage);
        // A failed login leaves no student in the session.
        Assert.Null(session.CurrentStudent);
    }

    /// <summary>IApiService over a plain HttpClient to the stand-in, carrying the login token as the program's does.</summary>
    public class StandInApi : DispatchProxy
    {
        /// <summary>
        /// Base address comes from AppHost.Central.StandIn, which every relative path is resolved
        /// against.
        /// </summary>
        private readonly HttpClient _http = new() { BaseAddress = new Uri(AppHost.Central.StandIn) };

        /// <summary>
        /// DispatchProxy builds the IApiService object, and every interface call made on it lands
        /// in Invoke.
        /// </summary>
        public static IApiService Create() => Create<IApiService, StandInApi>();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                // HttpClient's task is returned as the method's result without being awaited.
                case "GetRawAsync": return _http.GetAsync((string)args![0]!);
                case "PostRawAsync": return _http.PostAsJsonAsync((string)args![0]!, args[1]);
                case "SetAuthToken":
                    // Passing anything that is not a string removes the Authorization header.
                    _http.DefaultRequestHeaders.Authorization = args![0] is string t ? new AuthenticationHeaderValue("Bearer", t) : null;
                    return null;
                // Any other IApiService member throws with its name, so a test that relies on one
                // fails openly.
                default: throw new NotSupportedException(method.Name);
            }
        }
    }
}

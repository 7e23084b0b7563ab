/*
 * Tests the speaking classroom against a temporary SQLite data database: session numbering,
 * per-expression status and logs, and ClassroomToday deciding whether today's work is done. It
 * also checks that ClassroomReviewOutbox turns only failed reviews with a recording into letters,
 * and that ResultLoop sends them and deletes the recording. Further tests cover the machine
 * verdict carried by a failed review letter and how ClassroomStatus counts, schedules and
 * graduates reviews.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Learning.Speaking.ViewModels.Classroom;
using Selmelin.Tests.AppHost;
using Selmelin.Tests.Content;
using Selmelin.WPF.AppHost.Services.Learning;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Tests.Speaking;

public sealed class ClassroomTests : IDisposable
{
    /// <summary>
    /// Every row in these tests belongs to student 4.
    /// </summary>
    private const int Student = 4;
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-classroom-").FullName;
    private readonly DataDatabaseService _db;

    public ClassroomTests() => _db = new DataDatabaseService(Path.Combine(_dir, "data.db"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Three expressions in order, passed to ClassroomToday.NothingLeft as the lesson's expression
    /// list.
    /// </summary>
    private static readonly List<ClassroomExpression> Expressions =
        [new() { ExpressionId = 1, OrderNo = 1 }, new() { ExpressionId = 2, OrderNo = 2 }, new() { ExpressionId = 3, OrderNo = 3 }];

    /// <summary>
    /// Writes one self-graded log row for the student; audio is the recording path and is null when
    /// there is none.
    /// </summary>
    private Task LogAsync(int sessionNo, int expressionId, string kind, bool ok, string? audio = null)
        => _db.InsertClassroomLogAsync(new ClassroomLogEntry
        {
            StudentId = Student, ExpressionId = expressionId, SessionNo = sessionNo, Kind = kind, IsCorrect = ok,
            AudioPath = audio, GradingSource = "SELF",
        });

    [Fact]
    public async Task Today_is_done_once_the_new_slots_are_used_and_nothing_is_due()
    {
        await _db.InitializeAsync();
        var sessionNo = await _db.StartClassroomSessionAsync(Student);
        // Starting again on the same day hands back the same session number.
        Assert.Equal(sessionNo, await _db.StartClassroomSessionAsync(Student));
        Assert.Equal(AppClock.Today, (await _db.GetLatestClassroomSessionAsync(Student))!.Value.AssignDate);

        await _db.InsertClassroomStatusAsync(new ClassroomStatus { StudentId = Student, ExpressionId = 1, NextDueSession = sessionNo + 1, LastUpdatedAt = "" });
        await LogAsync(sessionNo, 1, "NEW", true);
        var logs = await _db.GetClassroomLogsAsync(Student, sessionNo);
        var map = await _db.GetClassroomStatusMapAsync(Student);
        // An expression first due next session is not due now, so nothing is picked.
        var due = ClassroomStatus.PickDue(map.Values, sessionNo, new HashSet<int>(), id => id, false, 14, 5);
        Assert.Empty(due);
        // With only one new expression used, today is not yet finished.
        Assert.False(ClassroomToday.NothingLeft(due.Count, false, logs, Expressions, map));

        await _db.InsertClassroomStatusAsync(new ClassroomStatus { StudentId = Student, ExpressionId = 2, NextDueSession = sessionNo + 1, LastUpdatedAt = "" });
        await LogAsync(sessionNo, 2, "NEW", true);
        logs = await _db.GetClassroomLogsAsync(Student, sessionNo);
        map = await _db.GetClassroomStatusMapAsync(Student);
        // After the second new expression, nothing is left and today counts as done.
        Assert.True(ClassroomToday.IsDone(logs, ClassroomToday.NothingLeft(0, false, logs, Expressions, map)));
        // One session later, with expression 2 excluded, only expression 1 is due.
        Assert.Single(ClassroomStatus.PickDue(map.Values, sessionNo + 1, new HashSet<int> { 2 }, id => id, false, 14, 5));
    }

    [Fact]
    public async Task Classroom_opens_on_the_served_expressions_and_today_is_done_after_the_new_ones()
    {
        await _db.InitializeAsync();
        var content = ServedContent.Service(_dir);
        var sessionNo = await _db.StartClassroomSessionAsync(Student);
        var expressions = await content.GetClassroomExpressionsAsync();

        foreach (var e in expressions.Take(ClassroomToday.NewPerSession))
        {
            await _db.InsertClassroomStatusAsync(new ClassroomStatus { StudentId = Student, ExpressionId = e.ExpressionId, NextDueSession = sessionNo + 1, CycleNo = 1, LastUpdatedAt = "" });
            await LogAsync(sessionNo, e.ExpressionId, "NEW", true);
        }

        // After the first NewPerSession served expressions are learned, today reads as done; the
        // two counts come from the served data and the lesson's review limits.
        Assert.Equal(new ClassroomTodayState(true, 2, 4),
            await ClassroomToday.ReadAsync(_db, content, Student, ClassroomLessonViewModel.MaxReview, ClassroomLessonViewModel.MaintainPerSession));
        // The dialogues line up one to one with the expressions by English sentence.
        Assert.Equal(expressions.Select(e => e.SentenceEn), (await content.GetClassroomDialoguesAsync()).Select(d => d.StudentEn));
    }

    [Fact]
    public async Task Only_failed_pc_reviews_with_a_recording_become_letters_and_go_out_with_the_recording()
    {
        await _db.InitializeAsync();
        var outbox = new ClassroomReviewOutbox(_db);
        var wav = Path.Combine(_dir, "e3.wav");
        File.WriteAllBytes(wav, [1]);
        // Expression 1 passed, expression 2 failed without audio and expression 3 failed with
        // audio, so only expression 3 qualifies.
        await LogAsync(1, 1, "REVIEW", true, wav);
        await LogAsync(1, 2, "REVIEW", false);
        await LogAsync(1, 3, "REVIEW", false, wav);

        var letter = Assert.Single(await outbox.TakeAsync(new SyncRound(10, false, Student)));
        Assert.Equal(wav, letter.File!.Path);
        // The letter body is a string dictionary whose sentenceId is the expression id.
        Assert.Equal("3", ((Dictionary<string, string>)letter.Body!)["sentenceId"]);

        // A full sync round through ResultLoop with the test API sends the letter.
        await new ResultLoop([outbox], [], Central.Api(), new SessionService(), Central.Log).SyncNowAsync();
        // Once the letter is sent, the recording file is removed and no letter is left.
        Assert.False(File.Exists(wav));
        Assert.Empty(await outbox.TakeAsync(new SyncRound(10, false, Student)));
    }

    [Fact]
    public async Task Failed_review_letter_carries_the_graders_machine_score()
    {
        await _db.InitializeAsync();
        // Only the database and the recording store are needed by GradeAsync here; the other
        // dependencies are null.
        var vm = new ClassroomLessonViewModel(_db, null!, null!, null!, null!, null!, new FileRecordingStore(Path.Combine(_dir, "rec")), null!, () => { });
        var verdict = new SpeechSentenceVerdict { Machine = Task.FromResult<ShadowVerdict?>(new(55, "FAIL", "v2", "")) };

        // GradeAsync is private, so it is reached by reflection with a status, false, the recorded
        // bytes and the verdict.
        await (Task)typeof(ClassroomLessonViewModel).GetMethod("GradeAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [new ClassroomStatus { StudentId = Student, ExpressionId = 3, LastUpdatedAt = "" }, false, new byte[] { 1 }, verdict])!;

        var body = (Dictionary<string, string>)Assert.Single(await new ClassroomReviewOutbox(_db).TakeAsync(new SyncRound(10, false, Student))).Body!;
        // The machine verdict's score 55 and version v2 go into the body as strings.
        Assert.Equal(("55", "v2"), (body["machineScore"], body["recognizerVersion"]));
    }

    [Fact]
    public void Review_success_graduates_only_with_two_spot_checks()
    {
        var st = new ClassroomStatus { Count = 6, SpotcheckSuccess = 1, LastUpdatedAt = "" };
        // With one spot check, a success at session 10 schedules session 31 without graduating.
        st.ApplyReviewSuccess(10);
        Assert.Equal((false, 31), (st.Graduated, st.NextDueSession));
        st.SpotcheckSuccess = 2;
        // Two spot checks graduate the expression into MAINTAIN mode.
        st.ApplyReviewSuccess(11);
        Assert.Equal((true, "MAINTAIN"), (st.Graduated, st.Mode));
        // A fail at session 12 sets the count to 8 and brings the expression back at session 13.
        st.ApplyReviewFail(12);
        Assert.Equal((8, 13), (st.Count, st.NextDueSession));
    }
}

/*
 * Runs one learning session for a module on behalf of the app. StartAsync resumes or creates a
 * result row through the module's IResultStore and keeps that store and the resulting Ticket for
 * every later call. Before that, the row, step and completion methods return 0 or do nothing.
 * StepShown and StepLeft time each step and write step logs through a chain of tasks that run one
 * after another. CompleteAsync waits for that chain, saves the result, clears any older reply in
 * ResultLoop and starts a background sync, after which WaitAwardAsync waits for the server's
 * points. Screen changes and header updates go out as events.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Learning;

/// <summary>
/// 학습 호스트 — 모듈이 부르는 한 벌. 이어하기/새 회차 결정, 단계 기록, 완료와 동기화,
/// 포인트·대시보드·로그아웃 이동, 머리말(헤더) 내용.
/// 화면 밖 이동(대시보드·로그아웃)과 머리말은 사건(event)으로 알려 앱이 처리한다.
/// </summary>
public sealed class LearningHost : ILearningHost
{
    /// <summary>답장을 기다리는 최대 시간.</summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(20);

    private readonly SessionService _session;
    private readonly DataDatabaseService _dataDb;
    private readonly Runner _runner;
    private readonly ResultLoop _loop;
    private readonly LogService _log;

    private IResultStore? _store;
    private DateTime _startedAt;
    /// <summary>
    /// Tail of the step-log write chain. QueueStep replaces it with a task that first awaits the
    /// previous tail.
    /// </summary>
    private Task _stepWork = Task.CompletedTask;
    private bool _stepOpen;
    private DateTime _stepStartedAt;
    /// <summary>
    /// Set by a step's start write and read by its end write. Because writes are chained, the end
    /// write always runs after its own start write has stored the id.
    /// </summary>
    private long _stepLogId;

    public LearningHost(SessionService session, DataDatabaseService dataDb, Runner runner, ResultLoop loop, LogService log)
    {
        _session = session;
        _dataDb = dataDb;
        _runner = runner;
        _loop = loop;
        _log = log;
    }

    public LearningTicket Ticket { get; private set; } = null!;

    public int StudentId => _session.CurrentStudent?.StudentId ?? 0;

    public string StudentName => _session.CurrentStudent?.Name ?? "";

    public bool IsLearning { get; private set; }
    public string? CourseName { get; private set; }
    public string? UnitName { get; private set; }

    /// <summary>IsLearning·CourseName·UnitName 이 바뀌었다.</summary>
    public event EventHandler? HeaderChanged;
    public event EventHandler? DashboardRequested;
    public event EventHandler? LogoutRequested;

    /// <summary>미완료 행이 있으면 이어서, 없으면 마친 회차 다음 회차로 새 행. 학생이 없으면 null.</summary>
    public async Task<LearningTicket> StartAsync(IResultStore store, LearningSlot slot)
    {
        // Closes any step still open from an earlier session before the store changes, so that
        // step's end time is logged.
        StepLeft();
        var studentId = StudentId;
        // With no student, null is returned despite the return type, and _store and Ticket from
        // any earlier session stay in place.
        if (studentId <= 0) return null!;
        _store = store;

        long resultId;
        var lastStepNo = 0;
        var found = await store.FindIncompleteAsync(studentId, slot.UnitNo);
        // Resume path: the existing row is prepared at its last step, and that step number is
        // carried into the ticket.
        if (found is { } row)
        {
            await store.PrepareResumeAsync(row.ResultId, row.LastStepNo);
            (resultId, lastStepNo) = (row.ResultId, row.LastStepNo);
        }
        else
        {
            // The new row's inning is one past the highest completed inning. If the store returns
            // 2, the row is started as inning 3.
            var next = await store.MaxCompletedInningAsync(studentId, slot.UnitNo) + 1;
            resultId = await store.StartRowAsync(studentId, slot.UnitNo, next);
        }
        // Inning and journey number are read back from the stored row on both paths, so the ticket
        // takes them from the store rather than from next.
        var (inning, journeyNo) = await store.ReadInningAsync(resultId, studentId);

        Ticket = new LearningTicket
        {
            StudentId = studentId,
            Module = store.Module,
            Level = slot.Level,
            UnitNo = slot.UnitNo,
            IsTestSlot = slot.IsTestSlot,
            Inning = inning,
            JourneyNo = journeyNo,
            ResultId = resultId,
            LastStepNo = lastStepNo,
            IsResume = found is not null,
            BundleIndex = slot.BundleIndex,
            BundleCount = slot.BundleCount,
            IsExtra = slot.IsExtra,
            ExtraId = slot.ExtraId,
        };
        // Start of the session clock that CompleteAsync uses for the duration. On resume it counts
        // only time since this call.
        _startedAt = DateTime.Now;
        _log.Info($"[학습 호스트] {store.Module} unit={slot.UnitNo} inning={inning} result={resultId}" + (found is null ? " 새로" : $" 이어서 step={lastStepNo}"));
        return Ticket;
    }

    public async Task<long> EnsureRowAsync()
    {
        if (_store is null || Ticket is null) return 0;
        // A row already exists, so it is reused. Otherwise a row is created for the ticket's
        // inning and its id is stored in a copy of the ticket.
        if (Ticket.ResultId > 0) return Ticket.ResultId;
        var id = await _store.StartRowAsync(Ticket.StudentId, Ticket.UnitNo, Ticket.Inning);
        Ticket = Ticket with { ResultId = id };
        return id;
    }

    public void StepShown(string stepCode)
    {
        StepLeft();
        if (Ticket is not { } t) return;
        _stepOpen = true;
        _stepStartedAt = DateTime.Now;
        // The lambda captures t, the ticket as it was when the step was shown. Its ResultId may
        // still be 0 if no row has been created yet.
        QueueStep(async () => _stepLogId = await _dataDb.StartLearningStepAsync(
            t.StudentId, t.Module, t.Level, t.UnitNo, t.Inning, stepCode, t.ResultId));
    }

    public void StepLeft()
    {
        if (!_stepOpen) return;
        _stepOpen = false;
        // Seconds are measured now, not when the queued write runs, so a wait in the chain does
        // not lengthen the step. The cast truncates, so 4.9 s becomes 4.
        var seconds = (int)(DateTime.Now - _stepStartedAt).TotalSeconds;
        QueueStep(async () =>
        {
            // If the start write failed or returned 0, no end is written. The id is reset so the
            // next step starts clean.
            if (_stepLogId > 0) await _dataDb.EndLearningStepAsync(_stepLogId, seconds);
            _stepLogId = 0;
        });
    }

    public async Task StepDoneAsync(int stepNo, int? stepScore = null)
    {
        if (_store is null) return;
        // Marking the first finished step creates the row if StartAsync left none.
        var resultId = await EnsureRowAsync();
        await _store.MarkStepAsync(resultId, stepNo);
    }

    public async Task<long> CompleteAsync(ResultBody body, bool deferSync = false)
    {
        if (_store is null) return 0;
        // Waits for pending step-log writes before completing. RunAfterAsync swallows their
        // errors, so this await does not throw because of a failed write.
        await _stepWork;
        var resultId = await EnsureRowAsync();
        await _store.CompleteAsync(resultId, (int)(DateTime.Now - _startedAt).TotalSeconds, body);
        // Drops any reply kept from an earlier send of the same result, so a later WaitReplyAsync
        // waits for the reply to this send.
        _loop.Forget(_store.Module, await _store.ResultUidAsync(resultId));
        // The sync is not awaited. With deferSync the caller is left to sync later.
        if (!deferSync) _ = SyncQuietlyAsync();
        return resultId;
    }

    public async Task GoPointsAsync(long resultId)
    {
        StepLeft();
        await _runner.ScreenOpen(ScreenKeys.Points);
    }

    public async Task<int> WaitAwardAsync(long resultId)
    {
        // Returns 0 with no store or row. If no reply comes within ReplyTimeout, ResultLoop also
        // yields 0 points.
        if (_store is null || resultId <= 0) return 0;
        var reply = await WaitReplyAsync(_store.Module, await _store.ResultUidAsync(resultId));
        return reply.AwardedPoints;
    }

    public Task<ScoreReply> WaitReplyAsync(string module, string resultKey) =>
        _loop.WaitReplyAsync(module, resultKey, ReplyTimeout);

    public Task SyncNowAsync() => _loop.SyncNowAsync();

    public void SetLearning(bool on)
    {
        IsLearning = on;
        HeaderChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetHeaderContext(string courseName, string unitName)
    {
        CourseName = courseName;
        UnitName = unitName;
        HeaderChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task GoDashboardAsync()
    {
        StepLeft();
        IsLearning = false;
        DashboardRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task LogoutAsync()
    {
        StepLeft();
        IsLearning = false;
        LogoutRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>단계 기록 쓰기는 차례대로 — 앞의 것이 끝난 뒤에 다음 것을 쓴다.</summary>
    private void QueueStep(Func<Task> write) => _stepWork = RunAfterAsync(_stepWork, write);

    /// <summary>
    /// Catching here keeps one failed write from breaking the chain. The next write still runs, and
    /// awaiting the chain never throws.
    /// </summary>
    private async Task RunAfterAsync(Task before, Func<Task> write)
    {
        await before;
        try { await write(); }
        catch (Exception ex) { _log.Error("[학습 호스트] 단계 기록 실패", ex); }
    }

    /// <summary>
    /// Nothing awaits this sync, so errors are logged instead of thrown.
    /// </summary>
    private async Task SyncQuietlyAsync()
    {
        try { await _loop.SyncNowAsync(); }
        catch (Exception ex) { _log.Error("[학습 호스트] 완료 후 동기화 실패", ex); }
    }
}

/*
 * Runs one classroom session. InitializeAsync obtains a session number and loads the expressions.
 * The review screen then shows expressions that are due, followed by a pick screen for new ones,
 * and _close is called at the end. Current holds the active child view model, and replacing it
 * disposes the previous one. A graded review updates the expression's status and writes a REVIEW
 * log. A learned new expression inserts a status and a NEW log. Both screens are rebuilt from
 * fresh database reads, so this session's logs decide what is left to do.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Speaking.Services;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Classroom;

/// <summary>
/// 교실영어 한 회차 — 기한이 된 표현을 떠올려 말하고(복습), 남은 자리만큼 새 표현을 골라 따라 말한다.
/// 채점과 새 표현은 오늘 회차에 상태·기록으로 남긴다.
/// </summary>
public sealed class ClassroomLessonViewModel : BaseViewModel
{
    /// <summary>
    /// Passed to ClassroomStatus.PickDue as its two limits.
    /// </summary>
    public const int MaxReview = 14;
    public const int MaintainPerSession = 5;
    /// <summary>
    /// The area name under which failed review recordings are saved.
    /// </summary>
    private const string RecordingArea = "Classroom";

    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;
    private readonly IAudioRecorder _recorder;
    private readonly IAudioPlayer _player;
    private readonly ISoundEffectPlayer _sfx;
    private readonly ISpeechGrader _grader;
    private readonly IRecordingStore _recordings;
    private readonly ICdnService _cdn;
    private readonly Action _close;
    private int _studentId;
    private int _sessionNo;
    /// <summary>
    /// Starts empty, so IsMaintain is false until InitializeAsync has loaded the expressions.
    /// </summary>
    private List<ClassroomExpression> _expressions = new();

    private BaseViewModel? _current;
    public BaseViewModel? Current
    {
        get => _current;
        // The old child is disposed before the new value is stored; setting null disposes the
        // current child and shows nothing.
        private set { _current?.Dispose(); SetProperty(ref _current, value); }
    }

    public ClassroomLessonViewModel(DataDatabaseService dataDb, ContentDatabaseService contentDb, IAudioRecorder recorder,
        IAudioPlayer player, ISoundEffectPlayer sfx, ISpeechGrader grader, IRecordingStore recordings, ICdnService cdn, Action close)
    {
        _dataDb = dataDb;
        _contentDb = contentDb;
        _recorder = recorder;
        _player = player;
        _sfx = sfx;
        _grader = grader;
        _recordings = recordings;
        _cdn = cdn;
        _close = close;
    }

    public async Task InitializeAsync(int studentId)
    {
        _studentId = studentId;
        // The session number has to come first, because the logs read afterwards are filtered by
        // it.
        _sessionNo = await _dataDb.StartClassroomSessionAsync(studentId);
        _expressions = await _contentDb.GetClassroomExpressionsAsync();
        await ShowReviewAsync();
    }

    private async Task ShowReviewAsync()
    {
        var statusMap = await _dataDb.GetClassroomStatusMapAsync(_studentId);
        var logs = await _dataDb.GetClassroomLogsAsync(_studentId, _sessionNo);
        var byId = _expressions.ToDictionary(e => e.ExpressionId);
        // PickDue receives the ids already logged as REVIEW in this session. Its order lookup
        // yields null for ids that are not among the loaded expressions.
        var due = ClassroomStatus.PickDue(statusMap.Values, _sessionNo,
            logs.Where(l => l.Kind == "REVIEW").Select(l => l.ExpressionId).ToHashSet(),
            id => byId.TryGetValue(id, out var e) ? e.OrderNo : null,
            IsMaintain(statusMap), MaxReview, MaintainPerSession);
        // When nothing is due, the session goes straight to picking new expressions.
        if (due.Count == 0) { await ShowNewPickAsync(); return; }

        var items = due.Select(s => byId[s.ExpressionId]).Select(e => new ClassroomReviewItem
        {
            ExpressionId = e.ExpressionId, SituationContext = e.SituationQuestion, MeaningKo = e.SentenceKo,
            SentenceEn = e.SentenceEn, AudioUrl = e.AudioUrl ?? "",
        }).ToList();
        // The grade callback uses the status object held in this statusMap, so GradeAsync changes
        // that same instance. The finish callback starts the pick screen without awaiting it.
        Current = new ClassroomReviewViewModel(items, _recorder, _player, LoadAudioAsync,
            (item, ok, wav, verdict) => GradeAsync(statusMap[item.ExpressionId], ok, wav, verdict), JudgeAsync,
            () => _ = ShowNewPickAsync());
    }

    private async Task ShowNewPickAsync()
    {
        var statusMap = await _dataDb.GetClassroomStatusMapAsync(_studentId);
        var logs = await _dataDb.GetClassroomLogsAsync(_studentId, _sessionNo);
        var newToday = logs.Where(l => l.Kind == "NEW").Select(l => l.ExpressionId).Distinct().Count();
        // Room is NewPerSession minus the distinct expressions already logged as NEW in this
        // session, so coming back to the pick screen leaves less room.
        var room = ClassroomToday.NewPerSession - newToday;
        var items = _expressions.Select(e => new ClassroomPickItem
        {
            ExpressionId = e.ExpressionId, OrderNo = e.OrderNo, Tag = e.SpeechType ?? e.ExprType, Situation = e.SituationQuestion,
            Meaning = e.SentenceKo, SentenceEn = e.SentenceEn, AudioUrl = e.AudioUrl, IsDone = statusMap.ContainsKey(e.ExpressionId),
        }).ToList();
        // The session ends when every expression has a status, when no room is left or when
        // nothing is undone. Setting Current to null disposes the child before _close runs.
        if (IsMaintain(statusMap) || room <= 0 || items.All(i => i.IsDone)) { Current = null; _close(); return; }

        // The variable is declared first so the callback can capture it; the callback only runs
        // after the assignment.
        ClassroomNewPickViewModel? pick = null;
        // The pick target is the smaller of room and undone items: with room 3 and 2 undone, the
        // target is 2.
        pick = new ClassroomNewPickViewModel(items, Math.Min(room, items.Count(i => !i.IsDone)), _player, _sfx, LoadAudioAsync,
            item => _ = LearnedAsync(pick!, item));
        Current = pick;
    }

    private bool IsMaintain(IReadOnlyDictionary<int, ClassroomStatus> statusMap)
        => _expressions.Count > 0 && statusMap.Count >= _expressions.Count;

    private async Task LearnedAsync(ClassroomNewPickViewModel pick, ClassroomPickItem item)
    {
        try
        {
            var now = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A newly learned expression is first due in the next session, at cycle 1.
            await _dataDb.InsertClassroomStatusAsync(new ClassroomStatus
            {
                StudentId = _studentId, ExpressionId = item.ExpressionId, NextDueSession = _sessionNo + 1, CycleNo = 1,
                AcquiredDate = AppClock.Today, CreatedAt = now, LastUpdatedAt = now,
            });
            await _dataDb.InsertClassroomLogAsync(new ClassroomLogEntry
            {
                StudentId = _studentId, ExpressionId = item.ExpressionId, SessionNo = _sessionNo, Kind = "NEW",
                IsCorrect = true, GradingSource = "SELF", AnsweredAt = now,
            });
        }
        catch (Exception ex) { AppLog.Warn("[Classroom] 새 표현 기록 실패", ex); }
        // When MoveNext returns false, no pick is left and the session closes.
        if (!pick.MoveNext()) { Current = null; _close(); }
    }

    private async Task GradeAsync(ClassroomStatus st, bool ok, byte[] wav, SpeechSentenceVerdict? verdict)
    {
        var now = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // These calls change st in place before it is written back.
        if (ok) st.ApplyReviewSuccess(_sessionNo); else st.ApplyReviewFail(_sessionNo);
        st.LastUpdatedAt = now;
        await _dataDb.UpdateClassroomStatusAsync(st);
        // Audio is kept only for failed attempts that have data. With session 12 and expression 40
        // the key is "s12_e40".
        var audio = !ok && wav.Length > 0
            ? _recordings.Save(RecordingArea, _studentId, $"s{_sessionNo}_e{st.ExpressionId}", wav)
            : null;
        // A machine result is used only when its task completed successfully. A faulted or
        // unfinished task leaves the machine fields null.
        var m = verdict is { Machine.IsCompletedSuccessfully: true } ? verdict.Machine.Result : null;
        await _dataDb.InsertClassroomLogAsync(new ClassroomLogEntry
        {
            StudentId = _studentId, ExpressionId = st.ExpressionId, SessionNo = _sessionNo, Kind = "REVIEW",
            IsCorrect = ok, AudioPath = audio, AnsweredAt = now,
            GradingSource = verdict?.IsCorrect == true ? "MACHINE" : "SELF",
            MachineScore = m?.Score, MachineVerdict = m?.Verdict, MachinePhoneme = m?.Phoneme, RecognizerVersion = m?.RecognizerVersion,
        });
    }

    private Task<SpeechSentenceVerdict> JudgeAsync(ClassroomReviewItem item, byte[] wav, CancellationToken ct)
        => _grader.GradeSentenceAsync(wav, item.SentenceEn, [], [], [], SpeechGradeMode.Classroom, ct);

    private async Task<byte[]> LoadAudioAsync(string? url)
    {
        // A blank URL, a null reply and a failed download all return an empty array, so callers
        // must handle zero-length audio.
        if (string.IsNullOrWhiteSpace(url)) return [];
        try { return await _cdn.GetImageBytesAsync(url) ?? []; }
        catch (Exception ex) { AppLog.Warn("[Classroom] 음성 받기 실패", ex); return []; }
    }

    protected override void Dispose(bool disposing)
    {
        // Clearing Current through its setter disposes the active child view model.
        if (disposing) Current = null;
        base.Dispose(disposing);
    }
}

/*
 * Plays a timed demonstration of splitting sentences into role chunks. For each sentence it builds
 * a plan and a step list through SyntaxDemoScript and lays out one group per word. It then runs
 * the steps in order: a pointer hand moves over word cells and component buttons, bubble text is
 * typed while the narrator speaks, and groups are merged and locked as chunks are decided. Steps
 * share a pending speech task, a hand-travel time reserved by waits, and a hand move counter.
 * RenderSentence must run before anything that reads the plan. Designer-mode members report
 * changes outward through Action callbacks.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Syntax.Services;
using Selmelin.Learning.Syntax.ViewModels.Phases;
using Selmelin.Learning.Syntax.Views.Phases;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>
/// Stop is the single teardown path: commands, unit picks, version switches and disposal all call
/// it before changing what is shown.
/// </summary>
public class SyntaxDemoViewModel : BaseViewModel
{
    /// <summary>
    /// The caller's list is kept as given, and its Count is read again each time the Restart and
    /// Toggle commands query whether they can run.
    /// </summary>
    private readonly List<SyntaxSentence> _sentences;
    private readonly string _unitTitle;
    private readonly SyntaxGuide _guide;
    /// <summary>
    /// Optional; when null, speech tasks complete at once and only the typing delays pace the
    /// bubble.
    /// </summary>
    private readonly SyntaxNarrator? _narrator;
    /// <summary>
    /// Display names for timing knobs, rebuilt from the step list on every RenderSentence; it is
    /// null until the first sentence is rendered.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _knobNames;
    /// <summary>
    /// One timing instance is shared by the step builder, every wait in the player and each knob,
    /// so knob edits reach later waits through this object.
    /// </summary>
    private readonly SyntaxDemoTiming _timing = SyntaxDemoTiming.Default;

    /// <summary>
    /// Speech that is allowed to keep running while later steps move the hand. Say, ButtonOn, a
    /// Wait before PickSub and the end of each sentence await it before going on.
    /// </summary>
    private Task _pendingSay = Task.CompletedTask;
    /// <summary>
    /// Milliseconds that a Wait step carved out of its own duration for the hand's trip to the next
    /// click. The following click step consumes it and resets it to null; null makes the click work
    /// out its own travel time.
    /// </summary>
    private int? _travelFromGap;
    /// <summary>
    /// Incremented on every hand move so that a delayed HideHandLater can tell whether the hand was
    /// sent somewhere else in the meantime.
    /// </summary>
    private int _handSeq;

    public ObservableCollection<SyntaxChunkGroup> ChunkGroups { get; } = new();
    public ObservableCollection<SyntaxComponentButton> ComponentButtons { get; } = new();
    /// <summary>
    /// Raised by NextCommand, which can only run once the demo has finished and is no longer
    /// running.
    /// </summary>
    public Action? OnNextRequested { get; set; }

    public SyntaxDemoViewModel(
        List<SyntaxSentence> sentences,
        string unitTitle,
        int courseId,
        int unitNo,
        SyntaxGuide guide,
        List<(string Code, string Label)> palette,
        SyntaxNarrator? narrator)
    {
        _sentences = sentences;
        _unitTitle = unitTitle;
        _guide = guide;
        _narrator = narrator;
        // Each palette pair becomes one button whose sub-menu is prepared for the guide's level.
        foreach (var (code, label) in palette)
            ComponentButtons.Add(new SyntaxComponentButton { Code = code, Label = label }.WithMenu(guide.Level));
        // Restart and Toggle stay disabled for an empty sentence list. RaiseAll re-queries these
        // conditions whenever IsRunning or IsFinished changes.
        RestartCommand = new RelayCommand(ResetToStart, () => _sentences.Count > 0);
        ToggleCommand = new RelayCommand(Toggle, () => _sentences.Count > 0);
        NextCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => IsFinished && !IsRunning);
        RecordCommand = new RelayCommand(RecordTiming);
        ToggleVersionCommand = new RelayCommand(ToggleVersion);
        PickSwatchCommand = new RelayCommand<SyntaxColorSwatch>(PickSwatch);
        PickDevUnitCommand = new RelayCommand<SyntaxDevUnitButton>(PickDevUnit);

        // 동사 색 견본
        for (int i = 0; i < SyntaxRoleColors.VerbTrialHexes.Count; i++)
            VerbSwatches.Add(new SyntaxColorSwatch(i + 1, SyntaxRoleColors.VerbTrialHexes[i]));

        // Each knob receives the shared timing instance plus RefreshTimingText as its change
        // callback.
        foreach (var knob in SyntaxDemoTiming.Knobs)
            TimingKnobs.Add(new SyntaxTimingKnob(knob, _timing, RefreshTimingText));
        // _knobNames is still null here, so the first description is built without display names.
        RefreshTimingText();
    }

    private string _progressText = "";
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    private string _counterText = "";
    public string CounterText { get => _counterText; private set => SetProperty(ref _counterText, value); }

    private string _sayText = "시작을 누르면 시범을 보여 줄게요.";
    public string SayText { get => _sayText; private set => SetProperty(ref _sayText, value); }

    private string _sayKind = "";
    public string SayKind { get => _sayKind; private set => SetProperty(ref _sayKind, value); }

    // ==================================================================
    // 설계자 모드 — 판 · 단원 · 타이밍
    // ==================================================================
    private string _formTagText = "";
    /// <summary>
    /// Passed on as a flag: any value of 2 or more builds the current script, anything lower builds
    /// the earlier one.
    /// </summary>
    private int _demoVersion = 2;   // 판 2 = 현재 시범, 판 1 = 이전 시범
    public ObservableCollection<SyntaxDevUnitButton> DevUnits { get; } = new();
    public ObservableCollection<SyntaxTimingKnob> TimingKnobs { get; } = new();
    public ObservableCollection<string> TimingLog { get; } = new();
    private string _timingText = "";

    public int DemoVersion
    {
        get => _demoVersion;
        // VersionText is computed, so it has to be announced explicitly whenever the version
        // changes.
        set { SetProperty(ref _demoVersion, value); OnPropertyChanged(nameof(VersionText)); }
    }

    public string VersionText => $"판 {DemoVersion}";

    private void ToggleVersion()
    {
        Stop();
        // Flips between 2 and 1; any value of 2 or more maps to 1.
        DemoVersion = DemoVersion >= 2 ? 1 : 2;
        IsFinished = false;
        // The first sentence is rendered again so the plan and knob labels match the new version;
        // playback does not start until the user presses start.
        if (_sentences.Count > 0) RenderSentence(0);
        SetBubble($"판 {DemoVersion} — 시작을 누르면 시범을 보여 줄게요.", "");
    }

    // ==================================================================
    // 설계자 모드 — 수준 확정
    // ==================================================================

    /// <summary>디버그 단원 칸 노출.</summary>
    public bool IsDevUnitsVisible => DevUnits.Count > 0;

    /// <summary>설계자 모드 — 다른 단원 열기 요청(unit_id).</summary>
    public Action<int>? OnDevUnitRequested { get; set; }

    public RelayCommand<SyntaxDevUnitButton> PickDevUnitCommand { get; }

    /// <summary>칸 선택 처리 — 현재 단원 칸은 다시 시범, 다른 칸은 그 단원 열기.</summary>
    private void PickDevUnit(SyntaxDevUnitButton? b)
    {
        // Stop runs before both branches, so the current playback is cancelled whether the demo
        // replays here or another unit is opened.
        if (b is null) return;
        Stop();
        // PlayAsync renders sentence 0 itself, so replaying needs no reset first.
        if (b.IsCurrent) { _ = PlayAsync(); return; }
        OnDevUnitRequested?.Invoke(b.UnitId);
    }

    /// <summary>설계자 — 수준.</summary>
    private int _devLevel;
    /// <summary>
    /// The choices come from the script's list of decided levels rather than from the unit list.
    /// </summary>
    public IReadOnlyList<int> DevLevels => SyntaxDemoScript.DecidedLevels;
    public int DevLevel
    {
        get => _devLevel;
        set
        {
            // The early return keeps the outward callback from firing when the same level is
            // selected again.
            if (_devLevel == value) return;
            SetProperty(ref _devLevel, value);
            OnDevLevelRequested?.Invoke(value);
        }
    }
    public Action<int>? OnDevLevelRequested { get; set; }

    /// <summary>설계자 — 확정/취소 요청.</summary>
    public Action<bool>? OnDevConfirmRequested { get; set; }

    /// <summary>확정 토글 명령.</summary>
    public RelayCommand ToggleConfirmCommand =>
        _toggleConfirmCommand ??= new RelayCommand(() => OnDevConfirmRequested?.Invoke(!IsCurrentConfirmed));

    /// <summary>
    /// Created on first access. It passes the opposite of IsCurrentConfirmed to the callback and
    /// leaves the flag itself unchanged.
    /// </summary>
    private RelayCommand? _toggleConfirmCommand;

    /// <summary>확정 줄 표시.</summary>
    private bool _isDevConfirmVisible;
    public bool IsDevConfirmVisible
    {
        get => _isDevConfirmVisible;
        set => SetProperty(ref _isDevConfirmVisible, value);
    }

    /// <summary>현재 단원 확정 여부.</summary>
    private bool _isCurrentConfirmed;
    public bool IsCurrentConfirmed
    {
        get => _isCurrentConfirmed;
        // ConfirmText depends on this flag, so it is notified here as well.
        set { SetProperty(ref _isCurrentConfirmed, value); OnPropertyChanged(nameof(ConfirmText)); }
    }
    /// <summary>
    /// The button caption offers the opposite action of the current state.
    /// </summary>
    public string ConfirmText => IsCurrentConfirmed ? "확정 취소" : "✓ 이 칸 확정";

    /// <summary>확정 진행 — “확정 3 / 5”.</summary>
    public string ConfirmCountText =>
        $"확정 {DevUnits.Count(b => b.Signoff == SyntaxDemoSignoff.State.Confirmed)} / {DevUnits.Count}";

    /// <summary>확정 진행 알림.</summary>
    public void RefreshConfirmCount() => OnPropertyChanged(nameof(ConfirmCountText));

    /// <summary>디버그 단원 칸 채우기 — 수준 지정 묶음(unit_id · 제목).</summary>
    public void SetDevUnits(int level, IEnumerable<(int UnitId, string Title)> units, int currentUnitId)
    {
        // The field is written directly instead of through DevLevel, so filling the list does not
        // raise OnDevLevelRequested.
        _devLevel = level;
        OnPropertyChanged(nameof(DevLevel));
        // The unit matching currentUnitId is marked current; picking that one later replays
        // instead of opening a unit.
        DevUnits.Clear();
        foreach (var (unitId, title) in units)
            DevUnits.Add(new SyntaxDevUnitButton(unitId, title, unitId == currentUnitId));
        OnPropertyChanged(nameof(IsDevUnitsVisible));
        // ConfirmCountText is computed from DevUnits, so it needs an explicit notification here
        // and after any Signoff change.
        RefreshConfirmCount();
    }

    private bool _isDevTimingVisible;
    public bool IsDevTimingVisible
    {
        get => _isDevTimingVisible;
        set => SetProperty(ref _isDevTimingVisible, value);
    }

    /// <summary>동사 색 견본(설계자 색상 고르기).</summary>
    public ObservableCollection<SyntaxColorSwatch> VerbSwatches { get; } = new();
    public RelayCommand<SyntaxColorSwatch> PickSwatchCommand { get; }
    private string _pickedHexText = "";
    public string PickedHexText { get => _pickedHexText; private set => SetProperty(ref _pickedHexText, value); }

    private bool _isDevSwatchVisible;
    public bool IsDevSwatchVisible
    {
        get => _isDevSwatchVisible;
        set => SetProperty(ref _isDevSwatchVisible, value);
    }

    private void PickSwatch(SyntaxColorSwatch? sw)
    {
        if (sw is null) return;
        // Only the verb role "V" gets a preview color here.
        SyntaxRoleColors.SetPreview("V", sw.Hex);
        // Reference equality leaves exactly the picked swatch marked, even if two swatches carry
        // the same hex.
        foreach (var x in VerbSwatches) x.IsPicked = ReferenceEquals(x, sw);
        PickedHexText = $"{sw.Index} · {sw.Hex}";
        AppLog.Info($"[Syntax] 동사 색 견본 — {sw.Index} {sw.Hex}");
        // Existing cells and buttons still show the old color until their role bindings are
        // re-evaluated.
        RefreshRoleColors();
    }

    /// <summary>현재 시범 화면의 역할 색을 다시 입힌다(견본 선택 즉시 반영).</summary>
    private void RefreshRoleColors()
    {
        // 단어 셀·단어 미리보기 — 고정 역할(FixedLabel)·라벨(Label)로 섞어 갱신
        foreach (var g in ChunkGroups)
        {
            // Setting null and then the old label turns the final assignment into a real change,
            // so color bindings driven by the role are evaluated again.
            var lab = g.Label;
            if (lab is not null) { g.Label = null; g.Label = lab; }
            foreach (var c in g.Cells)
            {
                var fixedR = c.FixedLabel;
                // Only cells with a fixed role are refreshed; cells that were never marked have
                // nothing to recolor.
                if (fixedR is not null) { c.FixedLabel = null; c.FixedLabel = fixedR; }
            }
        }
        // 버튼 바
        foreach (var b in ComponentButtons)
        {
            var code = b.Code;
            // The same clear-and-restore trick on the code forces each button to re-read its role
            // color.
            b.Code = "";
            b.Code = code;
        }
    }

    public string TimingText { get => _timingText; private set => SetProperty(ref _timingText, value); }

    /// <summary>
    /// Describe receives the per-sentence display names, or null before the first render.
    /// </summary>
    private void RefreshTimingText() => TimingText = _timing.Describe(_knobNames);

    /// <summary>
    /// Lights the knob whose key equals the timing label now running. An empty label lights none,
    /// which is how each timed phase switches the highlight off.
    /// </summary>
    private void Active(string label)
    {
        foreach (var k in TimingKnobs)
            k.IsActive = k.Key == label && label.Length > 0;
    }

    private void RecordTiming()
    {
        // Each entry is prefixed with the local hour and minute of recording.
        var line = $"{DateTime.Now:HH:mm}  {_timing.Describe(_knobNames)}";
        // Newest first; the loop below drops from the end so at most the eight most recent lines
        // remain.
        TimingLog.Insert(0, line);
        while (TimingLog.Count > 8) TimingLog.RemoveAt(TimingLog.Count - 1);
        AppLog.Info("[Syntax] 시범 타이밍 기록 — " + _timing.Describe(_knobNames));
    }

    public RelayCommand RestartCommand { get; }
    public RelayCommand ToggleCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand RecordCommand { get; }
    public RelayCommand ToggleVersionCommand { get; }

    private bool _isTalking;
    private bool _isRunning;
    private bool _isPaused;
    private bool _isFinished;
    private bool _hasForm;
    private object? _handTarget;
    private bool _handPressed;
    private int _handTravelMs;
    /// <summary>
    /// A new source is made for each PlayAsync run; Stop cancels whichever one is current.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Non-null only while paused. WaitAsync awaits it between slices, and resuming or stopping
    /// completes it.
    /// </summary>
    private TaskCompletionSource<bool>? _pauseGate;
    /// <summary>
    /// Plan of the sentence rendered last. Every member that reads it with the null-forgiving
    /// operator depends on RenderSentence having run.
    /// </summary>
    private SyntaxDemoScript.Plan? _plan;
    /// <summary>
    /// Factor applied to every WaitAsync duration; at 1.0 waits last exactly the scripted
    /// milliseconds.
    /// </summary>
    private const double SpeedMul = 1.0;

    public bool IsTalking { get => _isTalking; private set => SetProperty(ref _isTalking, value); }

    public bool IsRunning
    {
        get => _isRunning;
        // Running state feeds the can-execute of all three playback commands and both derived
        // captions, so RaiseAll runs on every change.
        private set { SetProperty(ref _isRunning, value); RaiseAll(); }
    }

    public bool IsPaused
    {
        get => _isPaused;
        // Pausing changes only the toggle caption, not what any command can do.
        private set { SetProperty(ref _isPaused, value); OnPropertyChanged(nameof(ToggleText)); }
    }

    public bool IsFinished
    {
        get => _isFinished;
        private set { SetProperty(ref _isFinished, value); RaiseAll(); }
    }

    /// <summary>
    /// Four captions: pause or continue while running, replay once finished, start otherwise.
    /// </summary>
    public string ToggleText => IsRunning
        ? (IsPaused ? "▶ 계속" : "❙❙ 일시정지")
        : (IsFinished ? "▶ 다시 보기" : "▶ 시작");

    /// <summary>
    /// Same condition as NextCommand's can-execute, exposed for visibility binding.
    /// </summary>
    public bool IsNextVisible => IsFinished && !IsRunning;

    public bool HasForm { get => _hasForm; private set => SetProperty(ref _hasForm, value); }

    public string FormTagText
    {
        get => _formTagText;
        private set { SetProperty(ref _formTagText, value); OnPropertyChanged(nameof(IsFormTagShown)); }
    }

    public bool IsFormTagShown => FormTagText.Length > 0;

    /// <summary>
    /// Matches the "F" label that MarkLead and RenderSentence use for the form-lead group and its
    /// button.
    /// </summary>
    public string FormRole => "F";

    /// <summary>
    /// May hold a word cell, a component button or a sub-menu item; HandTravelMs is always set
    /// before this changes so the move animates over the intended time.
    /// </summary>
    public object? HandTarget { get => _handTarget; private set => SetProperty(ref _handTarget, value); }

    public bool HandPressed { get => _handPressed; private set => SetProperty(ref _handPressed, value); }

    public int HandTravelMs { get => _handTravelMs; private set => SetProperty(ref _handTravelMs, value); }

    private void RaiseAll()
    {
        RestartCommand.RaiseCanExecuteChanged();
        ToggleCommand.RaiseCanExecuteChanged();
        NextCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ToggleText));
        OnPropertyChanged(nameof(IsNextVisible));
    }

    public async Task InitializeAsync(bool autoStart = true)
    {
        // With no sentences the demo is marked finished right away and the plan stays null, so
        // every plan-reading path must stay unreachable.
        if (_sentences.Count == 0) { IsFinished = true; SayText = "시범 문장이 없어요."; return; }
        RenderSentence(0);
        // Returns only when the whole playback finishes or ends through cancellation or an error.
        if (autoStart) await PlayAsync();
    }

    /// <summary>디버그(F12) — N번 결정 뒤 상태로 미리 그린다.</summary>
    public void ApplyPreviewState(int markedChunks, bool menuOpen = false)
    {
        // Draws the state reached after markedChunks decisions without starting playback.
        if (_sentences.Count == 0) return;
        RenderSentence(0);
        var plan = _plan!;

        // Menu preview applies only when the next undecided chunk has a kind menu; otherwise the
        // plain preview below runs.
        if (menuOpen && markedChunks < plan.Chunks.Length && plan.Chunks[markedChunks].HasKindMenu)
        {
            // 하위항목 묶음 — 부모에 열린 하위 버튼+선택된 하위항목까지
            for (int i = 0; i < markedChunks; i++)
            {
                var g = Mark(i);
                g.KorText = plan.Chunks[i].Kor;
                g.IsLabeled = true;
            }
            var pc = plan.Chunks[markedChunks];
            PreGroup(markedChunks).KorText = pc.Kor;
            ButtonOn(markedChunks, openMenu: true);
            // First throws if no button maps to the chunk's role at this level, or if the button
            // has no sub-item of the chunk's kind.
            var parentBtn = ComponentButtons.First(b =>
                b.Code == SyntaxChunkKind.ButtonOf(pc.Role, _guide.Level));
            var item = parentBtn.Subs.First(s => s.Kind == pc.Kind);
            item.IsHit = true;
            // Zero travel places the hand on the sub-item at once, already pressed.
            HandTravelMs = 0;
            HandTarget = item;
            HandPressed = true;
            // Marks the view as running so the controls look mid-demo, although no step loop is
            // active.
            IsRunning = true;
            return;
        }

        // markedChunks = 지금까지 결정된 덩어리 구역 수
        for (int i = 0; i < Math.Min(markedChunks, plan.Chunks.Length); i++)
        {
            var g = Mark(i);
            g.KorText = plan.Chunks[i].Kor;
            g.IsLabeled = true;
            // A slash after a chunk appears only when that chunk has a role explanation and is not
            // the last chunk.
            g.HasSlash = SyntaxGuideLines.ExplainOf(_guide, plan.Chunks[i], plan, 1) is not null
                         && i < plan.Chunks.Length - 1;
        }
        if (markedChunks > 0 && markedChunks <= plan.Chunks.Length)
        {
            var last = plan.Chunks[markedChunks - 1];
            // 역할 설명이 있을 때만 결론 문구를 말한다
            bool canConclude = SyntaxGuideLines.ExplainOf(_guide, last, plan, 1) is not null;
            SayText = canConclude
                ? $"{SyntaxGuideLines.ConcludeLead(_guide, last, plan)} {SyntaxGuideLines.ConcludeHead(_guide, last, plan, 1)} {SyntaxGuideLines.ConcludeTail(_guide, last, plan)}"
                : SyntaxGuideLines.Tell(_guide, last, plan);
            if (canConclude) LabelWithButton(markedChunks - 1);
            if (markedChunks < plan.Chunks.Length)
                PreGroup(markedChunks);
        }
        else
        {
            // With nothing decided, or more decisions than chunks, the bubble shows the second
            // step of a freshly built step list and chunk 0 is pre-grouped. No timing is passed to
            // that build.
            SayText = SyntaxDemoScript.BuildSteps(plan, _guide, null, DemoVersion)[1].Text;
            PreGroup(0);
        }
        IsRunning = true;
    }

    private void ResetToStart()
    {
        // Rendering sentence 0 afresh rebuilds the groups, so every merge and lock from the
        // earlier run is lost.
        Stop();
        IsFinished = false;
        RenderSentence(0);
        SetBubble("시작을 누르면 시범을 보여 줄게요.", "");
    }

    private void Toggle()
    {
        // While running, the same command pauses or resumes instead of restarting.
        if (IsRunning) { TogglePause(); return; }
        // Clears hand, menus and any leftover token before a fresh run from sentence 0.
        Stop();
        // Fire-and-forget; PlayAsync handles its own errors and cancellation.
        _ = PlayAsync();
    }

    private async Task PlayAsync()
    {
        // A fresh source is used for each run, so a token cancelled by an earlier Stop cannot end
        // this one.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        IsFinished = false;
        IsPaused = false;
        IsRunning = true;
        try
        {
            for (var i = 0; i < _sentences.Count; i++)
            {
                RenderSentence(i);
                // Steps are rebuilt per sentence from the current plan, guide, shared timing and
                // version.
                var steps = SyntaxDemoScript.BuildSteps(_plan!, _guide, _timing, DemoVersion);
                if (_narrator is not null)
                    await _narrator.PreloadAsync(SyntaxNarrationKey.LinesOf(steps), ct);
                // Travel budget and pending speech are reset so nothing spills over from the
                // previous sentence.
                _travelFromGap = null;
                _pendingSay = Task.CompletedTask;
                for (var k = 0; k < steps.Count; k++)
                    await RunStepAsync(steps[k], NextVisible(steps, k), ct);
                // Speech left running by the sentence's last steps must finish before the next
                // sentence is drawn.
                await _pendingSay;
            }
            SetBubble("시범이 끝났어.", "ok");
            Active("");
            IsRunning = false;
            IsFinished = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is logged and only IsRunning is cleared, leaving the current
            // drawing on screen.
            AppLog.Warn("[ERROR] Syntax 시범 재생 실패", ex);
            IsRunning = false;
        }
    }

    /// <summary>단계 이탈 — 말하는 중 끊는다.</summary>
    public void StopForLeave() => Stop();

    private void Stop()
    {
        // Cancelling alone would not wake a loop parked on the pause gate, so the gate is
        // completed as well.
        _cts?.Cancel();
        _narrator?.Cancel();
        // Completing the gate lets WaitAsync continue, and it then throws on the already cancelled
        // token.
        _pauseGate?.TrySetResult(true);
        _pauseGate = null;
        IsPaused = false;
        IsRunning = false;
        HandTarget = null;
        // Menus are closed so that no sub-menu stays open after an interrupted click.
        foreach (var b in ComponentButtons) b.CloseMenu();
        Active("");
    }

    private void TogglePause()
    {
        // A no-op when nothing is playing.
        if (!IsRunning) return;
        if (IsPaused)
        {
            IsPaused = false;
            _narrator?.Resume();
            // Waking the gate lets any WaitAsync parked on it resume with the time it had left.
            _pauseGate?.TrySetResult(true);
            _pauseGate = null;
        }
        else
        {
            IsPaused = true;
            // Continuations run asynchronously, so completing the gate later does not run the step
            // loop inline inside the command handler.
            _pauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _narrator?.Pause();
        }
    }

    private async Task WaitAsync(int ms, CancellationToken ct)
    {
        // A value of zero or below returns at once; a Wait step whose whole length went to travel
        // relies on this.
        var left = ms * SpeedMul;
        while (left > 0)
        {
            ct.ThrowIfCancellationRequested();
            // The gate is read into a local because TogglePause or Stop may replace the field
            // while this await is pending.
            var gate = _pauseGate;
            if (gate is not null)
            {
                await gate.Task;
                ct.ThrowIfCancellationRequested();
            }
            // Sleeping in slices of at most 40 ms means a pause takes hold within one slice and
            // the remaining time is kept; a 100 ms wait runs as 40, 40 and 20.
            int slice = (int)Math.Min(40, Math.Ceiling(left));
            await Task.Delay(slice, ct);
            left -= slice;
        }
    }

    private static SyntaxDemoScript.Step? NextVisible(List<SyntaxDemoScript.Step> steps, int k)
    {
        // Blink steps only light chunks, so the lookahead skips them to find the step the hand
        // must prepare for.
        for (int i = k + 1; i < steps.Count; i++)
            if (steps[i].Kind != SyntaxDemoScript.StepKind.Blink) return steps[i];
        return null;
    }

    /// <summary>손이 도달할 곳(첫 단어) — 다음 누를 지점 예약용.</summary>
    private SyntaxWordCell? FirstCellOf(SyntaxDemoScript.Step click)
    {
        var wi = click.WordIndices;
        // Null when the click has no word indices; the caller then reserves no travel time.
        if (wi is null || wi.Length == 0) return null;
        return AllCells.FirstOrDefault(c => c.WordIndex == wi[0]);
    }

    private async Task RunStepAsync(SyntaxDemoScript.Step step, SyntaxDemoScript.Step? next, CancellationToken ct)
    {
        switch (step.Kind)
        {
            case SyntaxDemoScript.StepKind.Load:
                await WaitAsync(_timing.LoadMs, ct);
                break;

            case SyntaxDemoScript.StepKind.Say:
                // Speech still running from an earlier step must end before new text replaces the
                // bubble.
                await _pendingSay;
                _pendingSay = Task.CompletedTask;
                if (step.WriteKor)
                {
                    // A negative chunk index means the form's lead word rather than a planned
                    // chunk.
                    if (step.ChunkIndex < 0) await WriteLeadKorAsync(step.Text, step.Append, ct);
                    else await WriteKorAsync(step.ChunkIndex, step.Text, step.Append, ct);
                }
                else
                {
                    Task say;
                    if (step.PressButton)
                    {
                        // Speech starts without being awaited, so the hand clicks the role button
                        // while the sentence is still being typed.
                        say = SayAsync(step.Text, "", ct, step.Append);
                        var btn = ComponentButtons.FirstOrDefault(b =>
                            b.Code == SyntaxChunkKind.ButtonOf(step.Role, _guide.Level));
                        if (btn is not null) await HandClickAsync(btn, () =>
                        {
                            btn.IsCompleted = true;
                            if (btn.HasSubs) btn.IsOpen = true;
                        }, HandTarget == btn ? 0 : _timing.HandMoveMs, ct);
                        // Kept pending so the steps that follow overlap the remaining speech.
                        _pendingSay = say;
                    }
                    else
                    {
                        if (step.WithButton) ButtonOn(step.ChunkIndex, openMenu: true);
                        else if (step.WithLabel) LabelWithButton(step.ChunkIndex);
                        else if (step.ChunkIndex >= 0) Reveal(step.ChunkIndex, step.Hint);

                        if (step.WithButton)
                        {
                            // The speech is left pending so the following step can act while it is
                            // still being typed.
                            _pendingSay = SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                        }
                        else
                        {
                            // 손은 말하기보다 앞서 도착 — 규칙 설명 문장에서 누를 곳(첫 단어)을 짚는다
                            if (step.HandTo && step.WordIndices is { Length: > 0 } hwi)
                            {
                                // First throws if no cell carries the step's first word index.
                                var cell = AllCells.First(c => c.WordIndex == hwi[0]);
                                // The counter bump also cancels any hide scheduled by an earlier
                                // HideHandLater.
                                _handSeq++;                 // 멈춤 예약 무효화
                                HandTravelMs = HandTarget == cell ? 0 : _timing.HandMoveMs;
                                HandTarget = cell;
                            }
                            // 짚을 단어가 없으면 성분 버튼을 짚는다
                            else if (step.HandTo
                                     && ComponentButtons.FirstOrDefault(b => b.Code ==
                                         SyntaxChunkKind.ButtonOf(step.Role, _guide.Level)) is { } handBtn)
                            {
                                _handSeq++;
                                HandTravelMs = HandTarget == handBtn ? 0 : _timing.HandMoveMs;
                                HandTarget = handBtn;
                            }
                            if (step.PressWords)
                            {
                                say = SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                                // A first-word travel of 0 is passed because the hand was already
                                // sent by HandTo; later words use the word gap.
                                await PressWordsAsync(step.WordIndices ?? [], 0, ct);
                                HideHandLater();   // 마지막 클릭 뒤에는 손이 남지 않는다
                                _pendingSay = say;
                            }
                            else
                            {
                                // Blinks are fire-and-forget and pair chunk and offset by
                                // position, stopping at the shorter array.
                                if (step.BlinkChunks is { Length: > 0 } bc && step.BlinkMs is { } bm)
                                    for (int i = 0; i < bc.Length && i < bm.Length; i++)
                                        _ = BlinkLaterAsync(bc[i], bm[i], ct);
                                // This branch awaits the full speech, so the next step waits until
                                // the sentence is spoken.
                                await SayAsync(step.Text, step.Ok ? "ok" : "", ct, step.Append);
                            }
                        }
                    }
                }
                break;

            case SyntaxDemoScript.StepKind.Wait:
                Active(step.Timing);
                int travel = 0;
                if (next?.Kind == SyntaxDemoScript.StepKind.ClickWords)
                {
                    var first = FirstCellOf(next);
                    // Travel is reserved only when the hand is not already on the first word of
                    // the coming click.
                    travel = first is not null && HandTarget != first ? _timing.TravelWithin(step.Ms) : 0;
                    _travelFromGap = travel;
                }
                else if (next?.Kind == SyntaxDemoScript.StepKind.ClickButton)
                {
                    travel = _timing.TravelWithin(step.Ms);
                    _travelFromGap = travel;
                }
                else if (next?.Kind == SyntaxDemoScript.StepKind.PickSub)
                {
                    // The sub-pick opens a menu, so speech from earlier steps has to finish before
                    // the wait starts.
                    await _pendingSay;
                    _pendingSay = Task.CompletedTask;
                    travel = _timing.TravelWithin(step.Ms);
                    _travelFromGap = travel;
                }
                // The wait shortens by the reserved travel; for an 800 ms gap with a 300 ms travel
                // share it waits 500 ms, and the next click moves over 300 ms.
                await WaitAsync(step.Ms - travel, ct);
                // When travel was reserved, the knob stays lit into the click step's move.
                if (travel == 0) Active("");   // 이동 없는 간격
                break;

            case SyntaxDemoScript.StepKind.PickSub:
                // Falls back to the standard hand move time when no Wait step reserved any.
                var t = _travelFromGap ?? _timing.HandMoveMs;
                _travelFromGap = null;
                await PickSubAsync(step.Role, step.Text, t, ct);
                break;

            case SyntaxDemoScript.StepKind.Think:
                // Marks the bubble as thinking only for the length of the pause.
                SayKind = "think";
                await WaitAsync(step.Ms, ct);
                SayKind = "";
                break;

            case SyntaxDemoScript.StepKind.Blink:
                foreach (var bb in ComponentButtons)
                {
                    bb.IsCompleted = false;
                    bb.CloseMenu();
                }
                // Picks the first chunk of the step's role that still has an unlocked cell. A
                // chunk with no matching cells counts as fully locked and is skipped.
                int blinkChunk = Array.FindIndex(_plan!.Chunks, c =>
                    c.Role == step.Role && !AllCells.Where(x => c.WordIndices.Contains(x.WordIndex)).All(x => x.IsLocked));
                if (blinkChunk >= 0) PreGroup(blinkChunk);
                break;

            case SyntaxDemoScript.StepKind.ClickWords:
                // Null leaves PressWordsAsync to choose travel from the hand's current position.
                var t2 = _travelFromGap; _travelFromGap = null;
                await PressWordsAsync(step.WordIndices ?? [], t2, ct);
                HideHandLater();
                break;

            case SyntaxDemoScript.StepKind.ClickButton:
                var t3 = _travelFromGap ?? _timing.HandMoveMs;
                _travelFromGap = null;
                // The menu opens only when the next step is a Wait carrying the timing label "메뉴
                // 뒤".
                await ClickButtonAsync(step.Role, t3, openMenu: next?.Kind == SyntaxDemoScript.StepKind.Wait && next.Timing == "메뉴 뒤", ct);
                break;

            case SyntaxDemoScript.StepKind.ButtonOn:
                // The button highlight waits for earlier speech so the two stay in order on
                // screen.
                await _pendingSay;
                _pendingSay = Task.CompletedTask;
                ButtonOn(step.ChunkIndex, openMenu: next?.Kind == SyntaxDemoScript.StepKind.Wait && next.Timing == "메뉴 뒤");
                break;

            case SyntaxDemoScript.StepKind.Slash:
                // GroupOf merges the chunk's cells first if they are not grouped yet.
                GroupOf(step.ChunkIndex).HasSlash = true;
                break;

            case SyntaxDemoScript.StepKind.Underline:
                Mark(step.ChunkIndex);
                break;

            case SyntaxDemoScript.StepKind.FormUnderline:
                MarkLead();
                break;

            case SyntaxDemoScript.StepKind.FormTag:
                FormTagText = step.Text;
                break;

            case SyntaxDemoScript.StepKind.Label:
                GroupOf(step.ChunkIndex).IsLabeled = true;
                if (!step.KeepButton)
                {
                    // 같은 역할 버튼의 확인·현재 표시를 벗긴다
                    var role = _plan!.Chunks[step.ChunkIndex].Role;
                    // Buttons are matched on the chunk role itself, not on its ButtonOf mapping.
                    foreach (var b in ComponentButtons.Where(b => b.Code == role))
                    { b.IsCompleted = false; b.IsCurrent = false; }
                }
                break;
        }
    }

    // -------------------- 상태 변경 --------------------

    private void Reveal(int chunkIndex, bool hint)
    {
        // Shows role and Korean text; a hint also marks the role's button as current and unmarks
        // every other button.
        var c = _plan!.Chunks[chunkIndex];
        var g = GroupOf(chunkIndex);
        g.Label = c.Role;
        g.KorText = c.Kor;
        if (hint)
            foreach (var b in ComponentButtons)
                b.IsCurrent = b.Code == SyntaxChunkKind.ButtonOf(c.Role, _guide.Level);
    }

    private void LabelWithButton(int chunkIndex)
    {
        var g = GroupOf(chunkIndex);
        // The symbol is drawn only at labeling time; PreGroup leaves it empty.
        g.Symbol = _plan!.Chunks[chunkIndex].Symbol;
        g.IsLabeled = true;
        ButtonOn(chunkIndex, openMenu: false);
    }

    private void ButtonOn(int chunkIndex, bool openMenu)
    {
        // Exactly the buttons whose code matches the chunk's role are completed. The menu opens
        // only when requested and the chunk has a kind menu; every other button's menu closes.
        var c = _plan!.Chunks[chunkIndex];
        foreach (var b in ComponentButtons)
        {
            b.IsCurrent = false;
            var buttonCode = SyntaxChunkKind.ButtonOf(c.Role, _guide.Level);
            b.IsCompleted = b.Code == buttonCode;
            if (b.Code == buttonCode && openMenu && c.HasKindMenu) b.IsOpen = true;
            else b.CloseMenu();
        }
    }

    private async Task PickSubAsync(string role, string kind, int travelMs, CancellationToken ct)
    {
        // A missing button or sub-item makes the pick a silent no-op, with no hand movement.
        var btn = ComponentButtons.FirstOrDefault(b =>
            b.Code == SyntaxChunkKind.ButtonOf(role, _guide.Level));
        var item = btn?.Subs.FirstOrDefault(s => s.Kind == kind);
        if (btn is null || item is null) return;
        // The menu must be open before the hand travels, so the target item is visible.
        btn.IsOpen = true;                 // 메뉴를 연다
        await HandClickAsync(item, () => item.IsHit = true, travelMs, ct);
        Active("");               // 손이 옮기는 시간은 ‘항목 고르기’가 아니다
        HideHandLater();          // 고른 뒤에는 손이 남지 않는다
        await WaitAsync(_timing.AfterSubPickMs, ct);   // 고른 것을 보여 준 뒤에 닫는다
        // Closes only after AfterSubPickMs, so the hit item stays visible briefly.
        btn.CloseMenu();
    }

    /// <summary>학습자가 적을 글씨를 견본으로 — 칸에 한 글자씩 쓰인다.</summary>
    private async Task WriteKorAsync(int chunkIndex, string text, bool append, CancellationToken ct)
    {
        // The spoken text and the written text differ: the bubble gets text, while the cell is
        // filled from the chunk's Base.
        var c = _plan!.Chunks[chunkIndex];
        var group = GroupOf(chunkIndex);
        group.Label = c.Role;
        group.KorText = "";
        // Writing takes the place of the hand's trip, so any travel reserved by a Wait is dropped.
        _travelFromGap = null;           // 글씨 쓰기가 도착 시간을 소비한다
        var say = SayAsync(text, "", ct, append);
        Active("글씨 한 글자");
        var word = c.Base;
        for (int i = 0; i < word.Length; i++)
        {
            // Prefixes grow one character at a time: for a three-letter base the cell shows one,
            // then two, then all three letters.
            group.KorText = word[..(i + 1)];
            await WaitAsync(_timing.WriteCharMs, ct);
        }
        Active("");
        // Writing and speech run side by side; the step ends only when both are done.
        await say;
    }

    /// <summary>꼴 머리 단어가 든 구역.</summary>
    private SyntaxChunkGroup? LeadGroup()
    {
        var p = _plan?.Lead;
        if (p is null) return null;
        // Null when the plan has no lead or no group holds the lead word.
        return ChunkGroups.FirstOrDefault(g => g.Cells.Any(c => c.WordIndex == p.WordIndex));
    }

    /// <summary>꼴 머리 구역을 F 로 고정한다.</summary>
    private void MarkLead()
    {
        // Without a lead group nothing is locked.
        var g = LeadGroup();
        if (g is null) return;
        g.Label = "F";
        g.Symbol = "";
        g.IsLocked = true;
        foreach (var c in g.Cells)
        {
            c.IsSelected = false;
            c.IsLocked = true;
            // Cells get "F" as fixed role, so RefreshRoleColors also recolors them.
            c.FixedLabel = "F";
        }
    }

    private async Task WriteLeadKorAsync(string text, bool append, CancellationToken ct)
    {
        var g = LeadGroup();
        // An empty lead word skips writing but still speaks the text.
        var word = _plan?.Lead?.Kor ?? "";
        var say = SayAsync(text, "", ct, append);
        if (g is not null && word.Length > 0)
        {
            g.KorText = "";
            Active("글씨 한 글자");
            for (int i = 0; i < word.Length; i++)
            {
                g.KorText = word[..(i + 1)];
                await WaitAsync(_timing.WriteCharMs, ct);
            }
            Active("");
        }
        await say;
    }

    private async Task BlinkLaterAsync(int chunkIndex, int atMs, CancellationToken ct)
    {
        try
        {
            // Starts after atMs from when it was scheduled, alongside the speech it was scheduled
            // with.
            await WaitAsync(atMs, ct);
            var g = GroupOf(chunkIndex);
            g.IsSpotlit = true;       // 깜빡임 — 아직 결정하지 않은 구역
            g.IsSymbolLit = true;     // 기호도 같이
            // The finally turns the highlight off even when playback is cancelled during the 900
            // ms lit phase.
            try { await WaitAsync(900, ct); }
            finally { g.IsSpotlit = false; g.IsSymbolLit = false; }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>말을 띄우면서 동시에 음성으로 읽는다. 타자 효과는 실제로 읽히는 속도에 맞추고, 문장이 끝날 때까지 기다린다.</summary>
    private async Task SayAsync(string text, string kind, CancellationToken ct, bool append = false)
    {
        // With append, the new text follows the current bubble after a space; otherwise the bubble
        // is cleared first.
        var buf = new System.Text.StringBuilder(append && SayText.Length > 0 ? SayText + " " : "");
        if (append) SayKind = kind; else SetBubble("", kind);
        IsTalking = true;
        // Narration starts before typing so voice and text begin together.
        var spoken = _narrator is null ? Task.CompletedTask : _narrator.SpeakAsync(text, ct);
        Active("타자(글자)");
        foreach (var ch in text)
        {
            buf.Append(ch);
            SayText = buf.ToString();
            // Spaces and other characters use separate delays, letting typing pace follow the
            // speech.
            await WaitAsync(ch == ' ' ? _timing.TypeSpaceMs : _timing.TypeCharMs, ct);
        }
        Active("");
        while (!spoken.IsCompleted) await WaitAsync(60, ct);
        IsTalking = false;
    }

    private async Task PressWordsAsync(int[] words, int? firstTravel, CancellationToken ct)
    {
        bool first = true;
        foreach (var i in words)
        {
            // First throws if a listed word has no cell.
            var cell = AllCells.First(c => c.WordIndex == i);
            // For words [2, 3, 4] with no given travel and the hand elsewhere, the moves take
            // HandMoveMs, then WordGapMs twice.
            int travel = first
                ? (firstTravel ?? (HandTarget == cell ? 0 : _timing.HandMoveMs))
                : _timing.WordGapMs;
            if (!first) Active("단어 사이");
            await HandClickAsync(cell, () =>
            {
                // 매번 새 값으로 바인딩을 흔든다.
                cell.IsSelected = false;
                cell.IsSelected = true;
            }, travel, ct);
            Active("");
            first = false;
        }
    }

    private async Task ClickButtonAsync(string role, int travelMs, bool openMenu, CancellationToken ct)
    {
        var btn = ComponentButtons.FirstOrDefault(b =>
            b.Code == SyntaxChunkKind.ButtonOf(role, _guide.Level));
        if (btn is null) return;
        // The menu opens only when asked and the button has sub-items.
        await HandClickAsync(btn, () => { if (openMenu && btn.HasSubs) btn.IsOpen = true; }, travelMs, ct);
        // A click that opens no menu ends the gesture, so the hand is sent away.
        if (!openMenu) { Active(""); HideHandLater(); }   // 닫힌 성분 클릭 = 묶기, 손을 뗀다
        btn.IsCurrent = false;
        btn.IsCompleted = true;
    }

    /// <summary>잠시 뒤에 손을 치운다.</summary>
    private void HideHandLater()
    {
        // The counter is captured now and compared when the delay ends; any move in between keeps
        // the hand where it is.
        int seq = _handSeq;
        // Must be called on a thread with a synchronization context;
        // FromCurrentSynchronizationContext throws otherwise. The continuation runs back on that
        // context.
        Task.Delay(_timing.HandLingerMs).ContinueWith(_ =>
        {
            // 그 사이 다른 이동이 있었으면 치우지 않는다
            if (seq == _handSeq) HandTarget = null;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task HandClickAsync(object target, Action onPress, int travelMs, CancellationToken ct)
    {
        // Invalidates any pending hide so the hand is not removed mid-click.
        _handSeq++;
        // 이동 시간을 먼저 올린 뒤 목표를 바꾼다.
        HandTravelMs = travelMs;
        HandTarget = target;
        // Press happens only after travel, then is held for HandPressMs before release.
        await WaitAsync(travelMs, ct);
        HandPressed = true;
        onPress?.Invoke();
        await WaitAsync(_timing.HandPressMs, ct);
        HandPressed = false;
    }

    private void SetBubble(string text, string kind)
    {
        // Kind is set before text so the bubble style is ready when the text appears.
        SayKind = kind;
        SayText = text;
    }

    // -------------------- 단어 구역 --------------------

    private IEnumerable<SyntaxWordCell> AllCells => ChunkGroups.SelectMany(g => g.Cells);

    private void RenderSentence(int idx)
    {
        var s = _sentences[idx];
        // Any version of 2 or more builds the current script.
        _plan = SyntaxDemoScript.Build(s, _unitTitle, _guide.Level, DemoVersion >= 2);
        HasForm = _plan.Form is not null;
        FormTagText = "";
        ProgressText = StudentHeaderText.Step("1", SyntaxLearningViewModel.StepNames[0]);
        // A zero-based index 1 of five sentences shows "2 / 5".
        CounterText = $"{idx + 1} / {_sentences.Count}";
        // Knob labels come from the steps this sentence will actually use; keys with no display
        // name show the raw key.
        _knobNames = SyntaxDemoTiming.DisplayLabels(SyntaxDemoScript.BuildSteps(_plan, _guide, _timing, DemoVersion));
        foreach (var k in TimingKnobs)
            k.Label = _knobNames.TryGetValue(k.Key, out var lbl) ? lbl : k.Key;
        RefreshTimingText();

        // Earlier groups and cells are discarded, so all merging and locking starts over.
        ChunkGroups.Clear();
        // 처음에는 단어마다 구역 하나
        for (int w = 0; w < _plan.Words.Length; w++)
        {
            var g = new SyntaxChunkGroup();
            g.Cells.Add(new SyntaxWordCell { WordIndex = w, Text = _plan.Words[w] });
            ChunkGroups.Add(g);
        }
        // 이 문장에 쓰이지 않는 버튼은 쓰지 않음으로 — F 는 꼴이 있을 때만 쓰인다.
        foreach (var b in ComponentButtons)
        {
            b.IsCurrent = false;
            b.IsCompleted = false;
            b.CloseMenu();
            // "F" is in use only when the plan has a form; other buttons are in use when some
            // chunk maps to their code at this level.
            b.IsUnused = b.Code == "F" ? !HasForm : !_plan.Chunks.Any(c => SyntaxChunkKind.ButtonOf(c.Role, _guide.Level) == b.Code);
        }
        HandTarget = null;
        HandPressed = false;
    }

    private SyntaxChunkGroup Gather(int chunkIndex)
    {
        var c = _plan!.Chunks[chunkIndex];
        // Cells are sorted by word index, so the merged group reads left to right.
        var cells = AllCells.Where(x => c.WordIndices.Contains(x.WordIndex)).OrderBy(x => x.WordIndex).ToList();
        var at = -1;
        // Scanning backward keeps removals from shifting the groups still to be checked, and at
        // ends on the lowest removed index. Groups [0][1][2][3] with chunk {1,2} become
        // [0][1,2][3].
        for (int k = ChunkGroups.Count - 1; k >= 0; k--)
            if (ChunkGroups[k].Cells.Any(cells.Contains)) { at = k; ChunkGroups.RemoveAt(k); }
        var merged = new SyntaxChunkGroup();
        foreach (var x in cells) merged.Cells.Add(x);
        // When no group held a chunk cell, an empty group is appended at the end.
        ChunkGroups.Insert(at < 0 ? ChunkGroups.Count : at, merged);
        return merged;
    }

    private SyntaxChunkGroup GroupOf(int chunkIndex)
    {
        var c = _plan!.Chunks[chunkIndex];
        // Reuses a group only when it holds exactly the chunk's words; anything else is merged
        // anew by Gather.
        return ChunkGroups.FirstOrDefault(g => g.Cells.Count == c.WordIndices.Length &&
               g.Cells.All(x => c.WordIndices.Contains(x.WordIndex))) ?? Gather(chunkIndex);
    }

    private SyntaxChunkGroup PreGroup(int chunkIndex)
    {
        var g = GroupOf(chunkIndex);
        g.Label = _plan!.Chunks[chunkIndex].Role;   // 라벨만 — 기호는 결정된 뒤 그어진다
        return g;
    }

    private SyntaxChunkGroup Mark(int chunkIndex)
    {
        var c = _plan!.Chunks[chunkIndex];
        var g = GroupOf(chunkIndex);
        g.Label = c.Role;
        g.Symbol = c.Symbol;
        // The group and each of its cells are locked, and selection is cleared so only the fixed
        // role shows.
        g.IsLocked = true;
        foreach (var cell in g.Cells)
        {
            cell.IsSelected = false;
            cell.IsLocked = true;
            // 확정한 칸은 고정 역할로 표시한다.
            cell.FixedLabel = c.Role;
        }
        return g;
    }

    protected override void Dispose(bool disposing)
    {
        // Stopping on dispose cancels the run and narration, so no step keeps touching a view
        // model that is being torn down.
        if (disposing) Stop();
        base.Dispose(disposing);
    }
}

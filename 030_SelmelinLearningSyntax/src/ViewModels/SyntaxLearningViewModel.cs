/*
 * Runs one syntax-learning session on screen. It picks the units to offer, shows an intro list,
 * and for a chosen unit moves through the demo, exam, review and result phases by replacing
 * CurrentPhaseViewModel. Each phase view model is built here and given a callback that saves
 * progress through the learning host and opens the next phase, and a phase with nothing to show
 * passes straight to the next one. A host ticket supplies the result id, the inning and the last
 * finished step, which decide where a resumed unit re-enters and whether mastery is updated. Exam
 * answers are written as step-type 1 logs when the exam ends and can be rebuilt from those logs on
 * resume; review answers are logged when the result is saved. When DevUnitId is set, the demo
 * phase also gets unit buttons, a signoff ledger check and a narration-audio check.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.Learning.Syntax.ViewModels.Phases;
using Selmelin.Learning.Syntax.Services;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Shared.Academy;

namespace Selmelin.Learning.Syntax.ViewModels;

public class SyntaxLearningViewModel : BaseViewModel, ILearningScreen
{
    /// <summary>
    /// Header labels for steps 1, 2 and 3. ShowDemoAsync, ShowExamAsync and ShowReviewAsync index
    /// into this array by position, so its order must match the step numbers.
    /// </summary>
    public static readonly string[] StepNames = ["설명", "시험", "복습"];

    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly SyntaxSessionService _syntaxSession;
    private readonly ISyntaxKorGrader _scoringService;
    private readonly NavigationService _navigation;
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;
    private readonly ILearningHost? _host;
    private readonly SyntaxResultStore _store;
    private readonly StudentRecordApiClient _records;
    private readonly SyntaxNarrator _narrator;

    /// <summary>
    /// Holds the view model of the phase now on screen. SetProperty raises change notification so
    /// the view swaps its content. StopLearning sets it to null.
    /// </summary>
    private BaseViewModel? _currentPhaseViewModel;
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set => SetProperty(ref _currentPhaseViewModel, value);
    }

    private string _headerUnitText = "";
    public string HeaderUnitText
    {
        get => _headerUnitText;
        private set => SetProperty(ref _headerUnitText, value);
    }

    private string _headerStepText = "";
    public string HeaderStepText
    {
        get => _headerStepText;
        private set => SetProperty(ref _headerStepText, value);
    }

    public int CurrentUnitId { get; private set; }
    public int CurrentCourseId { get; private set; }
    /// <summary>
    /// When set before InitializeAsync, the session covers only this one unit and ends straight
    /// after its result instead of going back to the intro list.
    /// </summary>
    public ExtraUnit? Extra { get; set; }
    /// <summary>
    /// When Extra is null, a value above zero limits the session to this unit and turns on the
    /// development controls in the demo phase.
    /// </summary>
    public int DevUnitId { get; set; }

    private RelayCommand? _exitCommand;
    /// <summary>
    /// The command is created once, on first access. Leaving stops the phase and returns to the
    /// dashboard; any failure is only logged, so the command never throws into the UI.
    /// </summary>
    public RelayCommand ExitCommand => _exitCommand ??= new RelayCommand(async () =>
    {
        try
        {
            StopLearning();
            await _host.GoDashboardAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] SyntaxLearning 그만하기 실패", ex);
        }
    }, null);

    /// <summary>
    /// These lists are reloaded for each unit in LoadAndStartAsync. Results are later paired with
    /// them by index, so their order must stay fixed while a unit runs.
    /// </summary>
    public List<SyntaxSentence> CurrentStudySentences { get; private set; } = [];
    public List<SyntaxSentence> CurrentExamSentences { get; private set; } = [];
    /// <summary>시험에 실제로 낸 문장.</summary>
    private List<SyntaxSentence> _soloSentences = [];
    public List<SyntaxReviewSentence> CurrentReviewSentences { get; private set; } = [];
    public List<(string code, string label)> CurrentPalette { get; private set; } = [];

    /// <summary>
    /// Result row id taken from the host ticket, or created lazily by EnsureRowAsync when exam logs
    /// are saved. A value of zero or less means no row exists yet, and it also prevents exam
    /// restoring.
    /// </summary>
    private long _resultId;
    /// <summary>
    /// Holds live exam results from the exam phase. ShowResultAsync prefers these over
    /// _examRestored.
    /// </summary>
    private IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult>? _examResults;
    private IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult>? _reviewResults;
    /// <summary>
    /// Holds exam results rebuilt from saved logs on resume. _examRestoredScore is their average on
    /// a 0 to 100 scale.
    /// </summary>
    private List<SyntaxResultInput>? _examRestored;
    private double _examRestoredScore;
    /// <summary>
    /// Last finished step of a resumed ticket, or 0 for a fresh start. It is passed to EntryStepOf
    /// to choose the entry phase.
    /// </summary>
    private int _ticketLastStep;
    private SyntaxDemoSignoff? _signoff;
    /// <summary>
    /// Ensures the ledger is opened at most once per view model, even when the first attempt fails.
    /// </summary>
    private bool _signoffOpened;
    private SyntaxUnit? _currentUnit;
    /// <summary>
    /// Belongs to the latest run of MarkDevUnitsAsync. A new run cancels the previous one through
    /// this source.
    /// </summary>
    private CancellationTokenSource? _devSoundCts;
    /// <summary>
    /// Inning from the ticket. At 2 or more, UpdateMasteryAndAdvanceAsync returns without touching
    /// mastery.
    /// </summary>
    private int _ticketInning = 1;
    private int _pace = 1;
    private List<int> _unitIds = [];
    /// <summary>개발 유닛 단추의 급별 유닛 꼬리표 (개발 모드에서만 쓴다).</summary>
    private readonly Dictionary<int, List<(int unitId, string title)>> _devUnitTips = [];
    /// <summary>
    /// Units of the current course, passed to SyntaxGuideRule when the demo is built.
    /// </summary>
    private List<SyntaxUnit> _courseUnits = [];

    public SyntaxLearningViewModel(
        IServiceProvider services,
        SessionService session,
        SyntaxSessionService syntaxSession,
        ISyntaxKorGrader scoringService,
        NavigationService navigation,
        DataDatabaseService dataDb,
        ContentDatabaseService contentDb,
        ILearningHost? host,
        SyntaxResultStore store,
        SyntaxNarrator narrator,
        StudentRecordApiClient records)
    {
        _records = records;
        _narrator = narrator;
        _services = services;
        _session = session;
        _syntaxSession = syntaxSession;
        _scoringService = scoringService;
        _navigation = navigation;
        _dataDb = dataDb;
        _contentDb = contentDb;
        _host = host;
        _store = store;
    }

    public void StopLearning()
    {
        CurrentPhaseViewModel = null;
        _host.StepLeft();
    }

    /// <summary>
    /// Chooses the unit list in one of three modes: the extra unit, the single development unit, or
    /// the student's study range converted to unit ids. It then reads the course of the first unit
    /// and shows the intro list.
    /// </summary>
    public async Task InitializeAsync()
    {
        int studentId = _session.CurrentStudent.StudentId;

        if (Extra != null)
        {
            _pace = 1;
            _unitIds = [Extra.UnitNo];
            CurrentUnitId = Extra.UnitNo;
        }
        else if (DevUnitId > 0)
        {
            _pace = 1;
            _unitIds = [DevUnitId];
            CurrentUnitId = DevUnitId;
        }
        else
        {
            _pace = await _dataDb.GetUserLocPaceAsync(studentId, "SYNTAX");
            var (seqStart, seqEnd) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "SYNTAX");
            _unitIds = [];
            // The range is inclusive. For example, seqStart 4 and seqEnd 6 look up three
            // positions.
            for (int seq = seqStart; seq <= seqEnd; seq++)
            {
                int? unitId = await _contentDb.GetSyntaxUnitIdOfSeqAsync(seq);
                // A null unit id compares false with > 0, so positions that have no unit are
                // dropped.
                if (unitId > 0)
                    _unitIds.Add(unitId.Value);
            }

            // With no unit to study, the session ends and goes to the dashboard.
            if (_unitIds.Count == 0)
            {
                AppLog.Warn($"[Syntax] 칸 {seqStart}~{seqEnd} 에 맞는 유닛이 교재에 없음 — 대시보드로 (교재 판이 옛 것이거나 그 급이 아직 없음)", null);
                OnSessionCompleted();
                return;
            }
            CurrentUnitId = _unitIds[0];
        }

        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        // An unknown unit also ends the session instead of showing an empty intro.
        if (unit == null)
        {
            OnSessionCompleted();
            return;
        }
        CurrentCourseId = unit.CourseId;
        await ShowSessionStartAsync();
    }

    /// <summary>
    /// For each unit, the local unfinished record, the local best completed inning, the server's
    /// last inning (combined by InningRule.Done) and whether a result exists today are turned into
    /// an intro state. That state and the last step of an unfinished attempt feed the intro list.
    /// </summary>
    private async Task ShowSessionStartAsync()
    {
        int studentId = _session.CurrentStudent.StudentId;
        var units = new List<SyntaxIntroUnit>();
        var unitNos = new List<int>();

        foreach (var uid in _unitIds)
        {
            var incomplete = await _store.FindIncompleteAsync(studentId, uid);
            int local = await _store.MaxCompletedInningAsync(studentId, uid);
            var (found, record) = await _records.GetUnitAsync(studentId, "SYNTAX", null, uid);
            int? serverInning = found ? record.LastInning : null;
            int done = InningRule.Done(serverInning, local);
            bool doneToday = await _dataDb.GetTodaySyntaxResultAsync(studentId, uid) != null;
            var state = IntroUnitRule.StateOf(done, incomplete.HasValue, doneToday);
            units.Add(new SyntaxIntroUnit(uid, state, incomplete?.LastStepNo ?? 0));

            var unit = await _syntaxSession.GetUnitAsync(uid);
            // A unit that cannot be found adds 0 to the unit numbers shown in the header.
            unitNos.Add(unit?.UnitNo ?? 0);
        }

        var vm = new SyntaxSessionStartViewModel();
        // Picking a unit on the intro screen starts its flow without awaiting it. The intro view
        // model's InitializeAsync call does not wait for the unit to run.
        await vm.InitializeAsync(units, _contentDb, unitId => { _ = StartUnitFlowAsync(unitId); }, Extra?.UnitTitle);

        HeaderUnitText = StudentHeaderText.CourseUnits(StudentHeaderText.Grade(CurrentCourseId), unitNos);
        HeaderStepText = "";
        await UpdateHeaderContextAsync(false);
        CurrentPhaseViewModel = vm;
    }

    /// <summary>
    /// Clears the previous unit's results first, so a result screen never mixes answers from two
    /// units.
    /// </summary>
    private async Task StartUnitFlowAsync(int unitId)
    {
        CurrentUnitId = unitId;
        _examResults = null;
        _reviewResults = null;
        _examRestored = null;

        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        if (unit != null)
            CurrentCourseId = unit.CourseId;
        _currentUnit = unit;
        _courseUnits = await _syntaxSession.GetCourseUnitsAsync(CurrentCourseId);
        HeaderUnitText = StudentHeaderText.CourseUnit(StudentHeaderText.Grade(CurrentCourseId), unit?.UnitNo ?? 0);

        // The host opens or resumes a result for this slot. A null ticket sends the student back
        // to the intro list.
        var ticket = await _host.StartAsync(_store, new LearningSlot
        {
            Module = "SYNTAX",
            Level = CurrentCourseId,
            UnitNo = unitId,
            IsExtra = Extra != null,
            ExtraId = Extra?.ExtraId ?? 0L,
        });
        if (ticket == null)
        {
            await ShowSessionStartAsync();
            return;
        }

        _resultId = ticket.ResultId;
        _ticketInning = ticket.Inning;
        // A fresh start uses 0, so EntryStepOf sends the student to the demo.
        _ticketLastStep = ticket.IsResume ? ticket.LastStepNo : 0;
        await LoadAndStartAsync();
    }

    /// <summary>
    /// Maps the last finished step to the phase to open. 0 or less gives 1 (demo) and 1 gives 2
    /// (exam). Any value of 2 or more gives 3 (review) when exam logs were restored, otherwise 2,
    /// so the exam is repeated rather than reviewed without scores.
    /// </summary>
    public static int EntryStepOf(int lastStepNo, bool hasExamRecords)
    {
        if (lastStepNo <= 0)
            return 1;
        if (lastStepNo == 1)
            return 2;
        return hasExamRecords ? 3 : 2;
    }

    private async Task LoadAndStartAsync()
    {
        int studentId = _session.CurrentStudent.StudentId;
        CurrentPalette = _syntaxSession.GetLevelPalette(1);
        CurrentStudySentences = await _syntaxSession.LoadStudySentencesAsync(CurrentUnitId);
        CurrentExamSentences = await _syntaxSession.LoadExamSentencesAsync(CurrentUnitId);
        CurrentReviewSentences = await _syntaxSession.LoadReviewSentencesAsync(studentId, CurrentUnitId, 5);

        // A unit with no study sentences cannot run any phase, so the session ends.
        if (CurrentStudySentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        // Restoring is only tried when step 2 was reached. The && stops the log read otherwise,
        // and its outcome decides between exam and review.
        bool hasExamRecords = _ticketLastStep >= 2 && await TryRestoreExamFromLogsAsync();
        switch (EntryStepOf(_ticketLastStep, hasExamRecords))
        {
            case 2:
                await ShowExamAsync();
                break;
            case 3:
                await ShowReviewAsync();
                break;
            default:
                await ShowDemoAsync();
                break;
        }
    }

    /// <summary>
    /// Shows step 1. Its callback reports step 1 done and then opens the exam; in development mode
    /// it also wires the unit, level and confirm controls.
    /// </summary>
    private async Task ShowDemoAsync()
    {
        HeaderStepText = StudentHeaderText.Step("1", StepNames[0]);
        var demoSentences = SyntaxDemoScript.DemoPart(CurrentStudySentences);
        // With no demo sentences, the exam opens directly and step 1 is not reported as done.
        if (demoSentences.Count == 0)
        {
            await ShowExamAsync();
            return;
        }

        // When the unit is unknown, the unit number comes from the id's remainder. For example, id
        // 305 gives 5.
        int unitNo = _currentUnit?.UnitNo ?? CurrentUnitId % 100;
        var guide = SyntaxGuideRule.For(CurrentCourseId, _courseUnits, unitNo);
        var vm = new SyntaxDemoViewModel(demoSentences, _currentUnit?.UnitTitle, CurrentCourseId, unitNo, guide,
            _syntaxSession.GetDemoPalette(CurrentCourseId), _narrator);
        vm.IsDevTimingVisible = false;
        vm.IsDevSwatchVisible = false;
        vm.DemoVersion = 2;
        // Step 1 is recorded before the exam opens, so a later resume skips the demo.
        vm.OnNextRequested = async () =>
        {
            await _host.StepDoneAsync(1, null);
            await ShowExamAsync();
        };

        if (DevUnitId > 0)
        {
            // If opening the ledger throws, _signoff stays null and the confirm button is hidden
            // for the rest of this view model's life.
            if (!_signoffOpened)
            {
                _signoffOpened = true;
                try
                {
                    _signoff = SyntaxDemoSignoff.OpenInRepo();
                }
                catch (Exception ex)
                {
                    AppLog.Warn("[Syntax] 시범 확정 장부 못 읽음 — 확정 단추 숨김", ex);
                }
            }
            vm.IsDevConfirmVisible = _signoff != null;
            vm.SetDevUnits(CurrentCourseId, await DevUnitTipsAsync(CurrentCourseId), CurrentUnitId);
            vm.OnDevUnitRequested = unitId => { _ = SwitchDevUnitAsync(unitId); };
            vm.OnDevLevelRequested = level => { _ = ShowDevLevelAsync(vm, level); };
            vm.OnDevConfirmRequested = confirm => { _ = ConfirmDevUnitAsync(vm, confirm); };
            // The script and sound checks run in the background, so the demo appears without
            // waiting for them.
            _ = MarkDevUnitsAsync(vm);
        }

        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
        _host.StepShown("demo");
        // The phase is set and announced before its InitializeAsync runs. That call is not
        // awaited.
        _ = vm.InitializeAsync(true);
    }

    /// <summary>
    /// Labels are cached per level, so switching back to a level does not query the course again.
    /// Only units with a study part are listed, ordered by unit number.
    /// </summary>
    private async Task<List<(int unitId, string title)>> DevUnitTipsAsync(int level)
    {
        if (_devUnitTips.TryGetValue(level, out var cached))
            return cached;

        var units = await _syntaxSession.GetCourseUnitsAsync(level);
        var tips = units
            .Where(u => SyntaxUnitKind.HasStudy(u.UnitKind))
            .OrderBy(u => u.UnitNo)
            .Select(u => (unitId: u.UnitId, title: $"{level}급 Unit {u.UnitNo} · {u.UnitTitle}"))
            .ToList();
        // The assignment stores the list in the cache and also returns it.
        return _devUnitTips[level] = tips;
    }

    /// <summary>
    /// Swaps the development buttons to another level and re-runs the checks. Failures are logged
    /// so the fire-and-forget caller never sees them.
    /// </summary>
    private async Task ShowDevLevelAsync(SyntaxDemoViewModel vm, int level)
    {
        try
        {
            vm.SetDevUnits(level, await DevUnitTipsAsync(level), CurrentUnitId);
            await MarkDevUnitsAsync(vm);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Syntax] 개발 줄 급 바꾸기 실패 — level={level}", ex);
        }
    }

    /// <summary>
    /// Builds the demo script for any unit id the same way the demo phase does: a plan from the
    /// first demo sentence, then steps with the guide and version 2. The level comes from integer
    /// division, so 305 gives 3. Course units are cached in the caller's dictionary. The result is
    /// null when the unit is not in its course or has no demo sentences.
    /// </summary>
    private async Task<(SyntaxDemoScript.Plan plan, List<SyntaxDemoScript.Step> steps)?> DevScriptOfAsync(
        int unitId, Dictionary<int, List<SyntaxUnit>> courseUnits)
    {
        int level = unitId / 100;
        if (!courseUnits.TryGetValue(level, out var units))
            courseUnits[level] = units = await _syntaxSession.GetCourseUnitsAsync(level);

        var unit = units.FirstOrDefault(u => u.UnitId == unitId);
        var demoSentences = SyntaxDemoScript.DemoPart(await _syntaxSession.LoadStudySentencesAsync(unitId));
        if (unit == null || demoSentences.Count == 0)
            return null;

        var guide = SyntaxGuideRule.For(level, units, unit.UnitNo);
        var plan = SyntaxDemoScript.Build(demoSentences[0], unit.UnitTitle, level, true);
        return (plan, SyntaxDemoScript.BuildSteps(plan, guide, null, 2));
    }

    private async Task MarkDevUnitsAsync(SyntaxDemoViewModel vm)
    {
        // Cancelling the earlier run stops its sound checks and makes its first loop return at the
        // next check.
        _devSoundCts?.Cancel();
        var cts = _devSoundCts = new CancellationTokenSource();
        var courseUnits = new Dictionary<int, List<SyntaxUnit>>();
        var buttons = vm.DevUnits.ToList();
        var scripts = new Dictionary<int, (SyntaxDemoScript.Plan plan, List<SyntaxDemoScript.Step> steps)>();

        // First pass: builds each button's script, reads its signoff state, and marks whether the
        // current unit is confirmed.
        foreach (var button in buttons)
        {
            try
            {
                if (cts.IsCancellationRequested)
                    return;

                var found = await DevScriptOfAsync(button.UnitId, courseUnits);
                if (found is not { } script)
                    continue;

                scripts[button.UnitId] = script;
                if (_signoff != null)
                    button.Signoff = _signoff.StateOf(button.UnitId, SyntaxDemoSignoff.FingerprintOf(script.plan, script.steps));
                if (button.UnitId == CurrentUnitId)
                    vm.IsCurrentConfirmed = button.Signoff == SyntaxDemoSignoff.State.Confirmed;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[Syntax] 개발 유닛 단추 대본 확인 실패 — unit={button.UnitId}", ex);
            }
        }
        vm.RefreshConfirmCount();

        // The current unit may have no button, for example after another level was chosen, so its
        // confirmed state is checked on its own.
        if (_signoff != null && !scripts.ContainsKey(CurrentUnitId))
        {
            try
            {
                var found = await DevScriptOfAsync(CurrentUnitId, courseUnits);
                if (found is { } script)
                {
                    vm.IsCurrentConfirmed = _signoff.StateOf(CurrentUnitId, SyntaxDemoSignoff.FingerprintOf(script.plan, script.steps))
                        == SyntaxDemoSignoff.State.Confirmed;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[Syntax] 지금 칸 확정 확인 실패 — unit={CurrentUnitId}", ex);
            }
        }

        // Second pass: asks the narrator whether every line of each script already has audio. This
        // pass can be cancelled by the next run.
        foreach (var button in buttons)
        {
            try
            {
                if (!scripts.TryGetValue(button.UnitId, out var script))
                    continue;
                button.IsSoundReady = await _narrator.HasAllAsync(SyntaxNarrationKey.LinesOf(script.steps), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[Syntax] 개발 유닛 단추 소리 확인 실패 — unit={button.UnitId}", ex);
            }
        }
    }

    /// <summary>
    /// Writes or clears the ledger entry for the current unit, then updates the button and the
    /// count. The UI changes only after the ledger call returns, because an exception skips those
    /// lines.
    /// </summary>
    private async Task ConfirmDevUnitAsync(SyntaxDemoViewModel vm, bool confirm)
    {
        if (_signoff == null)
            return;

        try
        {
            var state = SyntaxDemoSignoff.State.None;
            if (confirm)
            {
                // Uses a fresh dictionary, so the course units are loaded again for this check.
                var found = await DevScriptOfAsync(CurrentUnitId, new Dictionary<int, List<SyntaxUnit>>());
                if (found is not { } script)
                {
                    AppLog.Warn($"[Syntax] 확정 못 함 — 시범 문장 없음 unit={CurrentUnitId}", null);
                    return;
                }
                // Records the fingerprint of the current script with the local time.
                _signoff.Confirm(CurrentUnitId, SyntaxDemoSignoff.FingerprintOf(script.plan, script.steps), DateTime.Now);
                state = SyntaxDemoSignoff.State.Confirmed;
            }
            else
            {
                _signoff.Cancel(CurrentUnitId);
            }

            AppLog.Info($"[Syntax] 시범 {(confirm ? "확정" : "확정 취소")} — unit={CurrentUnitId}");
            vm.IsCurrentConfirmed = confirm;
            var button = vm.DevUnits.FirstOrDefault(x => x.UnitId == CurrentUnitId);
            if (button != null)
                button.Signoff = state;
            vm.RefreshConfirmCount();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Syntax] 시범 확정 장부 쓰기 실패 — unit={CurrentUnitId}", ex);
        }
    }

    /// <summary>
    /// Narrows the unit list to the chosen unit, so returning from its result only checks that unit
    /// before ending the session.
    /// </summary>
    private async Task SwitchDevUnitAsync(int unitId)
    {
        try
        {
            DevUnitId = unitId;
            _unitIds = [unitId];
            AppLog.Info($"[Syntax] 개발 유닛 단추 — unit={unitId}");
            await StartUnitFlowAsync(unitId);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Syntax] 개발 유닛 단추 실패 — unit={unitId}", ex);
        }
    }

    /// <summary>
    /// Shows step 2 with the exam sentences selected from the study and exam lists. When no
    /// sentences are selected, the session ends.
    /// </summary>
    private async Task ShowExamAsync()
    {
        HeaderStepText = StudentHeaderText.Step("2", StepNames[1]);
        var soloSentences = SyntaxDemoScript.SoloPart(CurrentStudySentences, CurrentExamSentences);
        if (soloSentences.Count == 0)
        {
            OnSessionCompleted();
            return;
        }
        // Kept so that results can be paired with sentences by index when saving logs and building
        // the result.
        _soloSentences = soloSentences;

        var vm = new SyntaxExamViewModel(soloSentences, CurrentCourseId, _syntaxSession.GetDemoPalette(CurrentCourseId),
            _syntaxSession.LoadKoreanAnswersAsync, _scoringService, CurrentCourseId, _currentUnit?.UnitTitle);
        // Finishing the exam replaces any restored results with the live ones, saves them, and
        // then opens the review.
        vm.OnNextRequested = async () =>
        {
            _examResults = vm.Results;
            _examRestored = null;
            await SaveExamStepAsync();
            await ShowReviewAsync();
        };

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
        _host.StepShown("exam");
    }

    /// <summary>
    /// Writes one step-type 1 log per exam sentence under the result row. Step 2 is then reported
    /// to the host even if writing failed, because that call sits outside the try.
    /// </summary>
    private async Task SaveExamStepAsync()
    {
        try
        {
            // Creates the result row on demand when the ticket did not provide one.
            if (_resultId <= 0)
                _resultId = await _host.EnsureRowAsync();

            if (_resultId > 0 && _examResults != null)
            {
                int studentId = _session.CurrentStudent.StudentId;
                var logs = new List<SyntaxLogEntry>();
                // Results and sentences are paired by index, and the loop stops at the shorter
                // list.
                for (int i = 0; i < _examResults.Count && i < _soloSentences.Count; i++)
                {
                    var sentence = _soloSentences[i];
                    logs.Add(BuildLogEntry(sentence.SentenceId, sentence.TagCode, _examResults[i], ExtractWords(sentence.EngChunk), "-", 1));
                }
                // Earlier step-type 1 logs of this result are deleted first, so saving again does
                // not duplicate rows.
                await _dataDb.DeleteSyntaxLogsAsync(_resultId, 1);
                await _dataDb.InsertSyntaxLogsAsync(_resultId, studentId, logs);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] Syntax 시험 기록 저장 실패 — 완료 때 다시 적는다", ex);
        }
        await _host.StepDoneAsync(2, null);
    }

    /// <summary>
    /// Rebuilds exam results from saved logs so a resumed unit can go straight to review. It
    /// returns false when there is no result row, no matching log, or an error.
    /// </summary>
    private async Task<bool> TryRestoreExamFromLogsAsync()
    {
        if (_resultId <= 0)
            return false;

        try
        {
            var logs = (await _dataDb.GetSyntaxLogDetailsByResultIdAsync(_resultId))
                .Where(l => l.StepType == 1 && l.ListType == "-")
                .ToList();
            if (logs.Count == 0)
                return false;

            var soloSentences = SyntaxDemoScript.SoloPart(CurrentStudySentences, CurrentExamSentences);
            var restored = new List<SyntaxResultInput>();
            foreach (var log in logs)
            {
                // Sentences are matched by id, and logs for sentences no longer selected are
                // skipped.
                var sentence = soloSentences.FirstOrDefault(x => x.SentenceId == log.SentenceId);
                if (sentence != null)
                    restored.Add(BuildResultInput(sentence, RestoreResult(sentence, log), "-", 1));
            }
            if (restored.Count == 0)
                return false;

            _soloSentences = soloSentences;
            _examRestored = restored;
            // The score averages every filtered log, including any whose sentence was skipped. For
            // example, 80 and 60 give 70.
            _examRestoredScore = logs.Average(l => l.SentenceScore);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Syntax] 시험 기록 되살리기 실패 — 시험부터", ex);
            return false;
        }
    }

    /// <summary>
    /// Reconstructs a result from a log. A correct chunk is treated as if the student placed the
    /// answer chunk exactly; a wrong or missing chunk gets index -1 and no words.
    /// </summary>
    private static SyntaxSessionService.SyntaxSentenceResult RestoreResult(SyntaxSentence s, SyntaxLogDetail log)
    {
        var engChunks = s.GetEngChunks();
        var chunkResults = new List<SyntaxSessionService.SyntaxChunkResult>();
        int wordStart = 0;
        for (int i = 0; i < engChunks.Length; i++)
        {
            // Word indices run on across chunks. For example, chunks "I" and "like apples" give
            // [0] and [1, 2].
            int wordCount = engChunks[i].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            int[] wordIndices = Enumerable.Range(wordStart, wordCount).ToArray();
            wordStart += wordCount;

            var chunk = log.Chunks.FirstOrDefault(x => x.ChunkIdx == i);
            bool correct = chunk != null && chunk.SyntaxCorrect;
            chunkResults.Add(new SyntaxSessionService.SyntaxChunkResult
            {
                ChunkIdx = i,
                StudentChunkIdx = correct ? i : -1,
                AnswerCode = chunk?.ChunkCode ?? "",
                StudentCode = correct ? chunk?.ChunkCode : null,
                AnswerWordIndices = wordIndices,
                StudentWordIndices = correct ? wordIndices : Array.Empty<int>(),
                IsCorrect = correct,
            });
        }

        // Korean chunk results come straight from the log, ordered by chunk index.
        var korChunkResults = log.Chunks
            .OrderBy(c => c.ChunkIdx)
            .Select(c => new SyntaxKorChunkResult
            {
                ChunkIdx = c.ChunkIdx,
                StudentInput = c.StudentKorInput,
                IsCorrect = c.KorCorrect,
                Score = c.KorScore,
            })
            .ToList();

        return new SyntaxSessionService.SyntaxSentenceResult
        {
            SentenceId = s.SentenceId,
            ChunkResults = chunkResults,
            KorChunkResults = korChunkResults,
            ScoreRatio = log.SyntaxScore / 100d,
            KorScoreRatio = log.KorScore / 100d,
            CombinedScoreRatio = log.SentenceScore / 100d,
        };
    }

    /// <summary>
    /// Shows step 3. With no review sentences it goes directly to the result.
    /// </summary>
    private async Task ShowReviewAsync()
    {
        HeaderStepText = StudentHeaderText.Step("3", StepNames[2]);
        if (CurrentReviewSentences.Count == 0)
        {
            await ShowResultAsync();
            return;
        }

        var vm = new SyntaxReviewViewModel(CurrentReviewSentences, CurrentCourseId, CurrentPalette, _syntaxSession, _scoringService);
        // The result phase starts without being awaited, because this callback is synchronous.
        vm.OnNextRequested = () =>
        {
            _reviewResults = vm.Results;
            _ = ShowResultAsync();
        };

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(true);
        CurrentPhaseViewModel = vm;
        _host.StepShown("review");
    }

    /// <summary>
    /// Builds the result list, computes scores, saves through the host, updates mastery, and then
    /// shows the result phase.
    /// </summary>
    private async Task ShowResultAsync()
    {
        HeaderStepText = "결과";
        int studentId = _session.CurrentStudent.StudentId;
        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        // For example, unit 3 titled "Tenses" gives "[03] Tenses".
        string unitTitle = unit != null ? $"[{unit.UnitNo:D2}] {unit.UnitTitle}" : $"Unit {CurrentUnitId}";

        var resultInputs = new List<SyntaxResultInput>();
        var logEntries = new List<SyntaxLogEntry>();

        // Live exam results take precedence over restored ones, and at most one of the two sources
        // is used.
        if (_examResults != null)
        {
            for (int i = 0; i < _examResults.Count; i++)
            {
                var sentence = i < _soloSentences.Count ? _soloSentences[i] : null;
                if (sentence != null)
                    resultInputs.Add(BuildResultInput(sentence, _examResults[i], "-", 1));
            }
        }
        else if (_examRestored != null)
        {
            resultInputs.AddRange(_examRestored);
        }

        // Log entries are built here only for the review, since exam logs were already written by
        // SaveExamStepAsync.
        if (_reviewResults != null)
        {
            for (int i = 0; i < _reviewResults.Count; i++)
            {
                var review = i < CurrentReviewSentences.Count ? CurrentReviewSentences[i] : null;
                if (review != null)
                {
                    resultInputs.Add(BuildResultInputFromReview(review, _reviewResults[i], "REVIEW", 2));
                    logEntries.Add(BuildLogEntry(review.SentenceId, review.TagCode, _reviewResults[i], ExtractWords(review.EngChunk), "REVIEW", 2));
                }
            }
        }

        // The final score averages the exam and review scores. For example, 80 and 60 give 70;
        // without a review, the final score equals the exam score.
        double scoreFirstRaw = _examResults != null ? AvgScore(_examResults) : _examRestored != null ? _examRestoredScore : 0d;
        double? scoreReviewRaw = _reviewResults != null && _reviewResults.Count > 0 ? AvgScore(_reviewResults) : null;
        double scoreFinalRaw = scoreReviewRaw.HasValue ? (scoreFirstRaw + scoreReviewRaw.Value) / 2d : scoreFirstRaw;

        int scoreFirst = (int)Math.Round(scoreFirstRaw);
        int? scoreReview = scoreReviewRaw.HasValue ? (int)Math.Round(scoreReviewRaw.Value) : null;
        int scoreFinal = (int)Math.Round(scoreFinalRaw);
        int totalCount = resultInputs.Count;
        // A sentence counts as correct only when both the syntax ratio and the Korean ratio reach
        // 1.
        int correctCount = resultInputs.Count(r => r.Result.ScoreRatio >= 1d && r.Result.KorScoreRatio >= 1d);

        try
        {
            // The store's counts are set before CompleteAsync, which receives the store's values
            // through the host.
            _store.ScoreFirst = scoreFirst;
            _store.ScoreReview = scoreReview;
            _store.TotalCount = totalCount;
            _store.CorrectCount = correctCount;
            long resultId = await _host.CompleteAsync(new ResultBody
            {
                Score = scoreFinal,
                CorrectCount = correctCount,
                SentenceCount = totalCount,
            }, true);
            // Review logs are attached to the id returned by CompleteAsync.
            if (logEntries.Count > 0)
                await _dataDb.InsertSyntaxLogsAsync(resultId, studentId, logEntries);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] SyntaxLearning DB 저장 실패", ex);
        }

        // Runs in its own try, so mastery is still updated when saving failed.
        try
        {
            await UpdateMasteryAndAdvanceAsync(studentId, unit);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] SyntaxLearning Mastery/진도 갱신 실패", ex);
        }

        _ = _host.SyncNowAsync();

        var vm = new SyntaxResultViewModel(unitTitle, resultInputs, scoreFirstRaw, scoreReviewRaw, scoreFinalRaw);
        // Closing the result either returns to the intro list or ends the session.
        vm.OnCloseRequested = () => { _ = ReturnToIntroOrCompleteAsync(); };

        await UpdateHeaderContextAsync(false);
        CurrentPhaseViewModel = vm;
        _host.StepShown("result");
    }

    /// <summary>
    /// Changes mastery only on a first inning. It inserts the unit's own tag, then moves each
    /// reviewed tag up one level if the session service judges its review a success.
    /// </summary>
    private async Task UpdateMasteryAndAdvanceAsync(int studentId, SyntaxUnit? unit)
    {
        if (_ticketInning >= 2)
            return;

        if (unit != null && !string.IsNullOrWhiteSpace(unit.TagCode))
        {
            int interval = await _syntaxSession.GetSyntaxReviewIntervalAsync(1);
            // The next review point is the current unit id plus an interval. For example, 305 with
            // an interval of 3 gives 308.
            int nextReviewUnit = CurrentUnitId + interval;
            await _dataDb.InsertSyntaxMasteryAsync(studentId, unit.TagCode, CurrentUnitId, nextReviewUnit);
        }

        if (_reviewResults != null && _reviewResults.Count > 0)
        {
            List<SyntaxMastery> dueTags = await _dataDb.GetSyntaxReviewDueTagsAsync(studentId, CurrentUnitId);
            var masteryMap = dueTags.ToDictionary(t => t.TagCode, t => t.Mastery);

            var tally = new Dictionary<string, (int total, int correct)>();
            // Counts sentences and syntax-correct answers per tag. For example, two sentences of
            // one tag with one ratio at 1 give (2, 1). The Korean score is not counted here.
            for (int i = 0; i < _reviewResults.Count; i++)
            {
                var review = i < CurrentReviewSentences.Count ? CurrentReviewSentences[i] : null;
                if (review == null || string.IsNullOrWhiteSpace(review.TagCode))
                    continue;

                var (total, correct) = tally.TryGetValue(review.TagCode, out var counts) ? counts : (0, 0);
                total++;
                if (_reviewResults[i].ScoreRatio >= 1d)
                    correct++;
                tally[review.TagCode] = (total, correct);
            }

            foreach (var (tagCode, counts) in tally)
            {
                bool success = _syntaxSession.JudgeTagSuccess(counts.correct, counts.total);
                // A tag that is not due starts from level 1.
                int current = masteryMap.TryGetValue(tagCode, out var mastery) ? mastery : 1;
                // Success raises the level by one up to 4, so 4 stays 4. Failure keeps the level
                // unchanged.
                int newMastery = success ? Math.Min(current + 1, 4) : current;
                int interval = await _syntaxSession.GetSyntaxReviewIntervalAsync(newMastery);
                int nextReviewUnit = CurrentUnitId + interval;
                await _dataDb.UpdateSyntaxMasteryAsync(studentId, tagCode, newMastery, nextReviewUnit, CurrentUnitId);
            }
        }
    }

    /// <summary>
    /// Exam and review sentences are different types with the same fields, hence the two matching
    /// builders.
    /// </summary>
    private static SyntaxResultInput BuildResultInput(SyntaxSentence s, SyntaxSessionService.SyntaxSentenceResult r, string listType, int stepType)
    {
        return new SyntaxResultInput
        {
            SentenceId = s.SentenceId,
            EngText = s.EngText,
            EngChunk = s.EngChunk,
            KorChunk = s.KorChunk,
            SyntaxChunk = s.SyntaxChunk,
            TagCode = s.TagCode,
            ListType = listType,
            StepType = stepType,
            Result = r,
        };
    }

    private static SyntaxResultInput BuildResultInputFromReview(SyntaxReviewSentence s, SyntaxSessionService.SyntaxSentenceResult r, string listType, int stepType)
    {
        return new SyntaxResultInput
        {
            SentenceId = s.SentenceId,
            EngText = s.EngText,
            EngChunk = s.EngChunk,
            KorChunk = s.KorChunk,
            SyntaxChunk = s.SyntaxChunk,
            TagCode = s.TagCode,
            ListType = listType,
            StepType = stepType,
            Result = r,
        };
    }

    /// <summary>
    /// Turns a result into a log row, storing ratios as percentages and adding one chunk row per
    /// syntax chunk.
    /// </summary>
    private static SyntaxLogEntry BuildLogEntry(int sentenceId, string tagCode, SyntaxSessionService.SyntaxSentenceResult r, string[] allWords, string listType, int stepType)
    {
        double syntaxScore = r.ScoreRatio * 100d;
        double korScore = r.KorScoreRatio * 100d;
        double sentenceScore = r.CombinedScoreRatio * 100d;
        bool isCorrect = r.ScoreRatio >= 1d && r.KorScoreRatio >= 1d;

        var chunks = new List<SyntaxLogChunkEntry>();
        for (int i = 0; i < r.ChunkResults.Count; i++)
        {
            var chunk = r.ChunkResults[i];
            // The Korean result is paired with the chunk by position, not by ChunkIdx.
            var korChunk = i < r.KorChunkResults.Count ? r.KorChunkResults[i] : null;
            // Indices are mapped to words, and those past the end are dropped. For example, [1, 2]
            // over ["I", "like", "apples"] gives "like apples". An empty selection gives null.
            string? studentWords = chunk.StudentWordIndices != null && chunk.StudentWordIndices.Length != 0
                ? string.Join(" ", chunk.StudentWordIndices.Where(idx => idx < allWords.Length).Select(idx => allWords[idx]))
                : null;

            string gradeStep = korChunk?.GradeStep ?? "WRONG";
            // Any grade step outside this set is stored as WRONG.
            if (gradeStep is not ("CACHE" or "ADMIN" or "MORPH" or "GPT_1" or "GPT_2" or "WRONG"))
                gradeStep = "WRONG";

            chunks.Add(new SyntaxLogChunkEntry
            {
                ChunkIdx = i,
                ChunkCode = chunk.AnswerCode,
                StudentChunkWords = studentWords,
                SyntaxCorrect = chunk.IsCorrect,
                StudentKorInput = korChunk?.StudentInput,
                KorCorrect = korChunk != null && korChunk.IsCorrect,
                KorScore = korChunk?.Score ?? 0d,
                GradeStep = gradeStep,
            });
        }

        return new SyntaxLogEntry
        {
            SentenceId = sentenceId,
            ListType = listType,
            StepType = stepType,
            TagCode = tagCode,
            IsCorrect = isCorrect,
            SyntaxScore = syntaxScore,
            KorScore = korScore,
            SentenceScore = sentenceScore,
            Chunks = chunks,
        };
    }

    /// <summary>
    /// Splits the slash-separated chunks into one flat word list. For example, "I / like apples"
    /// gives ["I", "like", "apples"].
    /// </summary>
    private static string[] ExtractWords(string engChunk)
    {
        if (string.IsNullOrWhiteSpace(engChunk))
            return Array.Empty<string>();

        return engChunk.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(c => c.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToArray();
    }

    /// <summary>
    /// Averages the combined ratios on a 0 to 100 scale. For example, 0.9 and 0.7 give 80. Null or
    /// empty input gives 0.
    /// </summary>
    private static double AvgScore(IReadOnlyList<SyntaxSessionService.SyntaxSentenceResult> results)
    {
        if (results == null || results.Count == 0)
            return 0d;
        return results.Average(r => r.CombinedScoreRatio) * 100d;
    }

    /// <summary>
    /// Tells the host whether a learning phase is active and which course and unit title to show.
    /// </summary>
    private async Task UpdateHeaderContextAsync(bool isLearning)
    {
        var unit = await _syntaxSession.GetUnitAsync(CurrentUnitId);
        string courseName = await _contentDb.GetSyntaxCourseNameAsync(CurrentCourseId);
        _host.SetLearning(isLearning);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);
    }

    /// <summary>
    /// Extra sessions end at once. Otherwise any unit without a result today sends the student back
    /// to the intro list; for example, with three units and two done, the intro shows again.
    /// </summary>
    private async Task ReturnToIntroOrCompleteAsync()
    {
        int studentId = _session.CurrentStudent.StudentId;
        if (Extra != null)
        {
            OnSessionCompleted();
            return;
        }

        foreach (var unitId in _unitIds)
        {
            if (await _dataDb.GetTodaySyntaxResultAsync(studentId, unitId) == null)
            {
                await ShowSessionStartAsync();
                return;
            }
        }
        OnSessionCompleted();
    }

    /// <summary>
    /// Because this method is async void, callers cannot await it and return immediately while
    /// navigation continues, so failures are logged here.
    /// </summary>
    private async void OnSessionCompleted()
    {
        try
        {
            StopLearning();
            await _host.GoDashboardAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] SyntaxLearning OnSessionCompleted 실패", ex);
        }
    }
}

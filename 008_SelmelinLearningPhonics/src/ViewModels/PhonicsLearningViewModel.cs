/*
 * Runs one phonics unit from its start screen to its end screen. InitializeAsync loads the unit's
 * steps from the content database and shares the list with the result store. It then shows the
 * session start screen, or a developer jump target. Each step's StudyType picks a phase view
 * model, and that phase's completion callback reports the step to the host and shows the next one.
 * Once the index runs past the last step, the host completes the result, step scores and today's
 * plan are read, and the unit end screen is shown. Every screen change goes through
 * CurrentPhaseViewModel, which disposes the old phase and tells the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.Views;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit;
using Selmelin.Learning.Phonics.ViewModels.Phases;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// 파닉스 공부(ModuleLearning) 외피. 세션 시작 → StudyType 스텝 순차 실행 → 유닛 끝.
/// 오늘외 들어오면 추가 유닛 정보가 오고, 현재 유닛 스텝(result 포함)이 끝나면 끝낸다.
/// </summary>
public class PhonicsLearningViewModel : BaseViewModel, ILearningScreen
{
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly SessionService _session;
    private readonly NavigationService _navigation;
    private readonly IServiceProvider _services;
    private readonly PhonicsScheduleService _schedule;
    /// <summary>
    /// The host owns the result ticket and the start, step, complete and navigation calls. This
    /// class only reports progress to it and reads ResultId from its ticket.
    /// </summary>
    private readonly ILearningHost _host;
    /// <summary>
    /// Receives the unit's step list in InitializeAsync and is handed to the host when the unit
    /// starts.
    /// </summary>
    private readonly PhonicsResultStore _store;
    private BaseViewModel? _currentPhaseViewModel;
    /// <summary>
    /// The single place where phases change. Every screen switch, including clearing to null, goes
    /// through this setter so that dispose and host notification stay in step with the shown phase.
    /// </summary>
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set
        {
            // Assigning the same instance again does nothing here, so a live phase is never
            // disposed while it stays on screen. Any real change disposes the outgoing phase (if
            // it is IDisposable) and calls StepLeft before the new value is stored.
            if (!ReferenceEquals(_currentPhaseViewModel, value))
            {
                (_currentPhaseViewModel as IDisposable)?.Dispose();
                _host.StepLeft();
            }
            SetProperty(ref _currentPhaseViewModel, value);
            // Learning is true only for an actual step screen. Null, the session start screen and
            // the unit end screen all report false. This runs on every assignment, including one
            // that repeats the same value.
            _host.SetLearning(value != null && value is not PhonicsSessionStartViewModel
                                           && value is not PhonicsUnitEndViewModel);
        }
    }

    /// <summary>
    /// Setting null disposes the current phase, calls StepLeft and turns the learning flag off.
    /// </summary>
    public void StopLearning() => CurrentPhaseViewModel = null;

    private string _headerUnitText = "";
    public string HeaderUnitText { get => _headerUnitText; private set => SetProperty(ref _headerUnitText, value); }

    private string _headerStepText = "";
    public string HeaderStepText { get => _headerStepText; private set => SetProperty(ref _headerStepText, value); }

    /// <summary>
    /// Falls back to 0 when the host has no ticket. RecordAnswer treats any value of 0 or less as
    /// nothing to save.
    /// </summary>
    private long ResultId => _host.Ticket?.ResultId ?? 0;

    /// <summary>
    /// A non-null value marks an extra unit. It sets IsExtra and ExtraId in Slot, skips the
    /// today-plan lookup at unit end, and makes ExitToIntro go to the dashboard.
    /// </summary>
    public ExtraUnit? Extra { get; set; }

    /// <summary>
    /// Built fresh on each read from _unitId, so it is meaningful only after InitializeAsync has
    /// set it. Level groups units in blocks of 20 by integer division: unit 1 or 20 gives (0 or
    /// 19)/20+1 = 1, and unit 21 gives 20/20+1 = 2.
    /// </summary>
    private LearningSlot Slot => new()
    {
        Module = "PHONICS",
        Level = (int)((_unitId - 1) / 20) + 1,
        UnitNo = (int)_unitId,
        IsExtra = Extra != null,
        ExtraId = Extra?.ExtraId ?? 0
    };

    /// <summary>개발자 모드 점프 데이터 (예: "devSoundCheck").</summary>
    public string DevJumpStudyType { get; set; } = "";

    private long _unitId;
    private int _unitNo;
    private string _unitTitle = "";
    private string _courseTitle = "";
    private List<PhonicsStep> _steps = new();
    /// <summary>
    /// Index of the step currently on screen. Completion callbacks read it when they fire, not when
    /// they are created.
    /// </summary>
    private int _stepIndex;

    public PhonicsLearningViewModel(
        ContentDatabaseService contentDb,
        DataDatabaseService dataDb,
        SessionService session,
        NavigationService navigation,
        IServiceProvider services,
        PhonicsScheduleService schedule,
        ILearningHost host,
        PhonicsResultStore store)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
        _session = session;
        _navigation = navigation;
        _services = services;
        _schedule = schedule;
        _host = host;
        _store = store;
    }

    /// <summary>
    /// Must run before any screen is shown, because the steps, unit id and headers used by every
    /// later method are set here. The header course comes from Slot.Level, so _unitId is assigned
    /// first.
    /// </summary>
    public async Task InitializeAsync(long unitId, int unitNo, string unitTitle, string courseTitle)
    {
        _unitId = unitId;
        _unitNo = unitNo;
        _unitTitle = unitTitle;
        _courseTitle = courseTitle;
        _steps = await _contentDb.GetPhonicsStepsByUnitAsync(unitId);
        _store.Steps = _steps;
        HeaderUnitText = Selmelin.Learning.Kit.Controls.StudentHeaderText.CourseUnit(
                             Selmelin.Learning.Kit.Controls.StudentHeaderText.Course(Slot.Level), _unitNo);
        HeaderStepText = "";

        // 개발자 모드 점프: 소리 평가
        if (DevJumpStudyType == "devSoundCheck")
        {
            var devVm = _services.GetRequiredService<PhonicsDevSoundCheckViewModel>();
            devVm.OnExitRequested = ExitToIntro;
            await devVm.InitializeAsync();
            CurrentPhaseViewModel = devVm;
            return;
        }

        // 개발자 모드 점프: 특정 스텝부터 시작
        if (DevJumpStudyType.Length > 0)
        {
            int idx = _steps.FindIndex(s => s.StudyType == DevJumpStudyType);
            if (idx >= 0)
            {
                await _host.StartAsync(_store, Slot);
                await ShowStepAsync(idx);
                return;
            }
        }

        ShowSessionStart();
    }

    private void ShowSessionStart()
    {
        var vm = _services.GetRequiredService<PhonicsSessionStartViewModel>();
        vm.SetUnit(_courseTitle, _unitNo, _unitTitle, _steps);
        // The start screen does not start the unit itself. It calls back here, and only then is
        // the host asked for a ticket.
        vm.OnStartRequested = StartUnitFlow;
        vm.OnExitRequested = ExitToIntro;

        HeaderStepText = "";
        CurrentPhaseViewModel = vm;
    }

    private void StartUnitFlow()
    {
        // The callback is synchronous, so the async start is launched here and not awaited.
        _ = StartOrResumeAsync();
    }

    // ── 스텝 흐름 ──

    /// <summary>결과 문서를 만들고(이전 기록이 있으면 이어서) 유닛을 시작한다.</summary>
    private async Task StartOrResumeAsync()
    {
        // A null ticket means the unit cannot start, so the user is sent back to the intro.
        // Otherwise ticket.LastStepNo is used directly as the 0-based index of the first step to
        // show.
        var ticket = await _host.StartAsync(_store, Slot);
        if (ticket == null) { ExitToIntro(); return; }
        await ShowStepAsync(ticket.LastStepNo);
    }

    /// <summary>스텝을 통과하면 호스트에 기록하고 다음 자리로 보낸다.</summary>
    private async Task OnStepPassedAsync(int stepIndex)
    {
        // The recorded number is stepIndex + 1, which is also the next 0-based index. Passing
        // index 2 records 3 and then shows _steps[3]. The host is updated before the next screen
        // appears.
        await _host.StepDoneAsync(stepIndex + 1);
        await ShowStepAsync(stepIndex + 1);
    }

    private async Task ShowStepAsync(int stepIndex)
    {
        // Steps whose StudyType has no view model are skipped. For example, with [unsupported,
        // phonicsWatch] and index 0, the first pass gets null and the second shows the watch step.
        // An empty list, a start index past the end, or only unsupported remaining steps all lead
        // straight to the unit end below.
        while (stepIndex < _steps.Count)
        {
            // Set before the view model is created, so its OnCompleted callback reads this step's
            // index.
            _stepIndex = stepIndex;
            var step = _steps[stepIndex];
            var vm = await CreateStepViewModelAsync(step, stepIndex + 1, _steps.Count);
            if (vm is null) { stepIndex++; continue; } // 지원하지 않는 StudyType 스킵

            HeaderStepText = PhonicsSessionStartViewModel.GetStudyTypeDisplayName(step.StudyType);
            CurrentPhaseViewModel = vm;
            // The host receives "step" plus the 1-based number, for example index 0 gives "step1".
            // The end screen reports "result" instead.
            _host.StepShown($"step{stepIndex + 1}");
            return;
        }

        // 유닛 끝 (result 스텝 포함) → 유닛 완료 화면
        // 스텝별 통과 점수를 완료 화면에 넘긴다.
        var stepScores = new Dictionary<long, int>();
        // The returned id is used only when positive. Otherwise, or when the read below fails, the
        // end screen gets an empty score dictionary.
        var finishedResultId = await _host.CompleteAsync(ResultBody.None);
        if (finishedResultId > 0)
        {
            // A failed score read is logged and the end screen is still shown.
            try { stepScores = await _dataDb.GetPhonicsStepScoresAsync(finishedResultId); }
            catch (Exception ex) { AppLog.Warn("[PhonicsLearningViewModel] 스텝 점수 읽기 실패", ex); }
        }

        // 오늘 학습할 다음 유닛이 남아 있는지 알린다
        var hasMoreToday = false;
        var student = _session.CurrentStudent;
        // Extra units and sessions without a student never look up today's plan, so hasMoreToday
        // stays false.
        if (student != null && Extra == null)
        {
            try
            {
                var plan = await _schedule.GetTodayPlanAsync(student.StudentId);
                // More units remain today only when the plan exists, is not a restudy, is not all
                // finished, has no final test due or pending, and has a unit not done today. A
                // null plan fails the pattern and gives false.
                hasMoreToday = plan is { IsRestudy: false, IsAllFinished: false, IsFinalTestDue: false, IsFinalTestPending: false }
                               && plan.Units.Any(u => !u.IsDoneToday);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PhonicsLearningViewModel] 오늘 남은 유닛 조회 실패", ex);
            }
        }

        var endVm = _services.GetRequiredService<PhonicsUnitEndViewModel>();
        // Continue goes to the dashboard. Points goes to the points screen with the id returned by
        // CompleteAsync, which can be 0 when completion gave no result.
        endVm.OnContinueRequested = () => { _ = GoDashboardAsync(); };
        endVm.OnPointsRequested = () => { _ = GoDashboardThenVaultAsync(finishedResultId); };
        endVm.SetResult(_courseTitle, _unitNo, _unitTitle, _steps, stepScores, hasMoreToday);
        CurrentPhaseViewModel = endVm;
        _host.StepShown("result");
    }

    /// <summary>스텝 내부에서 저장이 필요할 때 행을 보장한다.</summary>
    private async Task EnsureResultAsync() => await _host.EnsureRowAsync();

    /// <summary>스텝의 문항 기록을 저장한다. 저장 실패해도 흐름은 끊지 않는다.</summary>
    private void RecordAnswer(PhonicsStep step, string question, string answer, bool isCorrect)
    {
        // The student and result id are read once here and captured by the background task. A
        // missing student or a non-positive id silently drops the answer.
        var student = _session.CurrentStudent;
        var resultId = ResultId;
        if (resultId <= 0 || student == null) return;

        // The insert runs on the thread pool and is not awaited, so the step continues at once.
        // Any failure is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await _dataDb.InsertPhonicsLogAsync(resultId, student.StudentId, step.StepId,
                    step.StudyType, question, answer, isCorrect);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PhonicsLearningViewModel] 문항 기록 실패", ex);
            }
        });
    }

    /// <summary>StudyType별 ViewModel 생성. 지원되지 않으면 null.</summary>
    private async Task<BaseViewModel?> CreateStepViewModelAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        // Matching is exact and case-sensitive. Every group wires OnCompleted to OnStepPassedAsync
        // and OnExitRequested to ExitToIntro before SetStepAsync. Only the graded groups from
        // Blank Partial down also call EnsureResultAsync and wire RecordAnswer.
        switch (step.StudyType)
        {
            // Watch
            case "phonicsWatch":
            case "phonicsWatch2":
            {
                var vm = _services.GetRequiredService<PhonicsWatchViewModel>();
                // _stepIndex is read when the phase completes, which is the index ShowStepAsync
                // set for the shown step.
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Rotation
            case "phonicsRotation1":
            {
                var vm = _services.GetRequiredService<PhonicsRotation1ViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Letter Tiles
            case "phonicsRotation1V":
            case "phonicsRotation1V2":
            case "phonicsRotation1V4":
            case "phonicsRotation1V3e":
            {
                var vm = _services.GetRequiredService<PhonicsLetterTilesViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Animation (letter hold)
            case "phonicsAnimation1":
            case "phonicsAnimation2":
            case "phonicsAnimation3":
            case "phonicsAnimation4":
            case "phonicsAnimation5":
            case "phonicsAnimation6":
            {
                var vm = _services.GetRequiredService<PhonicsLetterAnimationViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Word Zoom
            case "phonicsAnimation7a":
            case "phonicsAnimation7b":
            case "phonicsAnimation7c":
            case "phonicsAnimation7D":
            {
                var vm = _services.GetRequiredService<PhonicsWordZoomViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Compare (minimal pairs)
            case "phonicsCompareA":
            case "phonicsCompareI":
            case "phonicsCompareO":
            case "phonicsCompareU":
            {
                var vm = _services.GetRequiredService<PhonicsCompareViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Word Cubes (variants + tests)
            case "phonicsRotation3":
            case "phonicsRotation4":
            case "phonicsRotation3a":
            case "phonicsRotation5a":
            case "phonicsRotation43a":
            case "phonicsRotation3test":
            case "phonicsRotation4test":
            case "phonicsRotation3atest":
            case "phonicsRotation4atest":
            case "phonicsRotation5atest":
            case "phonicsRotation43atest":
            {
                var vm = _services.GetRequiredService<PhonicsWordCubesViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Read (sentence builder) + plus
            case "phonicsRead":
            case "phonicsPlus":
            {
                var vm = _services.GetRequiredService<PhonicsReadViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Listen
            case "phonicsListen":
            case "phonicsListenBL2":
            case "phonicsListenBE2":
            case "phonicsListenBS2":
            case "phonicsListenLa":
            case "phonicsListenLi":
            case "phonicsListenLo":
            case "phonicsListenLu":
            case "phonicsListenBL":
            case "phonicsListenBE":
            case "phonicsListenBS":
            case "phonicsListenTh":
            case "phonicsListen2":
            case "phonicsListenD":
            {
                var vm = _services.GetRequiredService<PhonicsListenViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Sentence typing
            case "phonicsSentence2":
            case "phonicsSentence":
            {
                var vm = _services.GetRequiredService<PhonicsSentenceViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Word typing
            case "phonicsWords":
            case "phonicsWords2":
            {
                var vm = _services.GetRequiredService<PhonicsWordsViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Blank Partial
            case "phonicsBlankforb":
            case "phonicsBlankBb7b":
            case "phonicsBlankBb7c":
            case "phonicsBlankBb2":
            case "phonicsBlankBb3":
            case "phonicsBlankBb4":
            case "phonicsBlankBb6":
            case "phonicsBlankBb7":
            case "phonicsBlank1f":
            case "phonicsBlank1b":
            case "phonicsBlankBb":
            {
                // Runs before the view model is resolved, so the result row is requested before
                // the phase can record its first answer.
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsBlankPartialViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                // The lambda captures this step, so each logged answer carries its StepId and
                // StudyType.
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Blank All
            case "phonicsBlankAll2":
            case "phonicsBlankAll3":
            case "phonicsBlankAll4":
            case "phonicsBlankAll":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsBlankFullViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Blank Letters
            case "phonicsBlankBb5":
            case "phonicsBlankFb":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsBlankLettersViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Rotation 1 Test
            case "phonicsRotation1test":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsRotation1testViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Check
            case "phonicsCheck2":
            case "phonicsCheck3":
            case "phonicsCheck2b":
            case "phonicsCheck2c":
            case "phonicsCheck3b":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsCheckViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Choice
            case "phonicsChoice4Lf":
            case "phonicsChoice5Lf":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsChoiceViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Match-line
            case "phonicsDraw4Lf":
            case "phonicsDraw4Lb":
            {
                await EnsureResultAsync();
                var vm = _services.GetRequiredService<PhonicsMatchLineViewModel>();
                vm.OnCompleted = () => { _ = OnStepPassedAsync(_stepIndex); };
                vm.OnExitRequested = ExitToIntro;
                vm.RecordAnswer = (q, a, ok) => RecordAnswer(step, q, a, ok);
                await vm.SetStepAsync(step, stepNo, totalSteps);
                return vm;
            }

            // Unknown StudyTypes return null, and ShowStepAsync skips those steps.
            default:
                return null;
        }
    }

    // ── 화면 전환 ──

    private void ExitToIntro()
    {
        // 추가 유닛이면 학습을 중단하고 대시보드로 나간다(인트로는 무시).
        if (Extra != null)
        {
            // Extra units never show the intro. Exiting clears the phase inside GoDashboardAsync
            // and hands navigation to the host.
            _ = GoDashboardAsync();
            return;
        }

        // Cleared before navigating, so the current phase is disposed, StepLeft is sent and
        // learning is flagged off.
        CurrentPhaseViewModel = null;

        var introVm = _services.GetRequiredService<PhonicsIntroViewModel>();
        // The refresh is not awaited. The intro view is created and navigated to at once, and its
        // data fills in when the refresh finishes.
        _ = introVm.RefreshAsync();

        var introView = new PhonicsIntroView { DataContext = introVm };
        _navigation.Navigate(introView);
    }

    private async Task GoDashboardAsync()
    {
        // Cleared first, so the phase is disposed and the host is told it left before it
        // navigates.
        CurrentPhaseViewModel = null;
        await _host.GoDashboardAsync();
    }

    /// <summary>수업 끝 → 포인트 화면으로 보낸다.</summary>
    private async Task GoDashboardThenVaultAsync(long resultId)
    {
        // Same clearing as GoDashboardAsync, then the host opens the points screen for the given
        // result id.
        CurrentPhaseViewModel = null;
        await _host.GoPointsAsync(resultId);
    }

}

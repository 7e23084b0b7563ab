/*
 * Moves the level test screen through a fixed order of phase view models: the survey, an intro
 * before each area, then the word, grammar and reading tests, and finally the result screen. Each
 * phase view model is resolved fresh from the service provider and given completion and exit
 * callbacks. It is initialized and only then set as CurrentPhaseViewModel, so a phase moves on by
 * calling back into this class. The survey produces the shared Session, and its SubmissionId keys
 * the database rows written here and by the test phases. Exit is two-step: a request only shows
 * the confirmation, and confirming stops the active timer and asks the guest host to leave.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.Learning.LevelTest.ViewModels.Phases;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels;

/// <summary>
/// 레벨 테스트 학습 화면의 메인 ViewModel.
///
/// 설문 → 안내 → 단어/문법/독해 → 결과 순으로 화면을 전환하며,
/// 결과 동기화와 종료는 <see cref="IGuestHost"/> 로 요청한다.
/// </summary>
public class LevelTestLearningViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly DataDatabaseService _dataDb;
    private readonly IGuestHost _guest;

    // ── 뷰 전환 ───────────────────────────────────────
    private BaseViewModel? _currentPhaseViewModel = null;
    /// <summary>
    /// The setter also notifies DevPhaseName and re-queries both skip commands, because their
    /// CanExecute tests the phase type; without this the dev buttons would keep the enabled state
    /// of the previous phase.
    /// </summary>
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set
        {
            SetProperty(ref _currentPhaseViewModel, value);
            OnPropertyChanged(nameof(DevPhaseName));
            SkipSectionCommand?.RaiseCanExecuteChanged();
            SkipItemCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Dev label for the active phase; null or any other type shows "-".
    /// </summary>
    public string DevPhaseName => CurrentPhaseViewModel switch
    {
        LevelTestSessionStartViewModel => "설문",
        LevelTestIntroViewModel        => "안내",
        LevelTestWordViewModel         => "단어",
        LevelTestGrammarViewModel      => "문법",
        LevelTestReadingViewModel      => "독해",
        LevelTestResultViewModel       => "결과",
        _                              => "-",
    };

    public bool IsDevSkipPanelVisible => LevelTestModule.SkipPanel;

    public RelayCommand SkipSectionCommand { get; }
    public RelayCommand SkipItemCommand { get; }

    // ── 기능 A2: 세션 개체 ────────────────────────────
    public LevelTestSession? Session { get; private set; }

    // ── 기능 C: 종료 확인 모달 ────────────────────────
    private bool _isExitConfirmVisible = false;
    public bool IsExitConfirmVisible
    {
        get => _isExitConfirmVisible;
        set => SetProperty(ref _isExitConfirmVisible, value);
    }

    private bool _isSendingResult = false;
    public bool IsSendingResult
    {
        get => _isSendingResult;
        private set => SetProperty(ref _isSendingResult, value);
    }

    public RelayCommand ConfirmExitCommand { get; }
    public RelayCommand CancelExitCommand { get; }

    public LevelTestLearningViewModel(
        IServiceProvider services,
        DataDatabaseService dataDb,
        IGuestHost guest)
    {
        _services = services;
        _dataDb = dataDb;
        _guest = guest;

        // Section skip is allowed in every phase except the result and before any phase is shown;
        // item skip only while a word, grammar or reading test is active.
        SkipSectionCommand = new RelayCommand(
            async () => await DevSkipSectionAsync(),
            () => CurrentPhaseViewModel is not LevelTestResultViewModel and not null);

        SkipItemCommand = new RelayCommand(
            () => DevSkipItem(),
            () => CurrentPhaseViewModel is
                LevelTestWordViewModel or
                LevelTestGrammarViewModel or
                LevelTestReadingViewModel);

        ConfirmExitCommand = new RelayCommand(ConfirmExit);
        CancelExitCommand = new RelayCommand(() => IsExitConfirmVisible = false);
    }

    // ── dev 구간 스킵 ─────────────────────────────────
    private async Task DevSkipSectionAsync()
    {
        // Each case pushes the active phase forward through the same path a real finish would
        // take, filling in a final level when the phase has not set one.
        switch (CurrentPhaseViewModel)
        {
            case LevelTestSessionStartViewModel sessionStartVm:
                // Fixed survey answers so that StartCommand runs the normal start path, which
                // creates the Session and reaches OnSessionStartCompletedAsync.
                sessionStartVm.StudentName = "테스트";
                sessionStartVm.SelectedGrade = "중1";
                sessionStartVm.SelectedStudyPeriod = "1년 이하";
                sessionStartVm.SelectedSelfLevel = "중";
                sessionStartVm.SelectedGrammarPeriod = "1년";
                sessionStartVm.StartCommand.Execute(null);
                break;

            case LevelTestIntroViewModel introVm:
                introVm.StartCommand.Execute(null);
                break;

            case LevelTestWordViewModel wordVm:
                wordVm.DevStopTimer();
                // A level of zero or below counts as not yet decided, so a level the test already
                // set is kept.
                if (Session is not null && Session.WordFinalLevel <= 0)
                {
                    Session.WordFinalLevel = Session.StartLevel;
                    await _dataDb.UpdateLevelTestSubmissionWordFinalLevelAsync(Session.SubmissionId, Session.WordFinalLevel);
                }
                // Goes straight to the grammar intro (area 1); the word view model's own
                // completion callback is not invoked.
                ShowIntro(1, () => ShowGrammarCatAsync());
                break;

            case LevelTestGrammarViewModel grammarVm:
                grammarVm.DevStopTimer();
                if (Session is not null && Session.GrammarFinalLevel <= 0)
                {
                    // Falls back to the word level, or to the start level if that is unset too.
                    Session.GrammarFinalLevel = (Session.WordFinalLevel > 0 ? Session.WordFinalLevel : Session.StartLevel);
                    await _dataDb.UpdateLevelTestSubmissionGrammarFinalLevelAsync(Session.SubmissionId, Session.GrammarFinalLevel);
                }
                ShowIntro(2, () => ShowReadingCatAsync());
                break;

            case LevelTestReadingViewModel readingVm:
                readingVm.DevStopTimer();
                if (Session is not null && Session.ReadingFinalLevel <= 0)
                {
                    // Reading gets the lower of the word and grammar levels, using the start level
                    // for any unset one; e.g. start 5, word 7, grammar 0 gives min(7, 5) = 5.
                    var wv = Session.WordFinalLevel > 0 ? Session.WordFinalLevel : Session.StartLevel;
                    var gv = Session.GrammarFinalLevel > 0 ? Session.GrammarFinalLevel : Session.StartLevel;
                    Session.ReadingFinalLevel = Math.Min(wv, gv);
                    await _dataDb.UpdateLevelTestSubmissionReadingFinalLevelAsync(Session.SubmissionId, Session.ReadingFinalLevel);
                }
                // Reading has no following intro, so the result step runs directly.
                await ShowResultAsync();
                break;
        }
    }

    private void DevSkipItem()
    {
        switch (CurrentPhaseViewModel)
        {
            case LevelTestWordViewModel wordVm:
                wordVm.DevSkipItem();
                break;
            case LevelTestGrammarViewModel grammarVm:
                grammarVm.DevSkipItem();
                break;
            case LevelTestReadingViewModel readingVm:
                readingVm.DevSkipItem();
                break;
        }
    }

    // ── 초기화 진입점 ─────────────────────────────────
    public async Task InitializeAsync()
    {
        await ShowSessionStartAsync();
    }

    // ── 화면 전환 메서드들 ────────────────────────────

    private async Task ShowSessionStartAsync()
    {
        // Every phase gets a new instance from the container; GetRequiredService throws if the
        // type is not registered.
        var vm = _services.GetRequiredService<LevelTestSessionStartViewModel>();
        // The lambda captures vm so the handler can read the Session that this survey instance
        // built.
        vm.OnStartRequested = () => OnSessionStartCompletedAsync(vm);
        vm.OnExitRequested = RequestExit;
        await vm.InitializeAsync();
        // Assigned after InitializeAsync so the view never binds to a half-loaded phase.
        CurrentPhaseViewModel = vm;
    }

    private async Task OnSessionStartCompletedAsync(LevelTestSessionStartViewModel sessionStartVm)
    {
        Session = sessionStartVm.Session;
        // Without a session the survey screen simply stays up.
        if (Session is null) return;

        var submissionId = await _dataDb.InsertLevelTestSubmissionHeaderAsync(
            Session.AcademyCode, Session.SubmissionCode, Session.StudentName, Session.Grade, Session.StudyPeriod, Session.SelfLevel,
            Session.StartLevel, Session.GrammarPeriod, Session.PrevAcademy, Session.PrevClass, Session.FriendName);

        // The header row id must be on the session before the word phase starts, because every
        // later final-level update and answer log is keyed by it.
        Session.SubmissionId = submissionId;

        ShowIntro(0, () => ShowWordCatAsync());
    }

    /// <summary>
    /// areaIndex is 0 for word, 1 for grammar and 2 for reading, as the callers pass it. Because
    /// next is an Action, the Task returned by the async Show method is discarded.
    /// </summary>
    private void ShowIntro(int areaIndex, Action next)
    {
        var vm = _services.GetRequiredService<LevelTestIntroViewModel>();
        vm.Initialize(areaIndex);
        vm.OnStartRequested = next;
        vm.OnExitRequested = RequestExit;
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowWordCatAsync()
    {
        if (Session is null) return;
        var vm = _services.GetRequiredService<LevelTestWordViewModel>();
        // Two-step setup: the synchronous Initialize hands over the session, then InitializeAsync
        // loads content.
        vm.Initialize(Session);
        vm.OnWordCatCompleted = () => OnWordCatCompleted(vm);
        vm.OnExitRequested = RequestExit;
        await vm.InitializeAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowGrammarCatAsync()
    {
        if (Session is null) return;
        var vm = _services.GetRequiredService<LevelTestGrammarViewModel>();
        vm.Initialize(Session);
        vm.OnGrammarCatCompleted = () => OnGrammarCatCompleted(vm);
        vm.OnExitRequested = RequestExit;
        await vm.InitializeAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowReadingCatAsync()
    {
        if (Session is null) return;
        var vm = _services.GetRequiredService<LevelTestReadingViewModel>();
        vm.Initialize(Session);
        vm.OnReadingCompleted = () => OnReadingCatCompleted(vm);
        vm.OnExitRequested = RequestExit;
        // Kept so the result step can wait for reading answers whose grading is still running.
        _readingVm = vm;
        await vm.InitializeAsync();
        CurrentPhaseViewModel = vm;
    }

    private LevelTestReadingViewModel? _readingVm;

    private async Task ShowResultAsync()
    {
        if (Session is null) return;

        // Round-trip ("o") timestamp, persisted before the sync so the synced record includes the
        // completion time.
        Session.CompletedAt = AppClock.Now.ToString("o");
        await _dataDb.UpdateLevelTestSubmissionCompletedAtAsync(Session.SubmissionId, Session.CompletedAt);

        // IsSendingResult is reset in finally even if waiting or syncing throws; the exception
        // still propagates, so the result screen is not shown in that case.
        IsSendingResult = true;
        try
        {
            if (_readingVm != null)
                await _readingVm.WaitForPendingGradingsAsync();
            await _guest.SyncNowAsync();
        }
        finally
        {
            IsSendingResult = false;
        }

        // The result screen is created only after the sync finished, and its return action leaves
        // through the guest host.
        var vm = _services.GetRequiredService<LevelTestResultViewModel>();
        vm.StudentName = Session.StudentName;
        vm.OnReturnRequested = ReturnToLogin;
        CurrentPhaseViewModel = vm;
    }

    // ── 모듈 경계 계약 구현 ──────────────────────────

    public void ReturnToLogin()
    {
        // 종료는 IGuestHost 를 통해 요청한다.
        _ = _guest.ReturnToEntranceAsync();
    }

    // ── 전환 조건 핸들러 ──────────────────────────────

    private void OnWordCatCompleted(LevelTestWordViewModel wordVm)
    {
        if (Session is null) return;
        // Word done leads to the grammar intro (area 1), whose start action loads the grammar
        // test.
        ShowIntro(1, () => ShowGrammarCatAsync());
    }

    private void OnGrammarCatCompleted(LevelTestGrammarViewModel grammarVm)
    {
        if (Session is null) return;
        // Grammar done leads to the reading intro (area 2).
        ShowIntro(2, () => ShowReadingCatAsync());
    }

    private async void OnReadingCatCompleted(LevelTestReadingViewModel readingVm)
    {
        if (Session is null) return;
        // The completion callback is synchronous, so the result step is awaited here and a
        // failure opens the exit confirmation instead of leaving the reading screen up.
        try
        {
            await ShowResultAsync();
        }
        catch (Exception)
        {
            RequestExit();
        }
    }

    // ── 종료 모달 핸들러 ──────────────────────────────
    private void RequestExit()
    {
        // Only shows the modal; the current phase, including its countdown, keeps running until
        // the user confirms.
        IsExitConfirmVisible = true;
    }

    private void ConfirmExit()
    {
        // The modal is hidden and the active phase's timer is stopped before the host is asked to
        // leave; the intro and result phases need no stopping here.
        IsExitConfirmVisible = false;
        switch (CurrentPhaseViewModel)
        {
            case LevelTestSessionStartViewModel sessionStartVm:
                sessionStartVm.StopAdvanceTimer();
                break;
            case LevelTestWordViewModel wordVm:
                wordVm.DevStopTimer();
                break;
            case LevelTestGrammarViewModel grammarVm:
                grammarVm.DevStopTimer();
                break;
            case LevelTestReadingViewModel readingVm:
                readingVm.DevStopTimer();
                break;
        }
        ReturnToLogin();
    }
}

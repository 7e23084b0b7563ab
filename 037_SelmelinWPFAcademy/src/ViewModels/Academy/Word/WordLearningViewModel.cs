/*
 * Runs a daily word-study session for the current student. It loads the pace, the restudy flag and
 * the scheduled unit range, spreads due review words across those units, and shows a unit list.
 * Each unit then runs read, write, recall, exam and result phases in turn. Only one phase view
 * model is active at a time through CurrentPhaseViewModel, which disposes the outgoing one.
 * Session holds the unit being studied and is shared by the exam, result and re-practice phases.
 * After a unit is saved, the list reappears until every scheduled unit has a result today; then
 * the tracking scope is completed, results are synced and the shell is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Academy.Services.Reward;
using Selmelin.WPF.Academy.ViewModels.Academy.Word;
using Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Common.Models.CourseLanding;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Academy.Common;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word;

/// <summary>
/// 단어 학습 세션 오케스트레이터 (공통 컨트롤 구조)
///
/// 각 페이즈 ViewModel은 IDisposable일 수 있으므로 교체 시 이전 페이즈 Dispose.
/// </summary>
public class WordLearningViewModel : BaseViewModel
{
    /// <summary>세션 진입 시 페이즈 선택 — 안 본 단계(pass=0)부터 단계 전체를 새로 진행</summary>
    private enum WordEntryPhase { Step1_1, Step1_2, Step1_3, Exam }

    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly WordSessionService _wordSession;
    private readonly NavigationService _navigation;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly ISoundEffectPlayer _soundEffects;
    private readonly IVadDetector _vad;
    private readonly IAudioRecorder _recorder;
    private readonly IReadingListenScorer _scorer;
    private readonly CdnService _cdnService;
    private readonly AppHeaderViewModel _headerVm;
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;
    private readonly ResultSyncService _resultSync;
    private readonly LearningSessionApiClient _sessionClient;
    private readonly AcademyContext _academyContext;
    /// <summary>
    /// Progress-tracking scope, created on the first unit start and kept across units, so the whole
    /// day is one scope; it is reset to null once completed.
    /// </summary>
    private LearningSessionScope? _scope;
    /// <summary>
    /// Study pace read in InitializeAsync and clamped to at least 1; passed to MarkUnitStudiedAsync
    /// when the day's units are done.
    /// </summary>
    private int _pace = 1;
    /// <summary>
    /// Scheduled unit numbers as one contiguous range; every check of today's completion walks this
    /// list.
    /// </summary>
    private List<int> _unitIds = new();
    /// <summary>
    /// Due review words per unit, filled by DistributeReviewWordsAsync; each word is assigned to
    /// exactly one unit and handed to that unit's session load.
    /// </summary>
    private Dictionary<int, List<Common.Models.Session.SessionWordItem>> _reviewByUnit = new();
    /// <summary>
    /// True when the unit was already studied today; it picks the flag for MarkUnitStudiedAsync and
    /// blocks the daily-to-prep switch.
    /// </summary>
    private bool _isRestudy;
    public AppHeaderViewModel HeaderVm => _headerVm;

    /// <summary>
    /// Chosen in StartUnitFlowAsync from the result row and read only by the switch that opens the
    /// first phase.
    /// </summary>
    private WordEntryPhase _entryPhase;

    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set
        {
            // 교체되는 이전 페이즈가 IDisposable이면 Dispose
            if (!ReferenceEquals(_currentPhaseViewModel, value))
                (_currentPhaseViewModel as IDisposable)?.Dispose();

            SetProperty(ref _currentPhaseViewModel, value);
        }
    }
    private BaseViewModel? _currentPhaseViewModel;

    /// <summary>
    /// Set by each StartUnitFlowAsync call and null until the first unit starts, which
    /// UpdateHeaderContextAsync checks for.
    /// </summary>
    public Common.Models.Session.WordSession Session { get; private set; } = null!;

    public WordLearningViewModel(
        IServiceProvider services,
        SessionService session,
        WordSessionService wordSession,
        NavigationService navigation,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        ISoundEffectPlayer soundEffects,
        IVadDetector vad,
        IAudioRecorder recorder,
        IReadingListenScorer scorer,
        CdnService cdnService,
        AppHeaderViewModel headerVm,
        ContentDatabaseService contentDb,
        DataDatabaseService dataDb,
        ResultSyncService resultSync,
        LearningSessionApiClient sessionClient,
        AcademyContext academyContext)
    {
        _services = services;
        _session = session;
        _wordSession = wordSession;
        _navigation = navigation;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _soundEffects = soundEffects;
        _vad = vad;
        _recorder = recorder;
        _scorer = scorer;
        _cdnService = cdnService;
        _headerVm = headerVm;
        _contentDb = contentDb;
        _dataDb = dataDb;
        _resultSync = resultSync;
        _sessionClient = sessionClient;
        _academyContext = academyContext;
    }

    public async Task InitializeAsync()
    {
        // Assumes a signed-in student; the null-forgiving operator means a missing student throws
        // here.
        int studentId = _session.CurrentStudent!.StudentId;

        _pace = await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
        // A stored pace of 0 or below falls back to 1.
        if (_pace < 1) _pace = 1;

        _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");

        var (scheduledStart, scheduledEnd) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "WORD");
        // Needs scheduledEnd to be at least scheduledStart - 1. For example, 3 and 5 give units
        // [3, 4, 5], and equal bounds give a single unit.
        _unitIds = Enumerable.Range(scheduledStart, scheduledEnd - scheduledStart + 1).ToList();

        await DistributeReviewWordsAsync(studentId);

        await ShowSessionStartAsync();
    }

    private async Task DistributeReviewWordsAsync(int studentId)
    {
        // Every scheduled unit gets a list, even an empty one, so the indexer in the loop below
        // never misses.
        _reviewByUnit = _unitIds.ToDictionary(uid => uid, _ => new List<Common.Models.Session.SessionWordItem>());

        var dueReview = await _wordSession.LoadAllDueReviewWordsAsync(studentId);
        // Leaving early when there are no units also avoids the modulo by zero below.
        if (dueReview.Count == 0 || _unitIds.Count == 0) return;

        for (int i = 0; i < dueReview.Count; i++)
        {
            // Round-robin: with units [3, 4] and five due words, unit 3 gets words 0, 2 and 4, and
            // unit 4 gets words 1 and 3.
            int uid = _unitIds[i % _unitIds.Count];
            _reviewByUnit[uid].Add(dueReview[i]);
        }
    }

    private List<Common.Models.Session.SessionWordItem> GetAssignedReviews(int unitNo)
        => _reviewByUnit.TryGetValue(unitNo, out var list) ? list : new List<Common.Models.Session.SessionWordItem>();

    private async Task ShowSessionStartAsync()
    {
        int studentId = _session.CurrentStudent!.StudentId;
        var items = new List<WordUnitStartItem>();
        // Ends as the level of the last unit whose UserLoc is set, stays 0 if none is, and is
        // passed to the start view.
        int level = 0;

        foreach (int uid in _unitIds)
        {
            var unitSession = await _wordSession.LoadUnitSessionAsync(studentId, uid, GetAssignedReviews(uid));
            level = unitSession.UserLoc?.CurrentLevel ?? level;

            // The title comes from the content database for the unit's own level; a missing unit
            // falls back to "Unit n".
            var unit = await _contentDb.GetWordUnitAsync(unitSession.UserLoc!.CurrentLevel, uid);
            // A result row for today shows the unit as completed in the list.
            var pending = await _dataDb.GetTodayWordResultAsync(studentId, unitSession.UserLoc.CurrentLevel, uid);

            int capturedUid = uid;
            var item = new WordUnitStartItem
            {
                UnitId = uid,
                UnitTitle = unit?.UnitTitle ?? $"Unit {uid}",
                NewWordCount = unitSession.NewWords.Count,
                ReviewWordCount = unitSession.ReviewWords.Count,
                IsCompleted = pending != null,
            };
            // The click starts the unit flow without awaiting it, so the returned task is
            // discarded.
            item.OnStartRequested = () => _ = StartUnitFlowAsync(capturedUid);
            items.Add(item);
        }

        var vm = _services.GetRequiredService<WordSessionStartViewModel>();
        vm.SetUnits(level, items);
        // The header switches to non-learning mode before the list replaces the previous phase.
        await UpdateHeaderContextAsync(isLearning: false);
        CurrentPhaseViewModel = vm;
    }

    private async Task StartUnitFlowAsync(int unitId)
    {
        int studentId = _session.CurrentStudent?.StudentId ?? 0;

        // 단일 unit 세션 로드 (이 unit의 result row + 새/복습 단어)
        Session = await _wordSession.LoadUnitSessionAsync(studentId, unitId, GetAssignedReviews(unitId));
        var loc = Session.UserLoc;

        // 진행도 트래킹 (vocabulary/listening 과 동일 패턴)
        if (_scope == null)
        {
            // Created only once per view model; later units reuse the same scope.
            _scope = new LearningSessionScope(_sessionClient, null);
            if (studentId > 0)
            {
                // Started only for a real student id. With id 0, the scope exists but is neither
                // started nor registered with the header.
                await _scope.StartAsync(_academyContext.Code, studentId, "WORD");
                // The header's callback sets the phase to null, which disposes the active phase
                // through the property setter.
                _headerVm.RegisterLearningScope(_scope, () => CurrentPhaseViewModel = null);
            }
        }

        // 시작 지점 판단:
        //   - 오늘 unit이 아직 끝나지 않았으면 그 상태부터 이어하기 (Step1_1 / Step1_2 / Step1_3 / Exam).
        //     row 상태(pass_step1_*) 우선.
        //   - row 없으면 신규: 1회차면 Step1_1부터, 재학습이면 Step1_3부터
        int unitStart = Session.CurrentUnitNo;
        // An unfinished row for this unit and session type means resuming in place with its row id
        // and inning.
        var incomplete = await _dataDb.GetIncompleteWordResultAsync(
            studentId, loc.CurrentLevel, unitStart, Session.SessionType);
        int inning;
        long resultId;
        if (incomplete is { } inc)
        {
            resultId = inc.ResultId;
            inning = inc.Inning;
            // The furthest passed step decides the phase. Step3 set means Exam; otherwise Step2
            // means Step1_3, Step1 means Step1_2, and nothing set restarts at Step1_1.
            _entryPhase = inc.Step3 == 1 ? WordEntryPhase.Exam
                         : inc.Step2 == 1 ? WordEntryPhase.Step1_3
                         : inc.Step1 == 1 ? WordEntryPhase.Step1_2
                         : WordEntryPhase.Step1_1;
        }
        else
        {
            var prevResult = await _dataDb.GetTodayWordResultAsync(
                studentId, loc.CurrentLevel, unitStart);
            // A finished row today makes this a repeat: inning 1 becomes 2, and no row gives 1.
            inning = prevResult != null ? prevResult.Inning + 1 : 1;
            resultId = await _dataDb.InsertWordResultStartAsync(
                studentId, loc.CurrentLevel, unitStart,
                Session.SessionType, inning, Session.NewWords.Count);
            // A repeat inning skips reading and writing, so inning 2 starts at Step1_3.
            _entryPhase = inning >= 2 ? WordEntryPhase.Step1_3 : WordEntryPhase.Step1_1;
        }
        // Every pass mark and the final save refer to this row id.
        Session.ResultId = resultId;

        // 진입 단계부터 순서대로 진행
        switch (_entryPhase)
        {
            // Only the entry phase is opened here; each phase's completion handler opens the next
            // one.
            case WordEntryPhase.Step1_1:
                await ShowStep1_1ReadAsync();
                break;
            case WordEntryPhase.Step1_2:
                await ShowStep1_2WriteAsync();
                break;
            case WordEntryPhase.Step1_3:
                await ShowStep1_3RecallAsync();
                break;
            case WordEntryPhase.Exam:
                await ShowExamAsync();
                break;
        }
    }

    private async Task CheckAndAdvanceAsync(int studentId)
    {
        var loc = Session.UserLoc!;
        foreach (int uid in _unitIds)
        {
            // Stops at the first unit without a result today, so nothing is marked until all
            // scheduled units are done.
            if (await _dataDb.GetTodayWordResultAsync(studentId, loc.CurrentLevel, uid) == null)
                return;
        }

        // Restudy marks the day with false and leaves the study phase alone; a first study marks
        // it with true and may move from daily to prep.
        if (_isRestudy)
        {
            await _dataDb.MarkUnitStudiedAsync(studentId, "WORD", false, _pace);
        }
        else
        {
            await _dataDb.MarkUnitStudiedAsync(studentId, "WORD", true, _pace);

            // A daily count of 0 or below falls back to 10 words per unit.
            int perUnit = loc.DailyWordCount > 0 ? loc.DailyWordCount : 10;
            int totalWords = await _contentDb.GetTotalWordCountAsync(loc.CurrentLevel);
            // Integer division drops a partial unit: 95 words at 10 per unit gives 9 units.
            int totalUnits = perUnit > 0 ? totalWords / perUnit : 0;
            int nextUnitStart = _unitIds.Last() + 1;

            // With units [8, 9] and 9 total units, the next start of 10 exceeds the total, so a
            // daily phase moves to prep; any other phase is left unchanged.
            if (totalUnits > 0 && nextUnitStart > totalUnits && loc.StudyPhase == "daily")
                await _dataDb.UpdateWordStudyPhaseAsync(studentId, "prep");
        }
    }

    private async Task<bool> HasIncompleteUnitTodayAsync(int studentId)
    {
        var loc = Session.UserLoc!;
        foreach (int uid in _unitIds)
        {
            // Uses the same test as CheckAndAdvanceAsync; an empty unit list yields false.
            if (await _dataDb.GetTodayWordResultAsync(studentId, loc.CurrentLevel, uid) == null)
                return true;
        }
        return false;
    }

    // ── 페이즈 1-1: 읽기 + 듣기(WPM) ──
    private async Task ShowStep1_1ReadAsync()
    {
        var vm = new WordStep1_1ReadViewModel(
            Session.NewWords, _audioCache, _audioPlayer, _soundEffects, _recorder, _scorer, _cdnService);

        vm.Completed += () => _ = OnStep1_1CompletedAsync();
        // Skipping goes through the same handler, so a skipped step is still recorded as passed.
        vm.SkipRequested += () => _ = OnStep1_1CompletedAsync();

        // Initialised before the header update and the swap, so the view receives a ready phase.
        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    // ── 페이즈 1-2: 듣고 쓰기 (단어 듣기 → 본인 쓰기 → redo1/redo2 → R문장) ──
    private async Task ShowStep1_2WriteAsync()
    {
        var vm = new WordStep1_2WriteViewModel(
            Session.NewWords, _audioCache, _audioPlayer, _soundEffects, _cdnService);

        vm.Completed += () => _ = OnStep1_2CompletedAsync();

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    // ── 페이즈 1-3: 안 보고 쓰기 ──
    private async Task ShowStep1_3RecallAsync()
    {
        // The same recall view model is reused by re-practice, with the wrong-word list and a
        // different title.
        var vm = new WordStep1_3RecallViewModel(
            Session.NewWords, _audioCache, _audioPlayer, _soundEffects,
            "안 보고 쓰기");

        vm.Completed += () => _ = OnStep1_3CompletedAsync();

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    // ── Step 1-1 완료 → Step 1-2 (단계 통과 기록 포함) ──
    private async Task OnStep1_1CompletedAsync()
    {
        // If recording the pass fails, the failure is ignored and the flow still moves to the next
        // phase.
        try { await _dataDb.MarkWordPhasePassedAsync(Session.ResultId, "step1_1"); }
        catch (Exception) { }
        await ShowStep1_2WriteAsync();
    }

    // ── Step 1-2 완료 → Step 1-3 (단계 통과 기록 포함) ──
    private async Task OnStep1_2CompletedAsync()
    {
        // Same pattern as step1_1: the mark is tried once, and the next phase opens either way.
        try { await _dataDb.MarkWordPhasePassedAsync(Session.ResultId, "step1_2"); }
        catch (Exception) { }
        await ShowStep1_3RecallAsync();
    }

    // ── Step 1-3 완료 → 시험 (단계 통과 기록 포함) ──
    private async Task OnStep1_3CompletedAsync()
    {
        // Same pattern again; the exam opens whether or not the mark was stored.
        try { await _dataDb.MarkWordPhasePassedAsync(Session.ResultId, "step1_3"); }
        catch (Exception) { }
        await ShowExamAsync();
    }

    // ── 시험 ──
    private async Task ShowExamAsync()
    {
        // Receives the shared Session rather than a word list; the result and re-practice phases
        // then read from the same object.
        var vm = new WordExamViewModel(Session, _wordSession, _audioCache, _audioPlayer, _soundEffects, true);
        // Each exam completion, including a retake after re-practice, opens a fresh result screen.
        vm.Completed += () => _ = ShowResultAsync();

        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    // ── 결과 ──
    private async Task ShowResultAsync()
    {
        // 라운드 완료 시점에만 점수 기록
        Session.CommitRoundScore();
        // The round score is committed just above, once per result screen, so each exam round
        // commits once.
        var vm = new WordResultViewModel(Session);
        vm.RePracticeRequested += () => _ = ShowRePracticeAsync();
        // Completion goes to the async void handler, which saves the unit and decides where to go
        // next.
        vm.Completed += OnSessionCompleted;

        await UpdateHeaderContextAsync(isLearning: false);
        CurrentPhaseViewModel = vm;
    }

    // ── 다시하기 ──
    private async Task ShowRePracticeAsync()
    {
        // Copies the wrong words so the practice list stays fixed even if Session.WrongWords
        // changes during the retake.
        var wrongWords = new List<Common.Models.Session.SessionWordItem>(Session.WrongWords);
        var vm = new WordStep1_3RecallViewModel(
            wrongWords, _audioCache, _audioPlayer, _soundEffects,
            "틀린 단어 쓰기");

        vm.Completed += () => _ = OnRePracticeCompletedAsync();

        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    private async Task OnRePracticeCompletedAsync()
    {
        // The round count rises before the retake, so the new exam runs as the next round.
        Session.ExamRound++;
        await ShowExamAsync();
    }

    // ── 헤더 컨텍스트 갱신 ──
    private async Task UpdateHeaderContextAsync(bool isLearning)
    {
        // Also covers the unit list shown before any unit is loaded, when Session is still null.
        if (Session?.UserLoc == null)
        {
            _headerVm.SetContext(null, null, isLearning: isLearning);
            return;
        }
        // Restudy shows an earlier unit. For example, CurrentUnit 5 with pace 2 shows unit 3, and
        // CurrentUnit 1 with pace 1 clamps to 1.
        var loc = Session.UserLoc;
        // 재학습: 실제 보여줄 unit = CurrentUnit - pace
        int displayUnit = Session.IsRestudy
            ? Math.Max(1, loc.CurrentUnit - Session.Pace)
            : loc.CurrentUnit;
        // 코스명 = DB 의 코스 자체 이름
        string courseName = await _contentDb.GetWordCourseNameAsync(loc.CurrentLevel);
        var unit = await _contentDb.GetWordUnitAsync(loc.CurrentLevel, displayUnit);
        _headerVm.SetContext(courseName, unit?.UnitTitle, isLearning: isLearning);
    }

    // ══════════════════════════════════════════════
    // 세션 완료 (async void — try/catch 필수)
    // ══════════════════════════════════════════════

    private async void OnSessionCompleted()
    {
        // In an async void handler, an escaping exception would reach no caller, so the whole body
        // is wrapped.
        try
        {
            int completedStudentId = Session.UserLoc.StudentId;
            // If saving fails, the method stops here; the result screen stays in place and nothing
            // is advanced.
            try { await _wordSession.SaveSessionAsync(completedStudentId, Session, Session.UserLoc); }
            catch (Exception) { return; }

            // Advancing is best-effort; a failure still lets the flow continue.
            try { await CheckAndAdvanceAsync(completedStudentId); }
            catch (Exception) { }

            // Any scheduled unit still lacking a result today sends the student back to the unit
            // list, with the scope kept open.
            if (await HasIncompleteUnitTodayAsync(completedStudentId))
            {
                await ShowSessionStartAsync();
                return;
            }

            try
            {
                if (_scope != null)
                {
                    // The scope is completed and the header cleared only after the last unit;
                    // _scope is reset so a later start creates a new one.
                    await _scope.CompleteAsync();
                    _headerVm.ClearLearningScope();
                    _scope = null;
                }
            }
            catch (Exception) { }

            // 동기화 실패는 학습 종료를 막지 않음
            try { await _resultSync.SyncWithImmediateRetryAsync(); }
            catch (Exception) { }

            // The shell refreshes its current child before it is navigated to, so it shows the
            // updated state.
            var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
            await shellVm.RefreshCurrentChildAsync();
            _navigation.Navigate(new AcademyShellView(shellVm));
        }
        catch (Exception) { }
    }
}

/*
 * Drives one writing lesson session from the unit list to the end of the session. It first builds
 * an intro screen listing the units to study and their states. When a unit is picked, it opens a
 * result round (ticket) through the learning host and then walks the student through six steps:
 * vocabulary, video, sentence practice, test, test result and pattern speaking. It does this by
 * swapping CurrentPhaseViewModel and wiring each phase's OnNextRequested callback to the next
 * step. The ticket's ResultId is shared state that the test, result and speaking steps depend on.
 * After the last step it closes the round, returns to the intro while any listed unit is not yet
 * completed today, and otherwise goes back to the dashboard.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Writing.Services;
using Selmelin.Learning.Writing.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;

namespace Selmelin.Learning.Writing.ViewModels;

/// <summary>
/// The view binds to CurrentPhaseViewModel to show whichever step is active. Every step change
/// replaces that property.
/// </summary>
public class WritingLearningViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly NavigationService _navigation;
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdn;
    private readonly IAudioPlayer _audioPlayer;
    private readonly IAudioCache _audioCache;

    private readonly ILearningHost _host;
    private readonly WritingResultStore _store;
    private readonly StudentRecordApiClient _records;
    /// <summary>
    /// Result id of the open round, taken from the ticket. Zero or less means no round is open, and
    /// steps 4 and 6 then end the session instead of running. It is reset to 0 after the round is
    /// closed.
    /// </summary>
    private long _resultId;

    private BaseViewModel? _currentPhaseViewModel;
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        // IsIntro is computed from the current phase, so it is raised by hand whenever the phase
        // changes.
        set { SetProperty(ref _currentPhaseViewModel, value); OnPropertyChanged(nameof(IsIntro)); }
    }

    public bool IsIntro => _currentPhaseViewModel is WritingSessionStartViewModel;

    private string _headerUnitText = "";
    public string HeaderUnitText { get => _headerUnitText; private set => SetProperty(ref _headerUnitText, value); }

    private RelayCommand? _exitCommand;
    /// <summary>
    /// Exiting takes the same path as finishing: it clears the phase and navigates to the
    /// dashboard.
    /// </summary>
    public RelayCommand ExitCommand => _exitCommand ??= new RelayCommand(() => { OnSessionCompleted(); return Task.CompletedTask; });

    public List<WritingWordItem> CurrentWords { get; private set; } = new();
    /// <summary>
    /// Holds a signed image URL for each word number. Words with a blank Img have no entry.
    /// </summary>
    public Dictionary<int, string> WordImageUrls { get; private set; } = new();
    public int CurrentUnitId { get; private set; }
    public int CurrentCourseId { get; private set; }
    public WritingUnit? CurrentUnit { get; private set; }
    /// <summary>
    /// When set before InitializeAsync runs, the session covers only this one supplementary unit.
    /// </summary>
    public ExtraUnit? Extra { get; set; }

    /// <summary>
    /// Saved progress (unit, step, word number) read once in InitializeAsync and used only for the
    /// intro's done-step counts. In the Extra path these fields are never loaded and stay 0.
    /// </summary>
    private int _progressUnitId;
    private int _progressStep;
    private int _progressWordNo;

    private int _pace = 1;
    private bool _isRestudy;

    // Unit Intro에 올릴 단원 목록
    private List<int> _unitIds = new();

    // STEP 6 결과 화면에서 사용할 패턴 목록
    private List<WritingPatternSpeaking> _step6Patterns = new();
    /// <summary>
    /// True when the host resumed an existing round rather than opening a new one.
    /// StartUnitFlowAsync uses it to skip ahead to the saved step.
    /// </summary>
    private bool _ticketIsResume;

    public WritingLearningViewModel(
        IServiceProvider services,
        SessionService session,
        NavigationService navigation,
        DataDatabaseService dataDb,
        ContentDatabaseService contentDb,
        ICdnService cdn,
        IAudioPlayer audioPlayer,
        IAudioCache audioCache,
        ILearningHost host,
        WritingResultStore store,
        StudentRecordApiClient records)
    {
        _services    = services;
        _session     = session;
        _navigation  = navigation;
        _dataDb      = dataDb;
        _contentDb   = contentDb;
        _cdn         = cdn;
        _audioPlayer = audioPlayer;
        _audioCache  = audioCache;
        _host        = host;
        _store       = store;
        _records     = records;
    }

    // ── 초기화 ────────────────────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        // Callers must set Extra before this call, because the branch below is chosen only once.
        var studentId = _session.CurrentStudent.StudentId;

        // 보강 단원이 들어오면 목록을 짜는 과정(USER_LOC_PACE·GetUnitRangeToStudyAsync)을 건너뛴다.
        if (Extra is not null)
        {
            _pace = 1;
            _isRestudy = false;
            _unitIds = [Extra.UnitNo];
            CurrentUnitId = Extra.UnitNo;
            await ShowSessionStartAsync();
            return;
        }

        // These two values are stored but not read anywhere else in this class.
        _pace       = await _dataDb.GetUserLocPaceAsync(studentId, "WRITING");
        _isRestudy  = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WRITING");

        var (from, to) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "WRITING");
        // The range is inclusive at both ends: from 3 and to 5 give [3, 4, 5]. Code below uses
        // _unitIds[0], so the range is expected to hold at least one unit.
        _unitIds = Enumerable.Range(from, to - from + 1).ToList();

        (_progressUnitId, _progressStep, _progressWordNo) = await _dataDb.GetWritingProgressAsync(studentId);

        CurrentUnitId = _unitIds[0];
        await ShowSessionStartAsync();
    }

    /// <summary>끝낸 단계 수.</summary>
    public static int DoneStepsOf(int unitId, int progressUnitId, int progressStep, int stampedSteps)
    {
        // Saved progress counts only when it belongs to this unit and its step is 2 to 6, in which
        // case the steps before it are done. For example, progress unit 5 at step 4 gives 3 for
        // unit 5. Otherwise the stamped count is clamped to 0..3, so a stamped 5 for unit 7 gives
        // 3, and -1 gives 0.
        if (unitId != progressUnitId || progressStep < 2 || progressStep > 6)
            return Math.Clamp(stampedSteps, 0, 3);

        return progressStep - 1;
    }

    private async Task LoadCurrentUnitContextAsync()
    {
        CurrentUnit = await _contentDb.GetWritingUnitByIdAsync(CurrentUnitId);
        // An unknown unit leaves CurrentWords and CurrentCourseId as they were. Callers check
        // CurrentUnit for null instead.
        if (CurrentUnit is null) return;

        CurrentCourseId = CurrentUnit.CourseId;
        CurrentWords    = await _contentDb.GetWritingWordsByUnitIdAsync(CurrentUnitId);
    }

    // ── Unit Intro용 텍스트 ────────────────────────────────────────────

    private async Task ShowSessionStartAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        var units = new List<WritingIntroUnit>();
        var unitNos = new List<int>();
        foreach (var uid in _unitIds)
        {
            // The intro state of each unit combines three sources: an unfinished local round, the
            // highest completed inning stored locally, and the server's last inning, which is null
            // when the server has no record.
            var incomplete = await _store.FindIncompleteAsync(studentId, uid);
            var localInning = await _store.MaxCompletedInningAsync(studentId, uid);
            var (found, unitRecord) = await _records.GetUnitAsync(studentId, "WRITING", null, uid);
            int? serverInning = found ? unitRecord.LastInning : (int?)null;
            var done = InningRule.Done(serverInning, localInning);

            var completedToday = await _dataDb.IsWritingUnitCompletedTodayAsync(studentId, uid);
            var state = IntroUnitRule.StateOf(done, incomplete.HasValue, completedToday);
            // Done steps are shown only for a unit with an unfinished round. All other units show
            // 0.
            var doneSteps = incomplete.HasValue
                ? DoneStepsOf(uid, _progressUnitId, _progressStep, incomplete.Value.LastStepNo)
                : 0;
            units.Add(new WritingIntroUnit(uid, state, doneSteps));

            var unit = await _contentDb.GetWritingUnitByIdAsync(uid);
            // A unit missing from content still adds a 0 to the list, so unitNos keeps one entry
            // per listed unit.
            unitNos.Add(unit?.UnitNo ?? 0);
        }

        var vm = new WritingSessionStartViewModel();
        // The intro calls back into StartUnitFlowAsync with the chosen unit id. Extra's title, if
        // any, is passed in as the intro's title.
        await vm.InitializeAsync(units, _contentDb, unitId => StartUnitFlowAsync(unitId), Extra?.UnitTitle);

        // The header always describes the first listed unit's course, whichever unit was studied
        // last. So the context is reloaded for _unitIds[0] before the header text is built.
        CurrentUnitId = _unitIds[0];
        await LoadCurrentUnitContextAsync();
        HeaderUnitText = StudentHeaderText.CourseUnits(StudentHeaderText.Grade(CurrentCourseId), unitNos);
        await UpdateHeaderContextAsync(isLearning: false);
        CurrentPhaseViewModel = vm;
    }

    // ── 단원 진입 ──────────────────────────────────────────────────────────

    private async Task<bool> StartTicketAsync(int unitId)
    {
        // The slot names the module and the unit. A supplementary unit also carries its ExtraId,
        // and the ExtraId is 0 otherwise.
        var ticket = await _host.StartAsync(_store, new LearningSlot
        {
            Module = "WRITING",
            UnitNo = unitId,
            IsExtra = Extra is not null,
            ExtraId = Extra?.ExtraId ?? 0
        });
        // No ticket means no round could be opened, so the session leaves to the dashboard and the
        // caller must stop.
        if (ticket is null)
        {
            OnSessionCompleted();
            return false;
        }

        _resultId = ticket.ResultId;
        _ticketIsResume = ticket.IsResume;
        return true;
    }

    private async Task StartUnitFlowAsync(int unitId)
    {
        CurrentUnitId = unitId;
        if (!await StartTicketAsync(unitId)) return;

        await LoadCurrentUnitContextAsync();
        // A unit with no words cannot run step 1, so the session ends instead.
        if (CurrentUnit is null || CurrentWords.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        // Image URLs are fetched before any step is shown because steps 1 and 3 both read
        // WordImageUrls or the unit image.
        await PrefetchWordImageUrlsAsync();

        // 이어하기 회차면 저장된 진행 단계로 바로 들어간다.
        if (_ticketIsResume)
        {
            // Progress is read again here instead of using the fields cached in InitializeAsync,
            // because it may have been saved since the intro was built.
            var (progressUnitId, progressStep, progressWordNo) =
                await _dataDb.GetWritingProgressAsync(_session.CurrentStudent.StudentId);
            // Saved progress is trusted for a supplementary unit without a unit check. Otherwise
            // it must belong to this unit, and step 1 always starts fresh.
            if (progressStep > 1 && (Extra is not null || progressUnitId == unitId))
            {
                await JumpToStepAsync(progressStep, progressWordNo);
                return;
            }
        }

        await ShowStep1VocaAsync();
    }

    private async Task JumpToStepAsync(int currentStep, int currentWordNo)
    {
        // Opens a round when none is open yet. If that fails, the session has already been sent to
        // the dashboard.
        if (_resultId <= 0 && !await StartTicketAsync(CurrentUnitId)) return;

        switch (currentStep)
        {
            case 2:
                await ShowStep2VideoAsync();
                break;
            case 3:
                await ShowStep3PracticeFromAsync(currentWordNo);
                break;
            case 4:
                await ShowStep4TestAsync();
                break;
            case 5:
                await ShowStep5ResultFromReentryAsync();
                break;
            case 6:
                await ShowStep6PatternAsync();
                break;
            // Step 1, or any step number outside 2 to 6, starts from vocabulary.
            default:
                await ShowStep1VocaAsync();
                break;
        }
    }

    // ── STEP 1: VOCABULARY ────────────────────────────────────────────────

    private async Task PrefetchWordImageUrlsAsync()
    {
        // URL lookups for all words run at the same time and are awaited together. A failure in
        // any one of them propagates out of this method.
        var imgTasks = CurrentWords
            .Where(w => !string.IsNullOrWhiteSpace(w.Img))
            .Select(async w => (w.WordNo, Url: await _cdn.GetSignedUrlAsync(w.Img!)))
            .ToList();
        var res = await Task.WhenAll(imgTasks);
        // A null URL is stored as an empty string. Each WordNo must be unique, because
        // ToDictionary throws on a duplicate key.
        WordImageUrls = res.ToDictionary(r => r.WordNo, r => r.Url ?? "");
    }
    private async Task<WritingStep3DataBundle> PrefetchStep3DataAsync()
    {
        // 조회는 STUDY 갈래.
        var sentenceLines = await _contentDb.GetWritingSentencesByUnitAsync(CurrentUnitId, "STUDY");
        var lineWrongRows = await _contentDb.GetLineWrongWordsByUnitAsync(CurrentUnitId, "STUDY");
        // Wrong-word rows are grouped per sentence so the practice screen can look them up by
        // SentenceId.
        var lineWrongBySentence = lineWrongRows
            .GroupBy(r => r.SentenceId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // 모듈 경로/버그는 문장 분해 결과에 포함된 모듈 단어 기준으로 수집한다.
        var moduleWords = new HashSet<string>(StringComparer.Ordinal);
        // Only tokens that the parser marks as Module are collected. The ordinal set keeps each
        // module word once, so each word is queried once below.
        foreach (var s in sentenceLines)
        {
            var tokens = EngTextParser.Parse(s.EngText);
            foreach (var t in tokens)
            {
                if (t.Type == EngTokenType.Module)
                    moduleWords.Add(t.Text);
            }
        }

        var modulePathsByWord = new Dictionary<string, List<WritingModuleWord>>();
        var moduleWrongByWord = new Dictionary<string, List<WritingModuleWrongWord>>();
        // Paths and wrong words are queried one word at a time, so each word gets an entry in both
        // maps, even an empty list.
        foreach (var word in moduleWords)
        {
            var paths = await _contentDb.GetWritingModulePathsAsync(word);
            modulePathsByWord[word] = paths;
            var wrongs = await _contentDb.GetModuleWrongWordsByWordAsync(word);
            moduleWrongByWord[word] = wrongs;
        }

        // 주석 코드 맵: 라인/모듈 버그 코드들 합집합
        var commentCodes = new HashSet<string>(StringComparer.Ordinal);
        // The comment codes used by line wrong words and module wrong words are merged so their
        // master rows can be loaded in a single query.
        foreach (var row in lineWrongRows) commentCodes.Add(row.CommentCode);
        foreach (var kv in moduleWrongByWord)
            foreach (var row in kv.Value)
                commentCodes.Add(row.CommentCode);

        var masters = await _contentDb.GetWritingCommentMastersByCodesAsync(commentCodes.ToList());
        // Each master's CommentCode must be unique for this dictionary to build.
        var mastersByCode = masters.ToDictionary(m => m.CommentCode);

        // STEP 3 공통 이미지: Unit_TB.Img → CdnService.GetSignedUrlAsync.
        string? unitImageUrl = null;
        // If the unit image URL cannot be resolved, the step still opens with no image, since the
        // failure is only logged.
        if (CurrentUnit is not null && !string.IsNullOrWhiteSpace(CurrentUnit.Img))
        {
            try
            {
                unitImageUrl = await _cdn.GetSignedUrlAsync(CurrentUnit.Img);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[WritingLearning] Unit 그림 URL 변환 실패", ex);
                unitImageUrl = null;
            }
        }

        var mp3UrlsByCode = new Dictionary<string, string>();
        var preloadTasks = new List<Task>();
        // URLs are resolved one master at a time, but the audio preloads start at once and are
        // awaited together below. A code whose URL is blank or failed gets no mp3 entry.
        foreach (var m in masters)
        {
            if (string.IsNullOrWhiteSpace(m.Mp3FileName))
                continue;

            try
            {
                var url = await _cdn.GetSignedUrlAsync(m.Mp3FileName);
                if (string.IsNullOrEmpty(url)) continue;
                mp3UrlsByCode[m.CommentCode] = url;
                // 주석 음원을 STEP 3 진입 전에 프리로드한다.
                preloadTasks.Add(_audioCache.PreloadAsync(url));
            }
            catch (Exception ex)
            {
                // 개별 항목 실패는 경고 로그를 남기고 계속한다.
                AppLog.Warn("[WritingLearning] mp3 URL 변환 실패 — code=" + m.CommentCode, ex);
            }
        }
        // Waiting here means every comment sound is cached before the practice screen appears.
        if (preloadTasks.Count > 0)
            await Task.WhenAll(preloadTasks);

        return new WritingStep3DataBundle
        {
            SentenceLines = sentenceLines,
            ModulePathsByWord = modulePathsByWord,
            LineWrongWordsBySentence = lineWrongBySentence,
            ModuleWrongWordsByWord = moduleWrongByWord,
            CommentMastersByCode = mastersByCode,
            CommentMp3UrlsByCode = mp3UrlsByCode,
            UnitImageUrl = unitImageUrl
        };
    }


    // ── STEP 1 완료 → STEP 2 ──────────────────────────────────────────────

    // ── STEP 2 완료 → STEP 3 ──────────────────────────────────────────────

    private async Task ShowStep1VocaAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        var vm = new WritingStep1_VocaViewModel(CurrentWords, CurrentUnit, studentId, _dataDb, WordImageUrls);
        // Each step's OnNextRequested goes to a handler that records the finished step with the
        // host and then shows the next step.
        vm.OnNextRequested = OnStep1Completed;
        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }
    /// <summary>
    /// async void is used because the phase calls this as a plain callback. Errors are logged, not
    /// rethrown, and the current screen stays in place.
    /// </summary>
    private async void OnStep1Completed()
    {
        try { await _host.StepDoneAsync(1); await ShowStep2VideoAsync(); }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep1Completed 실패", ex); }
    }

    private async Task ShowStep2VideoAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        var vm = new WritingStep2_VideoViewModel(CurrentUnit, studentId, _dataDb, _cdn);
        vm.OnNextRequested = OnStep2Completed;
        await vm.InitializeAsync();
        // Steps 2 and 5 and the intro pass isLearning false, while steps 1, 3, 4 and 6 pass true.
        await UpdateHeaderContextAsync(isLearning: false);
        CurrentPhaseViewModel = vm;
    }
    private async void OnStep2Completed()
    {
        try { await _host.StepDoneAsync(2); await ShowStep3PracticeAsync(); }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep2Completed 실패", ex); }
    }

    /// <summary>
    /// This variant is used on resume and starts practice at the saved word number. Apart from the
    /// start point, it matches ShowStep3PracticeAsync.
    /// </summary>
    private async Task ShowStep3PracticeFromAsync(int startQueNo)
    {
        var stepData = await PrefetchStep3DataAsync();
        // With no STUDY sentences there is nothing to practice, so the session ends.
        if (stepData.SentenceLines.Count == 0) { OnSessionCompleted(); return; }

        var studentId = _session.CurrentStudent.StudentId;

        var vm = new WritingStep3_PracticeViewModel(
            CurrentUnit, studentId, _dataDb, _audioPlayer, _audioCache, stepData);
        vm.OnNextRequested = OnStep3Completed;
        await vm.InitializeAsync(startQueNo);
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowStep3PracticeAsync()
    {
        var stepData = await PrefetchStep3DataAsync();
        if (stepData.SentenceLines.Count == 0) { OnSessionCompleted(); return; }

        var studentId = _session.CurrentStudent.StudentId;

        var vm = new WritingStep3_PracticeViewModel(
            CurrentUnit, studentId, _dataDb, _audioPlayer, _audioCache, stepData);
        vm.OnNextRequested = OnStep3Completed;
        await vm.InitializeAsync();
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
    }

    private async void OnStep3Completed()
    {
        try { await _host.StepDoneAsync(3); await ShowStep4TestAsync(); }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep3Completed 실패", ex); }
    }

    // ── STEP 4: TEST ──────────────────────────────────────────────────────

    private async Task ShowStep4TestAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        // 답안을 담을 회차가 열린 뒤여야 한다. 0이면 세션을 끝낸다.
        if (_resultId <= 0)
        {
            OnSessionCompleted();
            return;
        }
        // The id is copied into a local so the completion callback passes the round that was open
        // when the test was shown, even if _resultId changes later.
        var resultId = _resultId;

        // The test uses the same STUDY sentences as step 3.
        var examSentences = await _contentDb.GetWritingSentencesByUnitAsync(CurrentUnitId, "STUDY");
        if (examSentences.Count == 0) { OnSessionCompleted(); return; }

        string? unitImageUrl = null;
        if (CurrentUnit is not null && !string.IsNullOrWhiteSpace(CurrentUnit.Img))
        {
            try
            {
                unitImageUrl = await _cdn.GetSignedUrlAsync(CurrentUnit.Img);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[WritingLearning] STEP 4 단원 그림 URL 변환 실패", ex);
                unitImageUrl = null;
            }
        }

        // Unlike the other steps, the test phase comes from the service provider and is set up
        // with a synchronous Initialize.
        var vm = _services.GetRequiredService<WritingStep4_TestViewModel>();
        vm.Initialize(CurrentUnit, studentId, resultId, examSentences, unitImageUrl);
        await UpdateHeaderContextAsync(isLearning: true);
        vm.OnNextRequested = () => OnStep4Completed(resultId);
        CurrentPhaseViewModel = vm;
    }

    private async void OnStep4Completed(long resultId)
    {
        // Steps 4 and 5 do not call StepDoneAsync before moving on.
        try { await ShowStep5ResultAsync(resultId); }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep4Completed 실패", ex); }
    }

    private async Task ShowStep5ResultFromReentryAsync()
    {
        // 이어하기로 STEP 5에 들어온 경우의 결과 화면 진입.
        var studentId = _session.CurrentStudent.StudentId;
        long? resultId = _resultId > 0 ? _resultId : null;

        // With no open round there is no result to show. Step 4 also needs a round, so in that
        // case it ends the session.
        if (resultId is null)
        {
            await ShowStep4TestAsync();
            return;
        }

        await ShowStep5ResultAsync(resultId.Value);
    }

    private async Task ShowStep5ResultAsync(long resultId)
    {
        var vm = _services.GetRequiredService<WritingStep5_ResultViewModel>();
        // CurrentUnit is assumed to be loaded at this point.
        await vm.InitializeAsync(resultId, CurrentUnit!);
        vm.OnNextRequested = OnStep5Completed;
        await UpdateHeaderContextAsync(isLearning: false); // STEP 5: 소요시간 안 쌓임
        CurrentPhaseViewModel = vm;
    }

    private async void OnStep5Completed()
    {
        try { await ShowStep6PatternAsync(); }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep5Completed 실패", ex); }
    }

    // ── STEP 6: PATTERN SPEAKING ──────────────────────────────────────────

    private async Task ShowStep6PatternAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        // WRITING_PATTERN_SPEAKING_TB 조회
        var patterns = await _contentDb.GetWritingPatternSpeakingByUnitAsync(CurrentUnitId);
        _step6Patterns = patterns;
        // A unit without speaking patterns is treated as complete right after step 5, and the
        // round is closed the same way as after step 6.
        if (patterns.Count == 0)
        {
            // Progress is reset to step 0 for the first listed unit, not for CurrentUnitId.
            await _dataDb.UpdateWritingProgressAsync(studentId, _unitIds[0], 0, 0);
            await _host.CompleteAsync(ResultBody.None, false);
            _resultId = 0;
            await ReturnToIntroOrCompleteAsync();
            return;
        }

        if (_resultId <= 0) { OnSessionCompleted(); return; }
        var resultId = _resultId;

        var recorder = _services.GetRequiredService<IAudioRecorder>();
        // The recorder and the speaking scorer are resolved fresh for each step 6 screen.
        var scorer   = _services.GetRequiredService<IWhisperSpeakingScorer>();

        var vm = new WritingStep6_PatternViewModel(
            patterns, CurrentUnit, studentId, resultId,
            _dataDb, _cdn, _audioCache, _audioPlayer, recorder, scorer, _records);
        vm.OnNextRequested = OnStep6Completed;
        await UpdateHeaderContextAsync(isLearning: true);
        CurrentPhaseViewModel = vm;
        // Unlike the other steps, the speaking phase is shown first and then initialized.
        await vm.InitializeAsync();
    }

    private async void OnStep6Completed(IReadOnlyList<WritingPatternSpeakingResult> results)
    {
        try
        {
            var studentId = _session.CurrentStudent.StudentId;
            // Reaching this point means step 6 finished normally. Progress goes back to step 0 of
            // the first listed unit so the next entry does not resume.
            await _dataDb.UpdateWritingProgressAsync(studentId, _unitIds[0], 0, 0);

            // 자연 종료도 회차를 닫는다 — 이력 행이 '미완료'로 남지 않게.
            await _host.CompleteAsync(ResultBody.None, false);
            // Clearing the id marks the round as closed, so later steps cannot write into it.
            _resultId = 0;
            await UpdateHeaderContextAsync(isLearning: false);

            // The result screen pairs the patterns saved in ShowStep6PatternAsync with the scored
            // results that step 6 returned.
            var vm = new WritingStep6_ResultViewModel(
                _step6Patterns, results, CurrentUnit, _cdn, _audioCache, _audioPlayer);
            vm.OnNextRequested = () => ReturnToIntroOrCompleteAsync();
            CurrentPhaseViewModel = vm;
        }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnStep6Completed 실패", ex); }
    }

    // ── 완료 ──────────────────────────────────────────────────────────────

    private async Task ReturnToIntroOrCompleteAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        // 보강 단독이면 보강을 마치면 단원 묶음으로 돌아가지 않고 바로 나간다.
        if (Extra is not null)
        {
            // A supplementary unit is studied on its own, so it never returns to the unit list.
            OnSessionCompleted();
            return;
        }

        // The intro is shown again as soon as any listed unit is not yet completed today. Only
        // when every unit is done, or the list is empty, does the session leave.
        foreach (var unitId in _unitIds)
        {
            var completed = await _dataDb.IsWritingUnitCompletedTodayAsync(studentId, unitId);
            if (!completed)
            {
                await ShowSessionStartAsync();
                return;
            }
        }

        OnSessionCompleted();
    }

    private async Task UpdateHeaderContextAsync(bool isLearning)
    {
        var courseName = await _contentDb.GetWritingCourseNameAsync(CurrentCourseId);
        // The learning flag tells the host whether time is being spent studying. Step 5 passes
        // false, so its time is not added to the study time.
        _host.SetLearning(isLearning);
        _host.SetHeaderContext(courseName, CurrentUnit?.UnitTitle);
    }

    /// <summary>
    /// STEP 3 화면 조립을 위한 사전 로딩 번들.
    /// 화면 단계에서 시점별 DB 조회를 반복하지 않도록 1회 선조회 결과를 담는다.
    /// UI는 이 번들을 받아 바인딩만 담당.
    /// </summary>
    public sealed class WritingStep3DataBundle
    {
        public required List<WritingSentenceLine> SentenceLines { get; init; }
        public required Dictionary<string, List<WritingModuleWord>> ModulePathsByWord { get; init; }
        public required Dictionary<int, List<WritingLineWrongWord>> LineWrongWordsBySentence { get; init; }
        public required Dictionary<string, List<WritingModuleWrongWord>> ModuleWrongWordsByWord { get; init; }
        public required Dictionary<string, WritingCommentMaster> CommentMastersByCode { get; init; }
        public required Dictionary<string, string> CommentMp3UrlsByCode { get; init; }
        /// <summary>단원 그림 URL(Unit_TB.Img → CdnService). 없으면 null.</summary>
        public string? UnitImageUrl { get; init; }
    }

    private async void OnSessionCompleted()
    {
        try
        {
            // Return to the dashboard.
            CurrentPhaseViewModel = null;
            await _host.GoDashboardAsync();
        }
        catch (Exception ex) { AppLog.Warn("[ERROR] WritingLearning OnSessionCompleted 실패", ex); }
    }
}

/*
 * Runs a grammar study session for the current student as a chain of phase screens. Each phase is
 * a view model placed in CurrentPhaseViewModel and wired to the next phase through a callback.
 * InitializeAsync reads pace, restudy state and the unit range from the data database, then shows
 * a start screen. From there each unit's button runs video, explanation, exam, retest, result,
 * cumulative review and review result in turn, skipping a phase that has nothing to show. The exam
 * and retest view models are kept in fields so the result phase can score both and map each retest
 * answer back to its exam item. When every unit in the range has a result for today, the session
 * scope is completed, the units are marked studied and navigation returns to the academy shell.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Academy.ViewModels.Academy.Grammar.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.Views.Academy;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Grammar;

public class GrammarLearningViewModel : BaseViewModel
{
    // ── 의존성 ────────────────────────────────────────────
    private readonly IServiceProvider              _services;
    private readonly SessionService                _session;
    private readonly GrammarSessionService         _grammarSession;
    private readonly ContentDatabaseService        _contentDb;
    private readonly NavigationService             _navigation;
    private readonly CdnService                    _cdnService;
    private readonly DataDatabaseService           _dataDb;
    private readonly ResultSyncService             _resultSync;
    private readonly ScoringService                _scoring;
    private readonly AppHeaderViewModel            _headerVm;
    private readonly LearningSessionApiClient      _sessionClient;
    private readonly AcademyContext                _academyContext;
    /// <summary>
    /// Created on the first unit start and reused for every later unit in the same session;
    /// OnSessionCompleted nulls it only after CompleteAsync succeeds.
    /// </summary>
    private LearningSessionScope?                  _scope;

    // ── Phase ViewModel 보관 (Retest 원본 추적용) ─────────
    private GrammarExamViewModel?   _examVm;
    private GrammarRetestViewModel? _retestVm;
    /// <summary>
    /// Exam positions answered wrong, in exam order, so retest item i maps back to exam item
    /// _retestSourceIndices[i]; for example, exam results [true, false, true, false] give [1, 3].
    /// </summary>
    private List<int>               _retestSourceIndices = new();

    // ── 세션 파라미터 ─────────────────────────────────────
    private int        _pace     = 1;
    private bool       _isRestudy;
    private List<int>  _unitIds  = new();

    // ── 바인딩 대상 ───────────────────────────────────────
    public AppHeaderViewModel HeaderVm => _headerVm;

    private BaseViewModel? _currentPhaseViewModel;
    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set => SetProperty(ref _currentPhaseViewModel, value);
    }

    /// <summary>
    /// Set to the first unit of the range on initialization and to the chosen unit on each start;
    /// every phase method reads it to load content and to key results.
    /// </summary>
    public int CurrentUnitId { get; private set; }

    // ── 생성자 ────────────────────────────────────────────
    public GrammarLearningViewModel(
        IServiceProvider          services,
        SessionService            session,
        GrammarSessionService     grammarSession,
        ContentDatabaseService    contentDb,
        DataDatabaseService       dataDb,
        NavigationService         navigation,
        CdnService                cdnService,
        ResultSyncService         resultSync,
        ScoringService            scoring,
        AppHeaderViewModel        headerVm,
        LearningSessionApiClient  sessionClient,
        AcademyContext            academyContext)
    {
        _services       = services;
        _session        = session;
        _grammarSession = grammarSession;
        _contentDb      = contentDb;
        _dataDb         = dataDb;
        _navigation     = navigation;
        _cdnService     = cdnService;
        _resultSync     = resultSync;
        _scoring        = scoring;
        _headerVm       = headerVm;
        _sessionClient  = sessionClient;
        _academyContext = academyContext;
    }

    // ── 초기화 ────────────────────────────────────────────
    public async Task InitializeAsync()
    {
        // 1. Phase ViewModel 참조 초기화
        _examVm      = null;
        _retestVm    = null;
        _retestSourceIndices.Clear();

        // 2. DB에서 세션 파라미터 조회
        int studentId = _session.CurrentStudent.StudentId;
        // Pace and the restudy flag are read once here and only used later, when all units are
        // complete and are marked studied.
        _pace      = await _dataDb.GetUserLocPaceAsync(studentId, "GRAMMAR");
        _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "GRAMMAR");
        var (from, to) = await _dataDb.GetUnitRangeToStudyAsync(studentId,"GRAMMAR");
        // Builds an inclusive unit list and assumes to is not below from; for example, from 5 and
        // to 7 give [5, 6, 7].
        _unitIds   = Enumerable.Range(from, to - from + 1).ToList();
        CurrentUnitId = from;

        // Only the start screen is shown here; the session scope is not opened until a unit is
        // started.
        await ShowSessionStartAsync();
    }

    /// <summary>세션 시작 화면 표시 — 오늘 유닛별 완료 여부 조합</summary>
    private async Task ShowSessionStartAsync()
    {
        // A unit counts as completed when a grammar result row for today exists, whatever its
        // score.
        int studentId = _session.CurrentStudent.StudentId;

        // 오늘 이 학생이 완주한 유닛 목록
        var completedFlags = new List<bool>();
        foreach (var unitId in _unitIds)
        {
            var todayResult = await _dataDb.GetTodayGrammarResultAsync(studentId, unitId);
            completedFlags.Add(todayResult != null);
        }

        var vm = new GrammarSessionStartViewModel();
        // The flags list is parallel to _unitIds, one entry per unit in the same order.
        await vm.InitializeAsync(_unitIds, completedFlags, _contentDb);

        foreach (var item in vm.UnitItems)
        {
            // The lambda captures this copied id, so each row's button starts its own unit.
            int capturedUnitId = item.UnitId;
            item.OnStartRequested = () => StartUnitFlowAsync(capturedUnitId);
        }

        // The header shows the course of the first unit in the range; a missing unit falls back to
        // course id 0.
        var unit = await _contentDb.GetGrammarUnitByIdAsync(_unitIds[0]);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, null, false);

        CurrentPhaseViewModel = vm;
    }

    /// <summary>스타트 화면에서 유닛 학습 버튼 클릭 → 해당 유닛의 Phase 흐름 시작</summary>
    private async Task StartUnitFlowAsync(int unitId)
    {
        CurrentUnitId = unitId;

        // The scope is opened and registered with the header only when the student id is positive,
        // but it is still stored, so later unit starts skip this block either way.
        if (_scope == null)
        {
            _scope = new LearningSessionScope(_sessionClient);
            int studentId = _session.CurrentStudent?.StudentId ?? 0;
            if (studentId > 0)
            {
                await _scope.StartAsync(_academyContext.Code, studentId, "GRAMMAR");
                _headerVm.RegisterLearningScope(_scope);
            }
        }

        // Every unit starts at the video phase, which passes on to explanation and exam if it has
        // no content.
        await ShowVideoAsync();
    }

    // ── Phase 제어 ────────────────────────────────────────
    private async Task ShowVideoAsync()
    {
        // Without a video the explanation phase runs at once, so the phase chain never stops on an
        // empty screen.
        bool hasVideo = await _grammarSession.HasVideoAsync(CurrentUnitId);
        if (!hasVideo)
        {
            await ShowExplAsync();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, false);

        var vm = new GrammarVideoViewModel(unit, _cdnService);
        vm.OnNextRequested = () => ShowExplAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowExplAsync()
    {
        // Without an explanation the exam runs directly, so every started unit reaches the exam
        // phase.
        bool hasExpl = await _grammarSession.HasExplAsync(CurrentUnitId);
        if (!hasExpl)
        {
            await ShowExamAsync();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, false);

        // Assumes the unit row exists whenever explanation content exists, since the title is read
        // without a null check.
        var vm = new GrammarExplViewModel(CurrentUnitId, unit!.UnitTitle, _contentDb);
        vm.OnNextRequested = () => ShowExamAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowExamAsync()
    {
        // No exam items ends the session here, before any result, mastery or log is written for
        // this unit.
        var examItems = await _grammarSession.LoadExamItemsAsync(CurrentUnitId, 10);
        if (examItems.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId  = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;

        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, isCountable: true);

        // The exam view model is kept in _examVm because the retest and result phases read its
        // answers and results.
        var vm = new GrammarExamViewModel(examItems, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        _examVm = vm;
        // Retest follows the exam even when every answer is right; ShowRetestAsync then goes
        // straight to the result.
        vm.OnNextRequested = () => ShowRetestAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowRetestAsync()
    {
        // Indices and the old retest view model are reset first, so a unit with no wrong answers
        // logs no retest entries left from an earlier unit.
        _retestSourceIndices.Clear();
        _retestVm = null;
        if (_examVm != null)
        {
            for (int i = 0; i < _examVm.Results.Count; i++)
            {
                if (!_examVm.Results[i]) _retestSourceIndices.Add(i);
            }
        }

        var wrongItems = _examVm?.GetWrongItems() ?? new List<GrammarItem>();

        // 오답 없으면 바로 ResultViewModel로 직행
        if (wrongItems.Count == 0)
        {
            await ShowResultAsync();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId  = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;

        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, isCountable: true);

        var vm = new GrammarRetestViewModel(wrongItems, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        _retestVm = vm;
        vm.OnNextRequested = () => ShowResultAsync();
        CurrentPhaseViewModel = vm;
    }

    private async Task ShowResultAsync()
    {
        // Without an exam there is nothing to score, so the session ends without writing a result.
        if (_examVm == null)
        {
            OnSessionCompleted();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);

        // ── 마스터리 레코드 확인/생성 (유닛별 형식 태그 순회) ─────
        if (unit != null)
        {
            int mstStudentId = _session.CurrentStudent.StudentId;
            // New mastery records get the interval for mastery level 1; the due value is a unit
            // number, for example unit 12 with interval 3 gives 15.
            int nextInterval = await _grammarSession.GetGrammarReviewIntervalAsync(1);
            int nextDue      = CurrentUnitId + nextInterval;

            // One mastery record is written per tag code of the unit.
            var tagCodes = unit.GetTagCodes();
            foreach (var tagCode in tagCodes)
            {
                await _dataDb.InsertGrammarMasteryAsync(mstStudentId, tagCode, CurrentUnitId, nextDue);
            }
        }

        var allItems = _examVm.GetAllItems();
        int total    = allItems.Count;

        int correctCount = _examVm.CorrectCount;
        int retestCount  = _retestVm?.Results.Count(r => r) ?? 0;

        // Integer percentages that truncate: 7 of 10 correct gives 70, and 2 more right on retest
        // gives a final score of 90; total 0 yields 0 instead of dividing by zero.
        int scorePattern = total == 0 ? 0 : correctCount * 100 / total;
        int scoreFinal   = total == 0 ? 0 : (correctCount + retestCount) * 100 / total;
        int totalCorrect = correctCount + retestCount;

        var studentId = _session.CurrentStudent.StudentId;
        var existingResult = await _dataDb.GetTodayGrammarResultAsync(studentId, CurrentUnitId);

        long resultId;
        // The first attempt today inserts a result row; a repeat updates scores only when the
        // final score is strictly higher, which keeps the day's best.
        if (existingResult == null)
        {
            resultId = await _dataDb.InsertGrammarResultAsync(
                studentId, CurrentUnitId,
                scorePattern, scoreFinal, total, totalCorrect);
        }
        else
        {
            if (scoreFinal > existingResult.ScoreFinal)
            {
                await _dataDb.UpdateGrammarResultScoreAsync(
                    existingResult.ResultId, scorePattern, scoreFinal, totalCorrect);
            }
            // Logs from a repeat attempt are still attached to today's existing result row.
            resultId = existingResult.ResultId;
        }

        var logs = new List<GrammarLogEntry>();
        // Assumes the exam's Results and answer histories are indexed in the same order as
        // GetAllItems; a null selected number gives a null answer.
        for (int i = 0; i < allItems.Count; i++)
        {
            logs.Add(new GrammarLogEntry
            {
                GrammarId     = allItems[i].GrammarId,
                ExamStep      = 1,
                IsCorrect     = _examVm.Results[i],
                StudentAnswer = _examVm.IsShortAnswer
                    ? _examVm.StudentAnswerHistory[i]
                    : _examVm.SelectedNumberHistory[i]?.ToString()
            });
        }

        if (_retestVm != null)
        {
            for (int i = 0; i < _retestVm.Results.Count; i++)
            {
                // Maps the retest position back to the exam item so the right GrammarId and answer
                // type are logged.
                int origIdx = _retestSourceIndices[i];
                logs.Add(new GrammarLogEntry
                {
                    GrammarId     = allItems[origIdx].GrammarId,
                    ExamStep      = 2,
                    IsCorrect     = _retestVm.Results[i],
                    StudentAnswer = allItems[origIdx].IsShortAnswer
                        ? _retestVm.StudentAnswerHistory[i]
                        : _retestVm.SelectedNumberHistory[i]?.ToString()
                });
            }
        }

        await _dataDb.InsertGrammarLogsAsync(resultId, _session.CurrentStudent.StudentId, logs);
        // Called without await, so the result screen appears without waiting for the sync.
        _resultSync.SyncWithImmediateRetryAsync();

        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, false);

        // The result view model receives the same index list object that ShowRetestAsync clears
        // and refills for the next unit.
        var vm = new GrammarResultViewModel(allItems, _examVm, _retestVm, _retestSourceIndices);
        vm.OnConfirmRequested = () => ShowCumulativeAsync();
        CurrentPhaseViewModel = vm;
    }
    
    private async Task ShowCumulativeAsync()
    {
        // Review items come from the student's tag mastery state up to the current unit; none
        // means the session ends without a review screen.
        var reviewItems = await _grammarSession.LoadReviewItemsAsync(
            _session.CurrentStudent.StudentId, CurrentUnitId);

        if (reviewItems.Count == 0)
        {
            OnSessionCompleted();
            return;
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId  = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;

        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, isCountable: true);

        var vm = new GrammarCumulativeViewModel(reviewItems, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        // The cumulative view model is passed to the callback so the review result reads its
        // per-tag counts.
        vm.OnNextRequested = () => ShowReviewResultAsync(vm);
        CurrentPhaseViewModel = vm;
    }
    
    private async Task ShowReviewResultAsync(GrammarCumulativeViewModel cumulativeVm)
    {
        int studentId = _session.CurrentStudent.StudentId;

        // 마스터리 업데이트
        var dueMasteries = await _dataDb.GetReviewDueTagsAsync(studentId, CurrentUnitId);
        // ToDictionary throws if two due rows share a tag code, so tag codes must be unique here.
        var masteryMap   = dueMasteries.ToDictionary(t => t.TagCode, t => t.Mastery);

        var tagResults = new List<TagReviewResult>();

        foreach (var (tagCode, (total, correct)) in cumulativeVm.TagResults)
        {
            bool success     = _grammarSession.JudgeTagSuccess(correct, total);
            // A tag that is not in the due list starts at mastery 1.
            int  oldMastery  = masteryMap.TryGetValue(tagCode, out var m) ? m : 1;
            // Success raises mastery by one up to 4, so 3 becomes 4 and 4 stays 4; failure keeps
            // the old level.
            int  newMastery  = success ? Math.Min(oldMastery + 1, 4) : oldMastery;

            int nextFromUnit   = CurrentUnitId;
            int nextInterval   = await _grammarSession.GetGrammarReviewIntervalAsync(newMastery);
            // The next review is due a number of units after the current one, based on the
            // interval for the new mastery level.
            int nextReviewDue  = nextFromUnit + nextInterval;
            await _dataDb.UpdateGrammarMasteryAsync(
                studentId, tagCode, newMastery, nextReviewDue, CurrentUnitId);

            tagResults.Add(new TagReviewResult
            {
                TagCode = tagCode, Total = total, Correct = correct,
                IsSuccess = success, OldMastery = oldMastery, NewMastery = newMastery
            });
        }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _headerVm.SetContext(courseName, unit?.UnitTitle, false);

        // 리뷰 결과 화면 표시 (아직 OnSessionCompleted 호출 안 함)
        var vm = new GrammarReviewResultViewModel(tagResults);
        // Confirming either returns to the start screen, if a unit still lacks today's result, or
        // completes the session.
        vm.OnConfirmRequested = () => ReturnToIntroOrCompleteAsync();
        CurrentPhaseViewModel = vm;
    }
    
    /// <summary>
    /// This method is async void and called without await, so every exception is caught here and
    /// only written to debug output.
    /// </summary>
    private async void OnSessionCompleted()
    {
        try
        {
            // 1. 세션 종료 보고 (실패해도 학습 흐름 방해 없음)
            try
            {
                if (_scope != null)
                {
                    await _scope.CompleteAsync();
                    _headerVm.ClearLearningScope();
                    _scope = null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"[Academy][GrammarLearningVM] CompleteAsync 실패: {ex.Message}");
            }

            int studentId = _session.CurrentStudent.StudentId;

            // 2. 완료 조건 확인 (각 문법 유닛이 모두 오늘 결과에 있는지)
            await CheckAndAdvanceAsync(studentId);

            // 3. Shell 화면 상태 새로고침
            var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
            await shellVm.RefreshCurrentChildAsync();

            // 4. Shell 화면으로 복귀
            _navigation.Navigate(new AcademyShellView(shellVm));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[Academy][GrammarLearningVM] 종료 처리 실패: {ex.Message}");
        }
    }
    
    private async Task CheckAndAdvanceAsync(int studentId)
    {
        foreach (var unitId in _unitIds)
        {
            var existingResult = await _dataDb.GetTodayGrammarResultAsync(studentId, unitId);
            // Any unit without today's result stops the check, so MarkUnitStudiedAsync runs only
            // once the whole range is done.
            if (existingResult == null)
                return;
        }
        // The restudy flag read at initialization is passed inverted, together with the pace read
        // at the same time.
        await _dataDb.MarkUnitStudiedAsync(studentId, "GRAMMAR", !_isRestudy, _pace);
    }

    private async Task ReturnToIntroOrCompleteAsync()
    {
        int studentId = _session.CurrentStudent.StudentId;
        // The same today-result check as CheckAndAdvanceAsync decides whether to show the start
        // screen again, with updated completion flags, or to finish.
        foreach (var unitId in _unitIds)
        {
            var todayResult = await _dataDb.GetTodayGrammarResultAsync(studentId, unitId);
            if (todayResult == null)
            {
                await ShowSessionStartAsync();
                return;
            }
        }
        // Reached only when every unit has a result for today, so the completion check that
        // follows will mark the units studied.
        OnSessionCompleted();
    }
}

using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Grammar.ViewModels.Phases;
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels;

/// <summary>
/// 문법학습 ViewModel - 세션 상태 관리
/// Video → Exam → Result → (Result 확인) → 누적테스트 → 누적테스트 결과
/// </summary>
public class GrammarLearningViewModel : BaseViewModel
{
    // --- 의존성 주입 ---

    private readonly IServiceProvider _services;
    private readonly SessionService _session;
    private readonly GrammarSessionService _grammarSession;
    private readonly ContentDatabaseService _contentDb;
    private readonly NavigationService _navigation;
    private readonly ICdnService _cdnService;
    private readonly DataDatabaseService _dataDb;
    private readonly ILevelMoveAck _levelAck;
    private readonly IGrammarAnswerGrader _scoring;
    private readonly ILearningHost _host;
    private readonly GrammarResultStore _store;

    // --- 세션 상태 ---

    // 현재 페이즈 ViewModel (탭 전환 대체)

    private BaseViewModel? _currentPhaseViewModel;
    private GrammarExamViewModel? _examVm;           // 1차 시험 끝난 뒤 ShowRetestAsync()에서 오답 계산에 사용
    private GrammarRetestViewModel? _retestVm;       // 2차 재시험 끝난 뒤 결과 계산에 사용
    private List<int> _retestSourceIndices = new();  // retestVm.Results[k] ↔ examVm 원본 인덱스 매핑

    // 진입 경로별 학습 파라미터
    // 수요학습(Extra): _unitIds [ExtraRoutine.UnitNo], _pace=1, _isRestudy=false
    // 정규학습: _unitIds = 일요학습 범위(오늘 완료 여부 미반영), _pace=학생별 값(1~3)

    private int _pace = 1;  // 수요학습 시 고정 1, 정규학습 시 유저 페이스에 따라 1~3
    private bool _isRestudy;  // 복습모드(다시 학습하기)로 학습하고 있는지 여부
    private List<int> _unitIds = new();  // 학습 대상 Grammar 단원 ID 목록

    public BaseViewModel? CurrentPhaseViewModel
    {
        get => _currentPhaseViewModel;
        set => SetProperty(ref _currentPhaseViewModel, value);
    }
    public int CurrentUnitId { get; private set; }

    public ExtraUnit? Extra { get; set; }

    public GrammarLearningViewModel(
        IServiceProvider services,
        SessionService session,
        GrammarSessionService grammarSession,
        ContentDatabaseService contentDb,
        DataDatabaseService dataDb,
        NavigationService navigation,
        ICdnService cdnService,
        ILevelMoveAck levelAck,
        IGrammarAnswerGrader scoring,
        ILearningHost host,
        GrammarResultStore store)
    {
        _services = services;
        _session = session;
        _grammarSession = grammarSession;
        _contentDb = contentDb;
        _dataDb = dataDb;
        _navigation = navigation;
        _cdnService = cdnService;
        _levelAck = levelAck;
        _scoring = scoring;
        _host = host;
        _store = store;
    }

    // 레벨이동 이월요청 처리 — pendingLevelMove=1이면 목표 레벨 유닛을 쌓인 학습량만큼 seed 후 ack
    private async Task ApplyPendingLevelResetAsync(int studentId)
    {
        var (pendingLocId, pendingFrom, pendingTo) = await _dataDb.GetGrammarLevelResetStateAsync(studentId);

        // pendingLevelMove=0(미요청)이면 무시
        if (pendingLocId != 1) return;

        // seedRange N 계산 + UserLoc.GrammarCurrentUnit 갱신 - DB 내부에서 common.LevelUnit 조회로 범위 자동 계산
        // N = from_level 종료 유닛 + 오늘 본 유닛 중 가장 큰 unit_id - UserLoc 갱신/MasteryGrammar 생성은 SP에 위임
        await _dataDb.ApplyGrammarLevelJumpAsync(studentId, pendingTo);

        // ACK 기록 후 SignalR로 관리자 화면에 즉시 알림
        _levelAck.AckAsync(studentId, "GRAMMAR");
    }

    /// <summary>
    /// 초기 로드
    /// </summary>
    public async Task InitializeAsync()
    {
        // Results from a previous run are cleared so a new session never scores or logs against
        // the old exam or retest.
        _examVm = null;
        _retestVm = null;
        _retestSourceIndices.Clear();
        var studentId = _session.CurrentStudent.StudentId;

        if (Extra != null)
        {
            _pace = 1;  // 수요학습은 항상 루틴 페이스 1강으로 고정
            _isRestudy = false;
            _unitIds = [Extra.UnitNo];
            CurrentUnitId = Extra.UnitNo;
            await ShowSessionStartAsync();
            return;
        }

        // 레벨이동 이월 처리 - 일일 리셋보다 먼저 실행해야 오늘 본 유닛 정보가 보존됨
        await ApplyPendingLevelResetAsync(studentId);

        // 정규: pace는 UserPace 기준(1~3), 범위는 일요학습(전날 기준) 결정
        _pace = await _dataDb.GetUserLocPaceAsync(studentId, "GRAMMAR");

        // 범위는 RangeResolver(SP uspDataLearningRangeGetEx) 단일 루트로만 결정
        _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "GRAMMAR");
        var (startUnit, endUnit) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "GRAMMAR");
        // The range is inclusive at both ends, so start 5 and end 7 give units 5, 6 and 7. If end
        // comes before start, the count passed to Enumerable.Range is negative and the call
        // throws.
        _unitIds = Enumerable.Range(startUnit, endUnit - startUnit + 1).ToList();
        CurrentUnitId = startUnit;
        await ShowSessionStartAsync();
    }

    /// <summary>
    /// 학습 시작 화면 표시 (범위 요약 + 단원별 수행 현황)
    /// </summary>
    private async Task ShowSessionStartAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        // 단원별 당일 GrammarResult 존재 여부 조회
        var completedFlags = new List<bool>();

        foreach (var unitId in _unitIds)
        {
            var result = await _dataDb.GetTodayGrammarResultAsync(studentId, unitId);
            completedFlags.Add(result != null);
        }

        var startVm = new GrammarSessionStartViewModel();
        await startVm.InitializeAsync(_unitIds, completedFlags, _contentDb, Extra?.UnitTitle);

        // 각 단원 아이템의 시작 요청 핸들러 등록
        foreach (var item in startVm.UnitItems)
        {
            var capturedUnitId = item.UnitId;
            // The unit id is copied into a local per item so each handler starts its own unit. The
            // returned task is discarded, so exceptions from StartUnitFlowAsync are not observed
            // here.
            item.OnStartRequested = () => { _ = StartUnitFlowAsync(capturedUnitId); };
        }

        // 첫 단원 유닛 정보로 헤더 설정 (요일학습 마스터 정보 - 문법명/유닛명)
        var firstUnit = await _contentDb.GetGrammarUnitByIdAsync(_unitIds[0]);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(firstUnit?.CourseId ?? 0);
        _host.SetLearning(false);
        _host.SetHeaderContext(courseName, null);
        CurrentPhaseViewModel = startVm;
    }

    /// <summary>
    /// 개별 단원 학습 시작 처리
    /// </summary>
    private async Task StartUnitFlowAsync(int unitId)
    {
        CurrentUnitId = unitId;

        // 이어하기 판단은 러너에 위임 - 푸터는 마지막 '완료' 스텝, LastStepNo는 '진입' 스텝 보존
        var ticket = await _host.StartAsync(_store, new LearningSlot
        {
            Module = "GRAMMAR",
            UnitNo = unitId,
            IsExtra = Extra != null,
            ExtraId = Extra?.ExtraId ?? 0
        });

        // 이어하기 없는 신규 학습이면 기존 시작 화면으로 폴백
        if (ticket == null)
        {
            await ShowSessionStartAsync();
            return;
        }

        // Step numbers follow the values passed to OnStepDoneAsync: 1 is video and 2 is
        // explanation. A value of 1 means video is done, so the flow resumes at the explanation. A
        // value of 2 or more resumes at the exam.
        var lastStepNo = ticket.LastStepNo;

        // 이어하기 - 미완료 첫 단계가 exam(3)이면 결과 재계산을 피하려면 시험 화면부터 재시작
        if (lastStepNo < 2) // 영상 미완료 또는 설명 미완료 → 해당 단계부터
        {
            if (lastStepNo == 1) await ShowExplAsync();
            else await ShowVideoAsync();
        }
        else await ShowExamAsync(); // exam 미완료 (step2 이하 완료) → 시험부터 재시작
    }

    // 동영상 학습 화면 표시
    private async Task ShowVideoAsync()
    {
        // 콘텐츠 없는 단계는 건너뜀 - 불필요한 다운로드/재생 시도 자체를 차단
        if (!await _grammarSession.HasVideoAsync(CurrentUnitId)) { await ShowExplAsync(); return; }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(false);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);

        var videoVm = new GrammarVideoViewModel(unit, _cdnService);
        videoVm.OnNextRequested = () => OnStepDoneAsync(1, ShowExplAsync);
        // Step 1 is recorded only when the video screen asks to move on. A skipped video records
        // nothing and goes straight to the explanation.
        CurrentPhaseViewModel = videoVm;
        _host.StepShown("video");
    }

    // 스텝 완료 기록 후 다음 단계로 넘어감
    private async Task OnStepDoneAsync(int stepNo, Func<Task> next)
    {
        await _host.StepDoneAsync(stepNo);
        await next();
    }

    // 학습 설명 화면 표시
    private async Task ShowExplAsync()
    {
        // 콘텐츠 없는 단계는 건너뜀 - 불필요한 다운로드/이미지 로딩 시도 자체를 차단
        if (!await _grammarSession.HasExplAsync(CurrentUnitId)) { await ShowExamAsync(); return; }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(false);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);

        var explVm = new GrammarExplViewModel(CurrentUnitId, unit!.UnitTitle, _contentDb);
        explVm.OnNextRequested = () => OnStepDoneAsync(2, ShowExamAsync);
        CurrentPhaseViewModel = explVm;
        _host.StepShown("expl");
    }

    // 시험 화면 표시
    private async Task ShowExamAsync()
    {
        var items = await _grammarSession.LoadExamItemsAsync(CurrentUnitId, 10);
        // With no exam items there is nothing to score, so the unit ends here without a result,
        // logs or cumulative test.
        if (items.Count == 0) { OnSessionCompleted(); return; }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(true);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);

        var examVm = new GrammarExamViewModel(items, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        _examVm = examVm;  // 시험 종료 후 오답 문항 점수 계산에 필요
        examVm.OnNextRequested = () => _ = ShowRetestAsync();
        CurrentPhaseViewModel = examVm;
        _host.StepShown("exam");
    }

    // 1차 시험에서 틀린 문항을 대상으로 재시험 화면 표시 (오답 없으면 바로 결과로)
    private async Task ShowRetestAsync()
    {
        // Cleared before rebuilding because a second pass would otherwise append a new set of
        // indices to the old one and break the k-to-original mapping used for the logs and the
        // result screen.
        _retestSourceIndices.Clear();
        _retestVm = null;

        if (_examVm != null)
        {
            for (int i = 0; i < _examVm.Results.Count; i++)
                if (!_examVm.Results[i])
                    _retestSourceIndices.Add(i);
        }

        var wrongItems = _examVm?.GetWrongItems() ?? new List<GrammarItem>();

        if (wrongItems.Count == 0) { await ShowResultAsync(); return; }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(true);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);

        var retestVm = new GrammarRetestViewModel(wrongItems, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        _retestVm = retestVm;  // 재시험 종료 후 결과 점수 계산에 필요
        retestVm.OnNextRequested = () => _ = ShowResultAsync();
        CurrentPhaseViewModel = retestVm;
        _host.StepShown("retest");
    }

    /// <summary>
    /// 결과 화면 표시 (점수 저장 성공 후 표시)
    /// </summary>
    private async Task ShowResultAsync()
    {
        if (_examVm == null) { OnSessionCompleted(); return; }

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var studentId = _session.CurrentStudent.StudentId;

        // 단원 태그별 마스터리 생성 - 다음 복습 유닛 = 현재 유닛 + 마스터리 1 간격
        if (unit != null)
        {
            // The review interval for mastery 1 is added to the current unit. For example, at unit
            // 12 with an interval of 3, the tag is next due at unit 15.
            var nextUnit = CurrentUnitId + await _grammarSession.GetGrammarReviewIntervalAsync(1);
            foreach (var tagCode in unit.GetTagCodes())
                await _dataDb.InsertGrammarMasteryAsync(studentId, tagCode, CurrentUnitId, nextUnit);
        }

        // 이번 단원에 포함된 GrammarItem 목록 (시험 순서)
        var examItems = _examVm.GetAllItems();

        // Score 계산 - 1차 결과 + 재시험 결과 통합
        var firstCorrect = _examVm.CorrectCount;
        // _retestVm is only set when there were wrong answers. When it is null the retest adds
        // zero correct answers.
        var retestCorrect = (_retestVm?.Results ?? []).Count(r => r);
        var (firstScore, score, correctCount) = GrammarSessionService.CalcScores(examItems.Count, firstCorrect, retestCorrect);
        _store.ScoreFirst = firstScore;
        _store.TotalCount = examItems.Count;
        _store.CorrectCount = correctCount;
        // Sync is deferred until the logs below are saved, and resultId may not be a positive id.
        // The logs are saved only when it is greater than zero.
        var resultId = await _host.CompleteAsync(new ResultBody { Score = score, CorrectCount = correctCount, SentenceCount = examItems.Count }, deferSync: true);

        // 로그 저장 (step=1:1차, step=2:재시험)
        var logs = new List<GrammarLogEntry>();
        // First-attempt logs use the exam order, so index i matches examItems[i], Results[i] and
        // the answer histories. Short-answer items log the typed text; other items log the
        // selected choice number.
        for (int i = 0; i < examItems.Count; i++)
            logs.Add(new GrammarLogEntry
            {
                GrammarId = examItems[i].GrammarId,
                ExamStep = 1,
                IsCorrect = _examVm.Results[i],
                StudentAnswer = examItems[i].IsShortAnswer ? _examVm.StudentAnswerHistory[i] : _examVm.SelectedNumberHistory[i]?.ToString()
            });
        if (_retestVm != null)
            for (int i = 0; i < _retestVm.Results.Count; i++)
            {
                // Each retest result k maps back through _retestSourceIndices[k] to the exam
                // position it retook. ShowRetestAsync builds the list in exam order from the false
                // entries of _examVm.Results, so it holds as many entries as GetWrongItems hands
                // to the retest.
                var srcIdx = _retestSourceIndices[i];
                logs.Add(new GrammarLogEntry
                {
                    GrammarId = examItems[srcIdx].GrammarId,
                    ExamStep = 2,
                    IsCorrect = _retestVm.Results[i],
                    StudentAnswer = examItems[srcIdx].IsShortAnswer ? _retestVm.StudentAnswerHistory[i] : _retestVm.SelectedNumberHistory[i]?.ToString()
                });
            }
        // Without a positive result id there is no row to attach the logs to, so they are dropped
        // rather than saved against an invalid id.
        if (resultId > 0)
        {
            await _dataDb.InsertGrammarLogsAsync(resultId, _session.CurrentStudent.StudentId, logs);
        }
        // Not awaited, so the result screen is shown without waiting for the sync to finish.
        _host.SyncNowAsync();  // 채점 완료 시점 즉시 동기화 - 결과 화면 도달 시 DB 반영

        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(false);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);
        // The result screen receives the same exam, retest and index mapping used for the logs, so
        // its per-item marks line up with what was saved.
        var resultVm = new GrammarResultViewModel(examItems, _examVm, _retestVm, _retestSourceIndices);
        resultVm.OnConfirmRequested = () => _ = ShowCumulativeAsync();
        CurrentPhaseViewModel = resultVm;
        _host.StepShown("result");
    }

    // 누적 연습문제 화면 표시 - 이전 단원(또는 수강개시이후) 문법 복습
    private async Task ShowCumulativeAsync()
    {
        var items = await _grammarSession.LoadReviewItemsAsync(_session.CurrentStudent.StudentId, CurrentUnitId);
        if (items.Count == 0) { OnSessionCompleted(); return; }   // 복습 대상 없음 → 바로 종료

        var unit = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseId = unit?.CourseId ?? 0;
        var studentId = _session.CurrentStudent.StudentId;
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit?.CourseId ?? 0);
        _host.SetLearning(true);
        _host.SetHeaderContext(courseName, unit?.UnitTitle);

        var vm = new GrammarCumulativeViewModel(items, _contentDb, _scoring, courseId, CurrentUnitId, studentId);
        // The cumulative view model is captured so the review result reads the tag totals from
        // this exact test.
        vm.OnNextRequested = () => _ = ShowReviewResultAsync(vm);
        CurrentPhaseViewModel = vm;
    }

    // 실패/통과 판정 - 태그별 마스터리 갱신 후 누적테스트 결과 화면 표시
    private async Task ShowReviewResultAsync(GrammarCumulativeViewModel cumulativeVm)
    {
        var studentId = _session.CurrentStudent.StudentId;

        // GetReviewDueTagsAsync 로 이전 마스터리를 미리 조회 후 TagReview에 oldMastery자료 포함
        var dueTags = await _dataDb.GetReviewDueTagsAsync(studentId, CurrentUnitId);
        // ToDictionary throws if GetReviewDueTagsAsync returns the same TagCode twice.
        var masteryMap = dueTags.ToDictionary(t => t.TagCode, t => t.Mastery);

        var tagResults = new List<TagReviewResult>();
        foreach (var (tagCode, (total, correct)) in cumulativeVm.TagResults)
        {
            var success = _grammarSession.JudgeTagSuccess(correct, total);
            // A tag with no stored mastery in the due list is treated as mastery 1.
            var oldMastery = masteryMap.TryGetValue(tagCode, out var m) ? m : 1;
            var newMastery = GrammarSessionService.NextMastery(oldMastery, success);

            // NextDate 갱신: currentUnit + mastery별 interval
            var newUnit = CurrentUnitId;
            // The next due unit is the current unit plus the interval for the new mastery level,
            // so a failed tag can come due sooner than one that passed.
            var newInterval = newUnit + await _grammarSession.GetGrammarReviewIntervalAsync(newMastery);

            // The mastery for each tag is written before the result screen is built, so leaving
            // the screen does not undo the update.
            await _dataDb.UpdateGrammarMasteryAsync(studentId, tagCode, newMastery, newInterval, CurrentUnitId);

            tagResults.Add(new TagReviewResult
            {
                TagCode = tagCode,
                Total = total,
                Correct = correct,
                IsSuccess = success,
                OldMastery = oldMastery,
                NewMastery = newMastery
            });
        }

        var unit2 = await _contentDb.GetGrammarUnitByIdAsync(CurrentUnitId);
        var courseName = await _contentDb.GetGrammarCourseNameAsync(unit2?.CourseId ?? 0);
        _host.SetLearning(false);
        _host.SetHeaderContext(courseName, unit2?.UnitTitle);
        var reviewResultVm = new GrammarReviewResultViewModel(tagResults);
        reviewResultVm.OnConfirmRequested = () => _ = ReturnToIntroOrCompleteAsync();
        CurrentPhaseViewModel = reviewResultVm;
    }

    // LearningScreen.OnCompleted 이벤트 전파 → Dashboard 이동은 호스트가 위임받아 일원화
    private async void OnSessionCompleted()
    {
        try
        {
            // 루틴 완료 → 콘텐츠 화면을 비우고 대시보드로 복귀 (윈도우는 유지, 재진입 시 재로딩)
            CurrentPhaseViewModel = null;
            await _host.GoDashboardAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("[ERROR] OnSessionCompleted 실패", ex);
        }
    }

    // 누적 결과 확인 후: 오늘 남은 유닛 있으면 그 유닛 학습시작 화면, 없으면 대시보드
    private async Task ReturnToIntroOrCompleteAsync()
    {
        var studentId = _session.CurrentStudent.StudentId;

        // 수요학습은 단일 유닛 - 완료 즉시 대시보드
        if (Extra != null) { OnSessionCompleted(); return; }

        // 일요학습 범위 중 오늘 아직 학습하지 않은 유닛이 있으면 학습시작 화면
        foreach (var unitId in _unitIds)
        {
            var result = await _dataDb.GetTodayGrammarResultAsync(studentId, unitId);
            if (result == null)
            {
                await ShowSessionStartAsync();
                return;
            }
        }

        // 범위 내 모든 유닛 완료 → 대시보드
        OnSessionCompleted();
    }
}

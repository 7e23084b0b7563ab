/*
 * Drives one listening session over a consecutive range of units. InitializeAsync reads pace,
 * restudy state, the range and saved progress. It then shows the start screen or resumes a saved
 * step. Each unit runs a Step1 test, a Step2 result screen and, only when answers were wrong,
 * Step3 dictation. Step view models come from the service provider and report back through
 * callbacks that save progress first. All steps read the CurrentUnit, CurrentQuestions and
 * CurrentResultId context, so LoadCurrentUnitContextAsync must run before them. Finishing every
 * unit completes the learning scope and navigates back to the shell.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Linq;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Listening
{
    public class ListeningLearningViewModel : BaseViewModel
    {
        private readonly IServiceProvider _services;
        private readonly SessionService _session;
        private readonly NavigationService _navigation;
        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private readonly CdnService _cdn;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IAudioCache _audioCache;
        private readonly ResultSyncService _resultSync;
        private readonly AppHeaderViewModel _headerVm;
        private readonly LearningSessionApiClient _sessionClient;
        private readonly AcademyContext _academyContext;
        /// <summary>
        /// Created on the first unit start or resume and kept until the session completes; the
        /// header may also null it through the callback given at registration.
        /// </summary>
        private LearningSessionScope? _scope;

        public AppHeaderViewModel HeaderVm => _headerVm;

        // ============================================================
        // 편의 속성
        // ============================================================

        // Phase별 VM — View에서 ContentControl로 바인딩
        public BaseViewModel? CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set => SetProperty(ref _currentPhaseViewModel, value);
        }
        private BaseViewModel? _currentPhaseViewModel;

        /// <summary>현재 유닛 ID — Step2 결과 화면 조회 등에 사용</summary>
        public int CurrentUnitId { get; private set; }

        /// <summary>현재 코스 ID — Step3 받아쓰기 빈칸 패턴 조회에 사용</summary>
        public int CurrentCourseId { get; private set; }

        /// <summary>현재 유닛 정보 — Phase VM 헤더 표시에 사용.</summary>
        public ListeningUnit? CurrentUnit { get; private set; }

        /// <summary>현재 유닛의 문제 목록 — Phase VM 빈칸 채점 시 참조</summary>
        public List<ListeningQuestion> CurrentQuestions { get; private set; } = new();

        /// <summary>Phase에서 공유하는 결과 ID</summary>
        public long CurrentResultId { get; private set; }

        // ============================================================
        // 생성자
        // ============================================================

        public ListeningLearningViewModel(
            IServiceProvider services,
            SessionService session,
            NavigationService navigation,
            DataDatabaseService dataDb,
            ContentDatabaseService contentDb,
            CdnService cdn,
            IAudioPlayer audioPlayer,
            IAudioCache audioCache,
            ResultSyncService resultSync,
            AppHeaderViewModel headerVm,
            LearningSessionApiClient sessionClient,
            AcademyContext academyContext)
        {
            _services = services;
            _session = session;
            _navigation = navigation;
            _dataDb = dataDb;
            _contentDb = contentDb;
            _cdn = cdn;
            _audioPlayer = audioPlayer;
            _audioCache = audioCache;
            _resultSync = resultSync;
            _headerVm = headerVm;
            _sessionClient = sessionClient;
            _academyContext = academyContext;
        }

        // ============================================================
        // 초기화
        // ============================================================
        private int _pace = 1;
        /// <summary>
        /// Every completion check loops over all of these ids in this order.
        /// </summary>
        private List<int> _unitIds = new();
        /// <summary>
        /// Read once at initialization and passed on, negated, when the whole range is recorded as
        /// studied.
        /// </summary>
        private bool _isRestudy;
        public async Task InitializeAsync()
        {
            // 난이도 + 날짜 체크 + 쌍 범위 결정
            var studentId = _session.CurrentStudent.StudentId;
            _pace = await _dataDb.GetUserLocPaceAsync(
                studentId, "LISTENING");
            _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "LISTENING");
            // The range is inclusive: start 5 and end 6 give units [5, 6], and equal bounds give
            // one unit; an end below the start makes Enumerable.Range throw on a negative count.
            var (startUnit, endUnit) = await _dataDb.GetUnitRangeToStudyAsync(
                studentId, "LISTENING");

            // 쌍 범위 → Unit ID 목록
            _unitIds = Enumerable.Range(startUnit, endUnit - startUnit + 1).ToList();

            // 학습 진행 조회
            var (resumeUnitId, currentStep, currentWordNo) =
                await _dataDb.GetListeningProgressAsync(studentId);

            // Defaults to the first unit of the range and needs a non-empty range; the resume path
            // below replaces it.
            CurrentUnitId = _unitIds[0];

            // currentStep == 0 (완료) 또는 1 (세션 시작)
            if (currentStep <= 1)
            {
                // 새 세션 또는 이전에 완료한 세션 → 세션 시작 화면
                await ShowSessionStartAsync();
                return;
            }

            // 이어서 학습 — DB에 저장된 유닛의 문맥 로드
            CurrentUnitId = resumeUnitId;
            // Steps 2 and above reload the saved unit; a missing unit or one without questions
            // ends the session instead of showing a step.
            await LoadCurrentUnitContextAsync();
            if (CurrentUnit == null || CurrentQuestions.Count == 0)
            {
                OnSessionCompleted();
                return;
            }
            // The saved number means a question position for Step1 and a sentence index for Step3,
            // and is ignored for Step2.
            await JumpToStepAsync(currentStep, currentWordNo);
        }

        /// <summary>현재 유닛의 문맥(단문 ID, 문제, ResultId)을 DB에서 로드하여 필드에 채운다.</summary>
        private async Task LoadCurrentUnitContextAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;
            // Early returns leave the remaining fields from the previous unit; callers detect this
            // by checking CurrentUnit for null and CurrentQuestions for emptiness.
            CurrentUnit = await _contentDb.GetListeningUnitByIdAsync(CurrentUnitId);
            if (CurrentUnit == null) return;
            CurrentCourseId = CurrentUnit.CourseId;

            CurrentQuestions = await _contentDb.GetListeningQuestionsByUnitAsync(CurrentUnitId);
            if (CurrentQuestions.Count == 0) return;

            // Ensures the result row exists before the id lookup; a null id still becomes 0.
            await _dataDb.EnsureListeningResultExistsAsync(studentId, CurrentUnitId);
            CurrentResultId = await _dataDb.GetListeningResultIdAsync(studentId, CurrentUnitId) ?? 0;
        }

        /// <summary>세션 시작 화면 표시.</summary>
        private async Task ShowSessionStartAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;

            var completedFlags = new List<bool>();
            // Flags are collected one unit at a time in _unitIds order, because the start view
            // model pairs them by index.
            foreach (var uid in _unitIds)
            {
                var done = await _dataDb.IsListeningUnitCompletedTodayAsync(studentId, uid);
                completedFlags.Add(done);
            }

            var vm = new ListeningSessionStartViewModel();
            await vm.InitializeAsync(_unitIds, completedFlags, _contentDb);

            // 각 UnitStartItem에 시작 액션 연결
            foreach (var item in vm.UnitItems)
            {
                var capturedUnitId = item.UnitId;
                // Fire-and-forget: the task is discarded, so a failure inside StartUnitFlowAsync
                // is not observed by the button.
                item.OnStartRequested = () => _ = StartUnitFlowAsync(capturedUnitId);
            }

            // Resets the context to the first unit so the header shows its course and title; this
            // also ensures that unit's result row.
            CurrentUnitId = _unitIds[0];
            await LoadCurrentUnitContextAsync();

            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>시작 항목 클릭 시 해당 유닛으로 Step1부터 진행.</summary>
        private async Task StartUnitFlowAsync(int unitId)
        {
            CurrentUnitId = unitId;

            // 첫 진입 시 세션 생성
            if (_scope == null)
            {
                // The scope exists from here even without a student id; it is then neither started
                // nor registered, but is still completed at session end.
                _scope = new LearningSessionScope(_sessionClient);
                var sid = _session.CurrentStudent?.StudentId ?? 0;
                if (sid > 0)
                {
                    await _scope.StartAsync(_academyContext.Code, sid, "LISTENING");
                    // The header receives a callback that nulls this field, so it can drop this
                    // view model's scope reference.
                    _headerVm.RegisterLearningScope(_scope, () => _scope = null);
                }
            }

            await LoadCurrentUnitContextAsync();
            if (CurrentUnit == null || CurrentQuestions.Count == 0)
            {
                OnSessionCompleted();
                return;
            }
            // Starts at question 1 regardless of the unit's completion flag.
            await ShowStep1TestAsync();
        }

        /// <summary>저장된 Step/WordNo에 따라 특정 Phase로 직접 이동.</summary>
        private async Task JumpToStepAsync(int currentStep, int currentWordNo)
        {
            // 첫 진입 시 세션 생성
            if (_scope == null)
            {
                _scope = new LearningSessionScope(_sessionClient);
                var sid = _session.CurrentStudent?.StudentId ?? 0;
                if (sid > 0)
                {
                    await _scope.StartAsync(_academyContext.Code, sid, "LISTENING");
                    _headerVm.RegisterLearningScope(_scope, () => _scope = null);
                }
            }
            // Steps 2 and 3 resume at their own screens; step 1 resumes after the saved question
            // (saved 3 starts at 4), and any other value restarts Step1 at question 1.
            switch (currentStep)
            {
                case 2:
                    await ShowStep2ResultAsync();
                    break;
                case 3:
                    await ShowStep3DictationAsync(currentWordNo);
                    break;
                case 1:
                    await ShowStep1TestAsync(currentWordNo + 1);
                    break;
                default:
                    await ShowStep1TestAsync(1);
                    break;
            }
        }

        // ============================================================
        // Phase 진행
        // ============================================================

        private async Task ShowStep1TestAsync(int startQueNo = 1)
        {
            var vm = _services.GetRequiredService<ListeningStep1_TestViewModel>();
            vm.OnNextRequested = OnStep1Completed;

            await UpdateHeaderContextAsync(isLearning: true);

            // The view model is swapped in before InitializeAsync, so the view binds first and
            // receives the loaded data afterwards.
            CurrentPhaseViewModel = vm;

            var studentId = _session.CurrentStudent.StudentId;
            // The null-forgiving CurrentUnit relies on every caller having loaded and checked the
            // unit context.
            await vm.InitializeAsync(CurrentUnit!, studentId, CurrentResultId, CurrentQuestions, startQueNo);
        }

        /// <summary>Step1 완료 → DB 저장(step=2) → Step2 결과 화면 표시</summary>
        private async void OnStep1Completed()
        {
            // The outer catch swallows everything, so no exception escapes this async void handler
            // onto the synchronization context.
            try
            {
                // Step1 → Step2 진행 저장
                try
                {
                    var studentId = _session.CurrentStudent.StudentId;
                    // Saving step 2 with position 0 makes a restart resume at the Step2 screen; a
                    // failed save is ignored and the flow continues.
                    await _dataDb.UpdateListeningProgressAsync(studentId, CurrentUnitId, 2, 0);
                }
                catch (Exception) { /* ignored */ }
                await ShowStep2ResultAsync();
            }
            catch (Exception) { }
        }

        private async Task ShowStep2ResultAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;
            var logs = await _dataDb.GetListeningLogsByResultIdAsync(CurrentResultId);

            // 문제에서 단문 ID 추출 후 문장 전체 조회
            var listIds = CurrentQuestions.Select(q => q.ListId).ToList();
            var allSentences = await _contentDb.GetListeningSentencesByListIdsAsync(listIds);
            // Groups each list's sentences under its ListId, sorted by SentenceNo, for the result
            // view.
            var sentencesByListId = allSentences
                .GroupBy(s => s.ListId)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SentenceNo).ToList());

            // Step2 is recorded as passed before the result screen appears.
            await _dataDb.UpdateListeningStep2PassedAsync(studentId, CurrentUnitId);

            var vm = _services.GetRequiredService<ListeningStep2_ResultViewModel>();
            vm.OnNextRequested = OnStep2Completed;

            await UpdateHeaderContextAsync(isLearning: false);

            CurrentPhaseViewModel = vm;
            await vm.InitializeAsync(CurrentUnit!, studentId, CurrentResultId, CurrentQuestions, logs, sentencesByListId);
        }

        private async void OnStep2Completed(int wrongCount)
        {
            try
            {
                // No wrong answers leaves nothing to dictate, so the unit finishes and Step3 is
                // skipped.
                if (wrongCount == 0)
                {
                    await OnAllStepsCompletedAsync();
                    return;
                }

                try
                {
                    var studentId = _session.CurrentStudent.StudentId;
                    // Step 3 with index 0 makes a restart resume dictation at the first sentence.
                    await _dataDb.UpdateListeningProgressAsync(studentId, CurrentUnitId, 3, 0);
                }
                catch (Exception) { /* ignored */ }
                await ShowStep3DictationAsync();
            }
            catch (Exception) { }
        }

        private async Task ShowStep3DictationAsync(int startSentenceIndex = 0)
        {
            var studentId = _session.CurrentStudent.StudentId;

            // 틀린 문제의 단문 ID 수집 → 문장 전체 조회
            var logs = await _dataDb.GetListeningLogsByResultIdAsync(CurrentResultId);
            // Maps each wrong log to its question's ListId by QueNo; unmatched logs give 0 and are
            // dropped, and Distinct merges shared lists, e.g. wrong Q1 and Q2 both on list 7 yield
            // [7].
            var wrongListIds = logs
                .Where(l => !l.IsCorrect)
                .Select(l => CurrentQuestions.FirstOrDefault(qq => qq.QueNo == l.QueNo)?.ListId ?? 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            // The wrong set is rebuilt from the logs rather than taken from wrongCount; when it is
            // empty the unit finishes.
            if (wrongListIds.Count == 0)
            {
                await OnAllStepsCompletedAsync();
                return;
            }

            var allSentences = await _contentDb.GetListeningSentencesByListIdsAsync(wrongListIds);
            // The start index counts into this ListId-then-SentenceNo order, so a saved index
            // points into the same sequence only while the same lists are wrong.
            var orderedSentences = allSentences
                .OrderBy(s => s.ListId)
                .ThenBy(s => s.SentenceNo)
                .ToList();

            if (orderedSentences.Count == 0)
            {
                await OnAllStepsCompletedAsync();
                return;
            }

            // 코스별 빈칸 처리 방식 조회
            var blankNo = await _contentDb.GetListeningBlankNoByCourseAsync(CurrentCourseId);

            var vm = _services.GetRequiredService<ListeningStep3_DictationViewModel>();
            vm.OnNextRequested = OnStep3Completed;

            await UpdateHeaderContextAsync(isLearning: true);

            CurrentPhaseViewModel = vm;
            await vm.InitializeAsync(CurrentUnit!, studentId, CurrentResultId, blankNo,
                orderedSentences,
                startSentenceIndex);
        }

        /// <summary>Step3 완료 → 유닛 학습 완료 처리 → 세션 시작 화면 복귀</summary>
        private async void OnStep3Completed()
        {
            try
            {
                await OnAllStepsCompletedAsync();
            }
            catch (Exception) { }
        }

        // ============================================================
        // 유닛 완료 + 세션 진행
        // ============================================================

        /// <summary>모든 Phase 완료 시: 유닛 완료 마킹 → 진행 리셋 → 완료 판정 → 서버 동기화 → 세션 시작 화면 복귀</summary>
        private async Task OnAllStepsCompletedAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;

            // 유닛 완료 마킹
            await _dataDb.MarkListeningSessionCompletedAsync(studentId, CurrentUnitId);

            // 학습 진행 리셋
            try
            {
                // Progress returns to the range's first unit at step 0, so the next
                // InitializeAsync shows the start screen; a failure in the marking above is not
                // caught here but by the async void callers.
                await _dataDb.UpdateListeningProgressAsync(studentId, _unitIds[0], 0, 0);
            }
            catch (Exception) { }

            // 두 유닛 완료 확인 → 학습 완료 기록
            await CheckAndAdvanceAsync(studentId);

            // 즉시 서버 동기화
            try { await _resultSync.SyncWithImmediateRetryAsync(); }
            catch (Exception) { /* ignored */ }

            // 세션 내 다음 미완료 유닛 확인 → 시작 화면 or 세션 완료
            await ReturnToSessionStartOrCompleteAsync();
        }

        /// <summary>DB에서 두 유닛 완료 여부 확인 → 학습 완료 기록.</summary>
        private async Task CheckAndAdvanceAsync(int studentId)
        {
            // The first unit not completed today ends the check without recording anything.
            foreach (var uid in _unitIds)
            {
                var done = await _dataDb.IsListeningUnitCompletedTodayAsync(studentId, uid);
                if (!done) return;  // 하나라도 미완료면 판정 보류
            }
            // A first study today is recorded as new and a same-day restudy as not, with the pace
            // read at initialization.
            await _dataDb.MarkUnitStudiedAsync(studentId, "LISTENING", !_isRestudy, _pace);
        }

        /// <summary>
        /// 세션 내 두 유닛을 모두 완료했으면 완료 화면으로,
        /// 미완료 유닛이 있으면 세션 시작 화면으로 복귀한다.
        /// </summary>
        private async Task ReturnToSessionStartOrCompleteAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;

            // Any unit still open today sends the user back to the start screen; only a fully
            // finished range completes the session.
            foreach (var uid in _unitIds)
            {
                var done = await _dataDb.IsListeningUnitCompletedTodayAsync(studentId, uid);
                if (!done)
                {
                    await ShowSessionStartAsync();
                    return;
                }
            }
            OnSessionCompleted();
        }

        private async Task UpdateHeaderContextAsync(bool isLearning)
        {
            // Reads CurrentCourseId and CurrentUnit, so the context must be loaded first;
            // isLearning is true for Step1 and Step3 and false for the start and Step2 screens.
            var courseName = await _contentDb.GetListeningCourseNameAsync(CurrentCourseId);
            _headerVm.SetContext(courseName, CurrentUnit?.UnitTitle, isLearning);
        }

        private async void OnSessionCompleted()
        {
            try
            {
                // 청취 세션 경계: 스코프 완료 신호. 실패해도 네비게이션은 진행한다(정리 단계는 흐름을 막지 않음).
                try
                {
                    // Completing, clearing from the header and nulling happen together; a failure
                    // skips the rest, but navigation still proceeds.
                    if (_scope != null)
                    {
                        await _scope.CompleteAsync();
                        _headerVm.ClearLearningScope();
                        _scope = null;
                    }
                }
                catch (Exception) { /* ignored */ }
                var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
                // The shell is refreshed before it is navigated to.
                await shellVm.RefreshCurrentChildAsync();
                _navigation.Navigate(new AcademyShellView(shellVm));
            }
            catch (Exception) { }
        }
    }
}

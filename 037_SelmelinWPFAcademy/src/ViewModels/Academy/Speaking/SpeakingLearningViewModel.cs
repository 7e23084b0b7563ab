using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Academy.Services.Network.ApiClients;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking
{
    /// <summary>
    /// Drives one speaking session from the unit grid through Study, Practice and Exam to the
    /// result screen, recording the step reached in the user's location row so a later visit can
    /// resume.
    /// </summary>
    public class SpeakingLearningViewModel : BaseViewModel
    {
        private readonly IServiceProvider _services;
        private readonly SessionService _session;
        private readonly SpeakingSessionService _speakingSession;
        private readonly NavigationService _navigation;
        private readonly IVadDetector _vadDetector;
        private readonly IAudioRecorder _audioRecorder;
        private readonly IWhisperSpeakingScorer _whisperSpeakingScorer;
        private readonly ResultSyncService _resultSync;
        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private readonly AppHeaderViewModel _headerVm;
        private readonly LearningSessionApiClient _sessionClient;
        private readonly AcademyContext _academyContext;
        /// <summary>
        /// Created on the first unit start and shared by every unit run in this screen. It is
        /// completed and cleared only in OnSessionCompleted.
        /// </summary>
        private LearningSessionScope? _scope;
        // ── 단원 분기 상태 ────────────────────────────────────
        private BaseViewModel? _currentPhaseViewModel;
        public AppHeaderViewModel HeaderVm => _headerVm;
        public BaseViewModel? CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set => SetProperty(ref _currentPhaseViewModel, value);
        }

        /// <summary>현재 로드된 스피킹 세션.</summary>
        public Common.Models.Session.SpeakingSession? Session { get; private set; }

        /// <summary>재학습 여부 — MarkUnitStudiedAsync 호출 시 전달한다.</summary>
        private bool _isRestudy;

        /// <summary>단원 진행 범위 [unitStart, unitEnd]</summary>
        private System.Collections.Generic.List<int> _unitNos = new();

        /// <summary>진도 시작 시 결정된 PACE 값</summary>
        private int _pace = 1;

        // ── 생성자 ────────────────────────────────────────────
        public SpeakingLearningViewModel(
            IServiceProvider services,
            SessionService session,
            SpeakingSessionService speakingSession,
            NavigationService navigation,
            IVadDetector vadDetector,
            IAudioRecorder audioRecorder,
            IWhisperSpeakingScorer whisperSpeakingScorer,
            ResultSyncService resultSync,
            DataDatabaseService dataDb,
            ContentDatabaseService contentDb,
            AppHeaderViewModel headerVm,
            LearningSessionApiClient sessionClient,
            AcademyContext academyContext)
        {
            _services = services;
            _session = session;
            _speakingSession = speakingSession;
            _navigation = navigation;
            _vadDetector = vadDetector;
            _audioRecorder = audioRecorder;
            _whisperSpeakingScorer = whisperSpeakingScorer;
            _resultSync = resultSync;
            _dataDb = dataDb;
            _headerVm = headerVm;
            _contentDb = contentDb;
            _sessionClient = sessionClient;
            _academyContext = academyContext;
        }

        // ── 초기화 ────────────────────────────────────────────

        /// <summary>
        /// 화면 진입 시 호출: 단원 범위 읽기 → SpeakingSessionStartView 로 이동.
        /// </summary>
        public async Task InitializeAsync()
        {
            var studentId = _session.CurrentStudent.StudentId;

            // 1. PACE 결정
            _pace = await _dataDb.GetUserLocPaceAsync(studentId, "SPEAKING");

            // 2. 단원 범위 읽기
            var (unitStart, unitEnd) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "SPEAKING");

            // 3. 재학습 여부 확인
            _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "SPEAKING");

            // 4. unitNos 구성
            _unitNos.Clear();
            // An inclusive range, so a start of 3 and an end of 5 gives units 3, 4 and 5. If the
            // start is after the end, the list stays empty and the start screen shows no cards.
            for (int u = unitStart; u <= unitEnd; u++)
                _unitNos.Add(u);

            // Step values written by this class are 1 (Study), 2 (Practice), 3 (Exam) and 0 (after
            // Exam). Only 2 or 3 for a unit inside today's range offers a resume.
            var (curUnit, curSub, _) = await _dataDb.GetSpeakingProgressAsync(studentId);

            // 점프가 필요한 경우: curSub >= 2 && curUnit 이 현재 단원 범위에 포함
            // curSub==0(완료 직후)은 처음 시작으로 간주
            bool needsJump = curUnit >= unitStart
                             && curUnit <= unitEnd
                             && curSub >= 2;

            // Either way the grid is shown first, and the student still chooses which card to
            // start.
            if (needsJump)
                await ShowSessionStartWithJumpAsync(curUnit, curSub);
            else
                await ShowSessionStartAsync();
        }

        // ── SpeakingSessionStartView ──────────────────────────

        private async Task ShowSessionStartAsync()
        {
            // Differs from ShowSessionStartWithJumpAsync only in giving every card a plain start
            // from step 1.
            var studentId = _session.CurrentStudent.StudentId;

            // 단원별 완료 여부 플래그 수집
            var completedFlags = new System.Collections.Generic.List<bool>();
            // Queried one unit at a time, in the same order as _unitNos. The start view pairs the
            // flags with units by index.
            foreach (var uno in _unitNos)
            {
                bool done = await _dataDb.IsSpeakingUnitCompletedTodayAsync(studentId, uno);
                completedFlags.Add(done);
            }

            var userLoc = await _dataDb.GetSpeakingUserLocAsync(studentId);
            int level = userLoc?.CurrentLevel ?? 1;

            // A fresh instance from the container each time, so its cards never hold callbacks
            // from an earlier visit.
            var vm = _services.GetRequiredService<SpeakingSessionStartViewModel>();

            // 단원 제목·마스터리 통계+완료 플래그 로드
            await vm.InitializeAsync(_unitNos, completedFlags, level, _contentDb);

            // 각 카드의 OnStartRequested 를 시작 단원 콜백으로 교체
            for (int i = 0; i < vm.UnitItems.Count; i++)
            {
                var card = vm.UnitItems[i];
                // The loop variable is captured per iteration, so each callback starts its own
                // card's unit.
                card.OnStartRequested = () => StartUnitFlowAsync(card.UnitNo);
            }

            // Session may be null here, and the header then gets null course and unit names.
            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;
        }

        // ── 단원별 점프 화면 표시 (이어하기) ─────────────────

        /// <summary>
        /// 미완료 단원 이어하기 시 호출.
        /// SpeakingSessionStartViewModel 의 단원 그리드를 표시하되,
        /// jumpUnitNo 카드의 버튼을 점프 단원 이어하기 콜백으로 교체한다.
        /// </summary>
        private async Task ShowSessionStartWithJumpAsync(int jumpUnitNo, int jumpToStep)
        {
            var studentId = _session.CurrentStudent.StudentId;

            // 단원별 완료 여부 플래그 수집
            var completedFlags = new System.Collections.Generic.List<bool>();
            foreach (var uno in _unitNos)
            {
                bool done = await _dataDb.IsSpeakingUnitCompletedTodayAsync(studentId, uno);
                completedFlags.Add(done);
            }

            var userLoc = await _dataDb.GetSpeakingUserLocAsync(studentId);
            int level = userLoc?.CurrentLevel ?? 1;

            var vm = _services.GetRequiredService<SpeakingSessionStartViewModel>();
            await vm.InitializeAsync(_unitNos, completedFlags, level, _contentDb);

            // 단원 카드별 콜백 교체: jumpUnitNo 카드만 이어하기, 나머지는 일반 시작
            for (int i = 0; i < vm.UnitItems.Count; i++)
            {
                var card = vm.UnitItems[i];
                if (card.UnitNo == jumpUnitNo)
                {
                    // The resume step goes only to the saved unit. The other cards start over from
                    // Study.
                    card.OnStartRequested = () =>
                        StartUnitFlowAsync(card.UnitNo, jumpToStep);
                }
                else
                {
                    card.OnStartRequested = () =>
                        StartUnitFlowAsync(card.UnitNo);
                }
            }

            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;
        }

        // ── 단원 실행 ─────────────────────────────────────────

        /// <summary>
        /// 지정 단원을 시작한다.
        /// jumpToStep 이 없으면 1단계(Study)부터,
        /// 2이면 Step2_Practice, 3이면 Step3_Exam 으로 진행하고 그 외는 Step1_Study.
        /// </summary>
        private async Task StartUnitFlowAsync(int unitNo, int? jumpToStep = null)
        {
            // Called from a card callback that discards the Task, so an exception here is not
            // observed by anyone.
            var studentId = _session.CurrentStudent.StudentId;

            // 단원 도달 시점에 Scope 생성 (시작)
            if (_scope == null)
            {
                // The scope is created even when the student id is not positive, but it is started
                // and registered with the header only for a positive id.
                _scope = new LearningSessionScope(_sessionClient);
                if (studentId > 0)
                {
                    await _scope.StartAsync(_academyContext.Code, studentId, "SPEAKING");
                    _headerVm.RegisterLearningScope(_scope);
                }
            }

            // UserLoc 보장 및 진도 트래킹
            await _dataDb.GetSpeakingUserLocAsync(studentId);

            // Any value other than 2 or 3 falls through to Study below, yet it is still the value
            // written as the step.
            int step = jumpToStep ?? 1;

            // 진도 트래킹: 현재 단원·스텝 DATA.USER_LOC 갱신
            await _dataDb.UpdateSpeakingProgressAsync(studentId, unitNo, step, 0);

            // 세션 로드 (단원 기반)
            Session = await _speakingSession.LoadSessionAsync(studentId);

            // Each phase falls forward when it has no sentences: Study goes to Practice, Practice
            // to Exam, and Exam ends the session.
            if (jumpToStep == 2)
                await ShowPracticeAsync();
            else if (jumpToStep == 3)
                await ShowExamAsync();
            else
                await ShowStudyAsync();
        }

        // ── 단원 레벨 흐름 ────────────────────────────────────

        private async Task ShowStudyAsync()
        {
            try
            {
                // Session 이 없으면 Session 완료 화면으로 직접 전환
                if (Session == null)
                {
                    // OnSessionCompleted is async void and is not awaited, so the return happens
                    // before navigation finishes.
                    OnSessionCompleted();
                    return;
                }

                if (Session.NewSentences.Count == 0)
                {
                    await ShowPracticeAsync();
                    return;
                }

                var cdn = _services.GetRequiredService<CdnService>();
                var vm = new Phases.SpeakingStep1_StudyViewModel(Session.NewSentences, _vadDetector, cdn);
                // The callback's Task is not observable through the Action type. The surrounding
                // try does not cover exceptions from ShowPracticeAsync here.
                vm.Completed = async () =>
                {
                    await vm.CleanupAsync();
                    // Study 완료 → 스텝 2 로 업데이트
                    try
                    {
                        var sid = _session.CurrentStudent.StudentId;
                        // Falls back to unit 1 when the session has since become null.
                        int unitNo = Session?.CurrentUnit ?? 1;
                        await _dataDb.UpdateSpeakingProgressAsync(sid, unitNo, stepNo: 2, subProgress: 0);
                    }
                    catch (System.Exception) { }
                    await ShowPracticeAsync();
                };

                await UpdateHeaderContextAsync(isLearning: true);
                CurrentPhaseViewModel = vm;
                // The view model is made current before InitializeAsync runs, because with no
                // sentences InitializeAsync fires Completed at once.
                await vm.InitializeAsync();
            }
            catch (System.Exception)
            {
                // ShowStudyAsync 실패 — 계속 진행
            }
        }

        private async Task ShowPracticeAsync()
        {
            try
            {
                // Session 이 없으면 Exam 으로 바로 진행
                if (Session == null)
                {
                    // Unlike Study, a missing session skips to Exam, and Exam in turn ends the
                    // session.
                    await ShowExamAsync();
                    return;
                }

                if (Session.NewSentences.Count == 0)
                {
                    await ShowExamAsync();
                    return;
                }

                var cdn2 = _services.GetRequiredService<CdnService>();
                var vm = new Phases.SpeakingStep2_PracticeViewModel(Session.NewSentences, _vadDetector, cdn2);
                vm.Completed = async () =>
                {
                    await vm.CleanupAsync();
                    // Practice 완료 → 스텝 3 으로 업데이트
                    try
                    {
                        var sid = _session.CurrentStudent.StudentId;
                        int unitNo = Session?.CurrentUnit ?? 1;
                        await _dataDb.UpdateSpeakingProgressAsync(sid, unitNo, stepNo: 3, subProgress: 0);
                    }
                    catch (System.Exception) { }
                    await ShowExamAsync();
                };

                await UpdateHeaderContextAsync(isLearning: true);
                CurrentPhaseViewModel = vm;
                await vm.InitializeAsync();
            }
            catch (System.Exception)
            {
                // ShowPracticeAsync 실패
            }
        }

        private async Task ShowExamAsync()
        {
            try
            {
                if (Session == null)
                {
                    OnSessionCompleted();
                    return;
                }
                if (Session.NewSentences.Count == 0)
                {
                    OnSessionCompleted();
                    return;
                }

                var vm = new Phases.SpeakingStep3_ExamViewModel(
                    Session.NewSentences,
                    _audioRecorder,
                    _whisperSpeakingScorer);
                // Results are passed straight to the result screen. Progress is written there and
                // not here.
                vm.Completed = async results =>
                {
                    await vm.CleanupAsync();
                    await ShowExamResultAsync(results);
                };

                await UpdateHeaderContextAsync(isLearning: true);
                CurrentPhaseViewModel = vm;
                await vm.InitializeAsync();
            }
            catch (System.Exception)
            {
                // ShowExamAsync 실패
            }
        }

        private async Task ShowExamResultAsync(System.Collections.Generic.IReadOnlyList<Phases.SpeakingExamResult> results)
        {
            // 점수 계산 (서버) — 실패해도 결과 화면은 표시하고 진행
            int score = 0;
            try
            {
                if (Session != null && _session.CurrentStudent != null)
                {
                    var resp = await _speakingSession.CompleteSessionAsync(
                        _session.CurrentStudent.StudentId,
                        Session,
                        results);
                    score = resp.Score;
                }
            }
            catch (System.Exception)
            {
            }

            // Exam 종료 → 스텝 0 으로 리셋 (다음 단원 또는 반복 준비)
            try
            {
                if (_session.CurrentStudent != null)
                {
                    var sid = _session.CurrentStudent.StudentId;
                    int unitNo = Session?.CurrentUnit ?? 1;
                    // Step 0 marks the unit as finished. On the next entry a unit at step 0 is not
                    // offered a resume.
                    await _dataDb.UpdateSpeakingProgressAsync(sid, unitNo, stepNo: 0, subProgress: 0);
                }
            }
            catch (System.Exception) { }

            await UpdateHeaderContextAsync(isLearning: false);

            var resultVm = new Phases.SpeakingExamResultViewModel(results, score);
            // The Task is discarded. CheckAndAdvanceAsync catches its own errors and falls back to
            // OnSessionCompleted.
            resultVm.CloseRequested = () => { CheckAndAdvanceAsync(); };
            CurrentPhaseViewModel = resultVm;
        }

        // ── 단원 완료 체크 & 자동 진행 ─────────────────────────

        /// <summary>
        /// 현재 단원의 Study/Practice/Exam 세션이 끝난 뒤 호출되어
        /// 범위 내 단원 완료 여부에 따라 시작 화면으로 돌아가거나 학습을 종료한다.
        ///
        /// 판정 절차:
        ///   1. _unitNos 에서 오늘 미완료 단원이 있는지 확인
        ///   2. 미완료 단원 있음 → ShowSessionStartAsync()
        ///   3. 모두 완료됨 → 학습 완료 기록(isRestudy 여부 반영) → OnSessionCompleted()
        ///   4. 오류 발생 → OnSessionCompleted()
        /// </summary>
        private async Task CheckAndAdvanceAsync()
        {
            // Any failure, including a null CurrentStudent, ends the session instead of leaving
            // the result screen stuck.
            try
            {
                int studentId = _session.CurrentStudent.StudentId;

                // unitNos(UnitStart~UnitEnd) 범위 미완료 단원 존재 여부
                int? incompleteUnit = null;
                // Stops at the first unit not completed today. Only whether one exists matters,
                // not which one.
                foreach (var uno in _unitNos)
                {
                    bool done = await _dataDb.IsSpeakingUnitCompletedTodayAsync(studentId, uno);
                    if (!done)
                    {
                        incompleteUnit = uno;
                        break;
                    }
                }

                if (incompleteUnit.HasValue)
                {
                    // 범위 내 아직 미완료 단원이 있으면 시작 화면으로 이동
                    // (해당 단원 이어하기 버튼을 사용자가 직접 선택하도록)
                    await ShowSessionStartAsync();
                    return;
                }

                // 모든 단원 완료 → 학습 완료 기록
                bool isCompleted = !_isRestudy;
                await _dataDb.MarkUnitStudiedAsync(studentId, "SPEAKING", isCompleted, _pace);

                // 완료 처리 후 종료
                OnSessionCompleted();
            }
            catch (System.Exception)
            {
                // CheckAndAdvanceAsync 실패 — 완료 처리로 대체
                OnSessionCompleted();
            }
        }

        // ── 헤더 컨텍스트 ─────────────────────────────────────

        private async Task UpdateHeaderContextAsync(bool isLearning)
        {
            string? courseName = null;
            string? unitTitle = null;

            // UserLoc is checked rather than Session alone, because the unit lookup needs
            // CurrentUnitId.
            if (Session?.UserLoc != null)
            {
                courseName = await _contentDb.GetSpeakingCourseNameByLevelAsync(Session.CurrentLevel);
                var unit = await _contentDb.GetSpeakingUnitByIdAsync(Session.UserLoc.CurrentUnitId);
                unitTitle = unit?.UnitTitle;
            }

            _headerVm.SetContext(courseName, unitTitle, isLearning);
        }

        // ── 세션 완료 ─────────────────────────────────────────

        private async void OnSessionCompleted()
        {
            try
            {
                // Scope 종료 (선택적 예외 처리)
                try
                {
                    if (_scope != null)
                    {
                        await _scope.CompleteAsync();
                        _headerVm.ClearLearningScope();
                        // Cleared only after CompleteAsync succeeds. If that call throws, the
                        // scope stays set.
                        _scope = null;
                    }
                }
                catch (Exception) { }

                // 미전송 결과 동기화 (실패해도 무시)
                try { await _resultSync.SyncWithImmediateRetryAsync(); }
                catch (Exception) { }

                // 셸 화면의 현재 학생 정보 새로고침
                var shellVm = _services.GetRequiredService<AcademyShellViewModel>();
                // The shell is refreshed before navigating so it shows the updated student data.
                await shellVm.RefreshCurrentChildAsync();

                // AcademyShellView 로 이동
                _navigation.Navigate(new AcademyShellView(shellVm));
            }
            catch (Exception)
            {
                // OnSessionCompleted — 네비게이션 실패해도 계속
            }
        }
    }
}

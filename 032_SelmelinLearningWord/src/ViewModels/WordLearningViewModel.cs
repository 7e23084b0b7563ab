/*
 * Runs one student's word-learning session from the unit list through the steps, the exam and the
 * result. InitializeAsync fixes the units for this session, which are either the pace range from
 * the data database or the single extra unit. It then spreads the due review words across those
 * units and opens an intro screen. Choosing a unit loads its session, asks the learning host for a
 * ticket, and enters step 1-1, 1-2, 1-3 or the exam. From there each phase's Completed event opens
 * the next phase, and the result screen loops back through re-practice or records the result and
 * leaves. The shared state is Session, _unitIds, _reviewByUnit and the _store fields, which must
 * be set before each store or host call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.Learning.Word.ViewModels.Phases;
using Selmelin.Learning.Word.Services;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;


namespace Selmelin.Learning.Word.ViewModels
{
    /// <summary>
    /// 단어 학습 ViewModel (Step 1-1 → 1-2 → 1-3 → 시험)
    /// </summary>
    public class WordLearningViewModel : BaseViewModel, ILearningScreen
    {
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
        private readonly ICdnService _cdnService;
        private readonly ContentDatabaseService _contentDb;
        private readonly DataDatabaseService _dataDb;
        private readonly StudentRecordApiClient _records;
        private readonly ILearningHost _host;
        /// <summary>
        /// The store is shared by all units, so Level and SessionType are overwritten for each unit
        /// before it is searched or handed to the host.
        /// </summary>
        private readonly WordResultStore _store;
        private bool _isRestudy;
        /// <summary>
        /// This is the phase StartUnitFlowAsync picked from the ticket, and it decides which Show
        /// method that method calls first.
        /// </summary>
        private WordEntryPhase _entryPhase;
        private BaseViewModel? _currentPhaseViewModel;

        /// <summary>⚡ 엑스트라 학습 대상(학생 메뉴 진입). null=자기 진도.</summary>
        public ExtraUnit? Extra { get; set; }

        // 페이스 = 하루에 나갈 단원 묶음 크기
        private int _pace = 1;
        /// <summary>
        /// The list holds a contiguous range from start to end, or only the extra unit. Its order
        /// sets BundleIndex and the order of the intro roadmap.
        /// </summary>
        private List<int> _unitIds = new();  // 이번 세션에 다루는 단원들 (페이스만큼)

        // 복습 단어를 이번 세션의 유닛들에 나눠 배정
        private Dictionary<int, List<SessionWordItem>> _reviewByUnit = new();

        private string _headerStepText = "";
        public string HeaderStepText
        {
            get => _headerStepText;
            private set => SetProperty(ref _headerStepText, value);
        }

        private string _headerUnitText = "";
        public string HeaderUnitText
        {
            get => _headerUnitText;
            private set => SetProperty(ref _headerUnitText, value);
        }

        /// <summary>
        /// Each read of this property builds a new command. The lambda starts LeaveToDashboardAsync
        /// without awaiting it.
        /// </summary>
        public ICommand GoDashboardCommand => new RelayCommand(() => LeaveToDashboardAsync());
        public ICommand ExitToSessionStartCommand { get; private set; }

        public BaseViewModel? CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set
            {
                // Only a real change disposes the outgoing phase and reports StepLeft to the host.
                // Assigning null therefore stops the phase's audio without showing anything else.
                if (_currentPhaseViewModel != value)
                {
                    (_currentPhaseViewModel as IDisposable)?.Dispose();   // 떠나는 단계의 음성 해제
                    _host.StepLeft();
                }
                SetProperty(ref _currentPhaseViewModel, value);
            }
        }

        /// <summary>
        /// Clearing the phase goes through the setter, so the current phase is disposed and the
        /// host is told the step was left.
        /// </summary>
        public void StopLearning() => CurrentPhaseViewModel = null;

        public WordSession? Session { get; private set; }

        private static readonly string[] StepNames = new[] { "따라 읽기", "보고 쓰기", "안 보고 쓰기", "시험" };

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
            ICdnService cdnService,
            ContentDatabaseService contentDb,
            DataDatabaseService dataDb,
            ILearningHost host,
            WordResultStore store,
            StudentRecordApiClient records)
        {
            _records = records;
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
            _contentDb = contentDb;
            _dataDb = dataDb;
            _host = host;
            _store = store;

            // The current phase is cleared first, so its audio is released before the intro
            // roadmap is rebuilt.
            ExitToSessionStartCommand = new RelayCommand(async () =>
            {
                CurrentPhaseViewModel = null;
                await ShowSessionStartAsync();
            });
        }

        /// <summary>
        /// 초기화
        /// </summary>
        public async Task InitializeAsync()
        {
            // This needs a logged-in student; the null-forgiving access throws if CurrentStudent
            // is null.
            int studentId = _session.CurrentStudent!.StudentId;

            // ★ 엑스트라: DB 진도 대신 지명 1유닛으로 고정 (Session 만들기 전에 _unitIds/_isRestudy 확정)
            if (Extra != null)
            {
                // An extra unit ignores the stored pace and the restudy state and studies only the
                // named unit.
                _pace = 1;
                _isRestudy = false; _unitIds = new List<int> { Extra.UnitNo };
            }
            else
            {
                _pace = await _dataDb.GetUserLocPaceAsync(studentId, "WORD");
                // A stored pace of 0 or less is treated as 1.
                if (_pace < 1) _pace = 1;
                _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WORD");

                // 학습할 진도 단원 범위
                var (start, end) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "WORD");
                // With start 3 and end 5 the list is [3, 4, 5]. When end equals start − 1 the list
                // is empty, and a smaller end makes Enumerable.Range throw.
                _unitIds = Enumerable.Range(start, end - start + 1).ToList();
            }

            // 2. 복습 단어 풀 확보 + 유닛별 분배
            await DistributeReviewWordsAsync(studentId);

            // 3. 세션 시작 화면
            await ShowSessionStartAsync();
        }

        // 복습 분배:
        //   ① 유닛 구분 없이 '지금 복습할 단어'를 한 풀로 읽음
        //   ② '이번에 다루는 유닛들'에 round-robin → 한 유닛에 몰리지 않고 여러 유닛에 고루 배치
        //   ★ 난이도 부스트/랜덤 없음 — 읽어 온 순서를 그대로 따른다.
        private async Task DistributeReviewWordsAsync(int studentId)
        {
            // Every unit gets its own list up front, so units that receive no review words still
            // have an empty entry.
            _reviewByUnit = _unitIds.ToDictionary(uid => uid, _ => new List<SessionWordItem>());

            var all = await _wordSession.LoadAllDueReviewWordsAsync(studentId);
            if (all.Count == 0 || _unitIds.Count == 0)
                return;

            // Round-robin keeps the loaded order. With five words and units [3, 4], unit 3 gets
            // words 0, 2 and 4, and unit 4 gets words 1 and 3.
            for (int i = 0; i < all.Count; i++)
            {
                int uid = _unitIds[i % _unitIds.Count];
                _reviewByUnit[uid].Add(all[i]);
            }
        }

        /// <summary>해당 유닛에 배정된 복습 단어. 없으면 빈 목록.</summary>
        private List<SessionWordItem> GetAssignedReviews(int unitNo)
            => _reviewByUnit.TryGetValue(unitNo, out var l) ? l : new List<SessionWordItem>();

        // 완료 회차: 로컬 최대 회차와 서버 기록(있으면)을 함께 판정
        private async Task<int> DoneInningAsync(int studentId, int level, int unitNo)
        {
            // The local maximum inning and the server's LastInning both feed InningRule.Done. The
            // server value is passed as null when the server has no record for the unit.
            int local = await _dataDb.GetWordUnitMaxInningAsync(studentId, level, unitNo);
            var (found, rec) = await _records.GetUnitAsync(studentId, "WORD", level, unitNo);
            return InningRule.Done(found ? rec.LastInning : (int?)null, local);
        }

        /// <summary>
        /// 세션 시작 화면 표시 (유닛별 로드맵)
        /// </summary>
        private async Task ShowSessionStartAsync()
        {
            int studentId = _session.CurrentStudent!.StudentId;
            var units = new List<WordIntroUnit>();
            int level = 0;
            // Units load one after another. level ends as the last unit's level, and that value
            // feeds the header grade below.
            foreach (int uid in _unitIds)
            {
                var unitSession = await _wordSession.LoadUnitSessionAsync(studentId, uid, GetAssignedReviews(uid), Extra);
                var loc = unitSession.UserLoc;
                level = loc.CurrentLevel;

                var unit = await _contentDb.GetWordUnitAsync(loc.CurrentLevel, uid);
                var todayRes = await _dataDb.GetTodayWordResultAsync(studentId, loc.CurrentLevel, uid);  // 오늘 결과
                // A stored result for today, whatever its score, marks the unit as done today.
                bool doneToday = todayRes != null;
                int done = await DoneInningAsync(studentId, loc.CurrentLevel, uid);

                // ★ 이어하기 판정: 스토어를 이 유닛으로 맞춘 뒤 미완료 행 탐색.
                _store.Level = loc.CurrentLevel; _store.SessionType = unitSession.SessionType;
                var incomplete = await _store.FindIncompleteAsync(studentId, uid);
                var st = IntroUnitRule.StateOf(done, incomplete != null, doneToday);

                // The title falls back to the extra's title when the content database has no unit
                // row. The resume step is 0 when there is no incomplete row.
                units.Add(new WordIntroUnit(uid, unit?.UnitTitle ?? Extra?.UnitTitle,
                    st, incomplete?.LastStepNo ?? 0));
            }
            var vm = _services.GetRequiredService<WordIntroViewModel>();
            // The callback returns the Task of StartUnitFlowAsync, so the intro view receives that
            // task rather than an async void call.
            vm.SetUnits(units, (uid) => StartUnitFlowAsync(uid));  // ★ fire-and-forget 함수 대입(async→void 아님)
            HeaderUnitText = StudentHeaderText.CourseUnits(StudentHeaderText.Grade(level), _unitIds);
            HeaderStepText = "";
            await UpdateHeaderContextAsync(isLearning: false);   // 소개 화면 = 과목·Unit 헤더
            // The intro view is assigned last, so the previous phase is disposed only after the
            // roadmap is fully built.
            CurrentPhaseViewModel = vm;
        }

        /// <summary>
        /// 유닛 하나의 학습 흐름(Step 1-1→1-2→1-3→시험→결과)을 시작. 소개 화면에서 선택된 유닛으로.
        /// </summary>
        private async Task StartUnitFlowAsync(int unitId)
        {
            // Unlike InitializeAsync, a missing student falls back to id 0 here instead of
            // throwing.
            int studentId = _session.CurrentStudent?.StudentId ?? 0;
            Session = await _wordSession.LoadUnitSessionAsync(studentId, unitId, GetAssignedReviews(unitId), Extra);
            var loc = Session.UserLoc;
            int unitNo = Session.CurrentUnitNo;

            // 공용 호스트 = 이어하기/멱등/복원의 단일 본체.
            // 스토어는 모듈별로 차이(레벨/SessionType 저장) → 호출부에서 설정 후 전달.
            _store.Level = loc.CurrentLevel; _store.SessionType = Session.SessionType; _store.NewWordCount = Session.NewWords.Count;
            var ticket = await _host.StartAsync(_store, new LearningSlot
            {
                Module = "WORD",
                Level = loc.CurrentLevel,
                UnitNo = unitNo,
                BundleIndex = _unitIds.IndexOf(unitNo) + 1,
                BundleCount = _unitIds.Count,
                IsExtra = Extra != null,
                ExtraId = Extra?.ExtraId ?? 0L,
            });
            // A null ticket means the unit cannot start, so the intro roadmap is shown again.
            if (ticket == null) { await ShowSessionStartAsync(); return; }

            // For an extra, the restudy flag comes from the ticket instead of the loaded session.
            if (Extra != null) Session.IsRestudy = ticket.IsRestudy;   // 엑스트라 = 다시풀기(진도 무사용)

            // 진입 단계(이어하기면 마지막 완료 단계의 다음, 신규면 회차로 1-1/1-3)
            _entryPhase = ticket.IsResume
                ? (ticket.LastStepNo switch
                   {
                       1 => WordEntryPhase.Step1_2,
                       2 => WordEntryPhase.Step1_3,
                       < 3 => WordEntryPhase.Step1_1,
                       _ => WordEntryPhase.Exam,      // 시험 중 이탈 → 시험부터
                   })
                : (ticket.Inning >= 2 ? WordEntryPhase.Step1_3 : WordEntryPhase.Step1_1);
            // The session keeps the host's result id, so later steps and completion refer to the
            // same row.
            Session.ResultId = ticket.ResultId;

            // The entry phase was chosen above. On resume, LastStepNo 1 leads to 1-2, 2 to 1-3, 0
            // or less to 1-1, and 3 or more to the exam. A new start with inning 2 or higher skips
            // straight to 1-3.
            switch (_entryPhase)
            {
                case WordEntryPhase.Step1_1: await ShowStep1_1ReadAsync(); break;
                case WordEntryPhase.Step1_2: await ShowStep1_2WriteAsync(); break;
                case WordEntryPhase.Step1_3: await ShowStep1_3RecallAsync(); break;
                case WordEntryPhase.Exam: await ShowExamAsync(); break;
            }
        }

        /// <summary>
        /// 연습용 단어 목록: 조립 모드 ON이면 조립 견본 단어, 견본이 없거나 OFF면 이번 유닛 새 단어.
        /// Step 1-1/1-2 가 같은 단어를 쓴다.
        /// ★ NoAudioDemo 일 때는 첫 단어의 오디오 URL 을 비워 TTS 폴백을 쓰게 한다.
        /// </summary>
        private async Task<List<SessionWordItem>> GetPracticeWordsAsync()
        {
            var words = await GetPracticeWordsCoreAsync();
            // The first word is replaced only when NoAudioDemo is on and there is at least one
            // word; otherwise the list comes back unchanged.
            if (!WordModule.NoAudioDemo || words.Count == 0)
                return words;

            var first = words[0];
            var c = first.Content;
            // A new item is built instead of changing the original, so the shared word content
            // keeps its AudioUrl. Only this copy has a null URL.
            var build = new SessionWordItem
            {
                Status = first.Status,
                IsNew = first.IsNew,
                Content = new WordItem
                {
                    WordId = c.WordId,
                    UnitId = c.UnitId,
                    Word = c.Word,
                    Meaning = c.Meaning,
                    PartOfSpeech = c.PartOfSpeech,
                    AudioUrl = null,
                    ImageUrl = c.ImageUrl,
                    VideoUrl = c.VideoUrl,
                    EtymologySplit = c.EtymologySplit,
                    EtymologyHints = c.EtymologyHints,
                    SyllableSplit = c.SyllableSplit,
                    BuildBody = c.BuildBody,
                    BuildBodyGloss = c.BuildBodyGloss,
                    BuildParts = c.BuildParts,
                },
            };
            // For [A, B, C] the result is [A′, B, C], where A′ is the copy of A without audio.
            return words.Skip(1).Prepend(build).ToList();
        }

        private async Task<List<SessionWordItem>> GetPracticeWordsCoreAsync()
        {
            // With BuildDemo off, the practice words are the unit's new words.
            if (!WordModule.BuildDemo)
                return Session!.NewWords;
            try
            {
                // An empty build list or a thrown exception both fall back to the unit's new
                // words; the exception is only logged.
                var build = await _contentDb.GetBuildWordsAsync();
                if (build.Count > 0)
                    return build.Select(w => new SessionWordItem
                    {
                        Content = w,
                        Status = null,
                        IsNew = true
                    }).ToList();
            }
            catch (Exception ex) { AppLog.Warn("[Word] 조립 견본 단어 읽기 실패 — 유닛 단어로", ex); }
            return Session!.NewWords;
        }

        /// <summary>
        /// Step 1-1: 오늘 단원 주요 단어를 듣고 따라 읽기
        /// </summary>
        private async Task ShowStep1_1ReadAsync()
        {
            // Steps 1-1 and 1-2 each call GetPracticeWordsAsync, so each one gets a freshly built
            // list.
            var words = await GetPracticeWordsAsync();
            var vm = new WordStep1_1ReadViewModel(
                words,
                _audioCache,
                _audioPlayer,
                _soundEffects,
                _recorder,
                _scorer,
                _cdnService);

            // A skip goes to the same handler as completion, so step 1 is still reported done and
            // the flow moves on to 1-2.
            vm.Completed += () => OnStep1_1CompletedAsync();
            vm.SkipRequested += () => OnStep1_1CompletedAsync();

            // The view is initialized before it becomes the current phase, so the screen never
            // shows a half-loaded step.
            await vm.InitializeAsync();

            HeaderStepText = StudentHeaderText.Step("1-1", StepNames[0]);
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;

            // The step is reported to the host only after the view is shown; each step uses its
            // own key string.
            _host.StepShown("step1_1");
        }

        /// <summary>
        /// Step 1-2: 오늘 단원 주요 단어 보고 쓰기
        /// </summary>
        private async Task ShowStep1_2WriteAsync()
        {
            var words = await GetPracticeWordsAsync();
            var vm = new WordStep1_2WriteViewModel(
                words,
                _audioCache,
                _audioPlayer,
                _soundEffects,
                _cdnService);

            vm.Completed += () => OnStep1_2CompletedAsync();

            await vm.InitializeAsync();

            HeaderStepText = StudentHeaderText.Step("1-2", StepNames[1]);
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;

            _host.StepShown("step1_2");
        }

        /// <summary>
        /// Step 1-3: 오늘 단원 주요 단어 안 보고 쓰기
        /// </summary>
        private async Task ShowStep1_3RecallAsync()
        {
            // Step 1-3 always uses the session's new words, ignoring the build and no-audio demo
            // word lists.
            var vm = new WordStep1_3RecallViewModel(
                Session!.NewWords,
                _audioCache,
                _audioPlayer,
                _soundEffects,
                "안 보고 쓰기");

            vm.Completed += () => OnStep1_3CompletedAsync();

            await vm.InitializeAsync();

            HeaderStepText = StudentHeaderText.Step("1-3", StepNames[2]);
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;

            _host.StepShown("step1_3");
        }

        /// <summary>
        /// Step 1-1 완료 → Step 1-2로
        /// </summary>
        private async Task OnStep1_1CompletedAsync()
        {
            // The number passed to StepDoneAsync is the step that finished. That value is what a
            // later resume reads as LastStepNo to choose the next phase.
            await _host.StepDoneAsync(1);
            await ShowStep1_2WriteAsync();
        }

        /// <summary>
        /// Step 1-2 완료 → Step 1-3으로
        /// </summary>
        private async Task OnStep1_2CompletedAsync()
        {
            await _host.StepDoneAsync(2);
            await ShowStep1_3RecallAsync();
        }

        /// <summary>
        /// Step 1-3 완료 → 시험으로
        /// </summary>
        private async Task OnStep1_3CompletedAsync()
        {
            await _host.StepDoneAsync(3);
            await ShowExamAsync();
        }

        /// <summary>
        /// 시험 화면 표시
        /// </summary>
        private async Task ShowExamAsync()
        {
            // The exam view gets the whole session and the word session service. Unlike the
            // practice steps, it is not initialized here before being shown.
            var vm = new WordExamViewModel(
                Session!,
                _wordSession,
                _audioCache,
                _audioPlayer,
                _soundEffects,
                showTimer: true);

            // Finishing the exam always leads to the result screen, on the first round and on
            // every retry.
            vm.Completed += () => ShowResultAsync();

            HeaderStepText = StudentHeaderText.Step("2", StepNames[3]);
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;

            _host.StepShown("exam");
        }

        /// <summary>
        /// 결과 화면 표시 + 틀린 단어 확인 후 선택지 연결
        /// </summary>
        private async Task ShowResultAsync()
        {
            // The round's score is committed before the result view reads the session.
            Session!.CommitRoundScore();

            // The result view leads three ways: re-practice the wrong words, finish to the
            // dashboard, or finish and open the points screen. Both finishing paths record the
            // result first.
            var vm = new WordResultViewModel(Session);

            // 선택지 1: 틀린 단어 다시 쓰기 → 이후 다시 시험
            vm.RePracticeRequested += () => ShowRePracticeAsync();

            // 완료 → 결과 기록 후 대시보드로
            vm.Completed += () => OnSessionCompleted();

            // 포인트 상세 → 결과 기록 후 포인트 화면으로
            vm.PointsRequested += () => OnSessionCompleted(thenPoints: true);

            HeaderStepText = "결과";
            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;

            _host.StepShown("result");
        }

        // 틀린 단어 다시 쓰기: 틀린 단어들로 쓰기 화면을 띄우고, 끝나면 다시 시험으로.
        private async Task ShowRePracticeAsync()
        {
            // The wrong words are copied into a new list, which the recall view then owns.
            var vm = new WordStep1_3RecallViewModel(
                new System.Collections.Generic.List<SessionWordItem>(Session!.WrongWords),
                _audioCache,
                _audioPlayer,
                _soundEffects,
                "틀린 단어 쓰기")
            {
                ProgressStep = 4   // 진행바 4단계 표시
            };

            // Finishing re-practice goes back to the exam, not to the result screen.
            vm.Completed += () => OnRePracticeCompletedAsync();

            await vm.InitializeAsync();

            HeaderStepText = StudentHeaderText.Step("1-3", "틀린 단어 쓰기");
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;

            _host.StepShown("repractice");
        }

        /// <summary>
        /// Re-practice 완료 → 다시 시험으로
        /// </summary>
        private async Task OnRePracticeCompletedAsync()
        {
            // The round counter advances before the exam is shown again. In this class this is the
            // only place ExamRound changes.
            Session!.ExamRound++;
            await ShowExamAsync();
        }

        /// <summary>
        /// 헤더 2줄(과목+단원) 갱신 — 학습/시험 단계는 학습 카드, 그 외는 헤더 텍스트
        /// </summary>
        private async Task UpdateHeaderContextAsync(bool isLearning)
        {
            // The learning flag is set even when no session exists yet, as on the first intro
            // screen.
            _host.SetLearning(isLearning);
            // Before any unit is started, Session is null and the header context is cleared.
            if (Session?.UserLoc == null) { _host.SetHeaderContext(null, null); return; }
            var loc = Session.UserLoc;
            // On restudy the displayed unit steps back by the pace, floored at 1. CurrentUnit 7
            // with pace 2 shows unit 5, and CurrentUnit 2 with pace 3 shows unit 1.
            int displayUnit = Extra != null
                ? Session.CurrentUnitNo                               // ★ 엑스트라: 지명 유닛 자체
                : (Session.IsRestudy ? Math.Max(1, loc.CurrentUnit - Session.Pace) : loc.CurrentUnit);

            string? courseName = await _contentDb.GetWordCourseNameAsync(loc.CurrentLevel);
            var unit = await _contentDb.GetWordUnitAsync(loc.CurrentLevel, displayUnit);
            _host.SetHeaderContext(courseName, unit?.UnitTitle);
            // The unit header is rewritten only for learning steps; the intro and result screens
            // keep the text set elsewhere.
            if (isLearning && Session != null)   // 과목명 Unit N
                HeaderUnitText = StudentHeaderText.CourseUnit(StudentHeaderText.Grade(loc.CurrentLevel), Session.CurrentUnitNo);
        }

        /// <summary>
        /// "대시보드로" 버튼 → 모든 재생 음성 해제 후 대시보드로
        /// </summary>
        private async Task LeaveToDashboardAsync()
        {
            // The phase is cleared before navigating, so no step audio keeps playing on the
            // dashboard.
            CurrentPhaseViewModel = null;   // 현재 단계 음성 해제(대시보드에 잔향 금지)
            await _host.GoDashboardAsync();
        }

        /// <summary>
        /// 결과 화면 → 결과 기록 후 대시보드(또는 포인트 화면)로 복귀
        /// </summary>
        private async void OnSessionCompleted(bool thenPoints = false)
        {
            // This handler is async void and nothing awaits it, so every exception is caught and
            // logged here.
            try
            {
                // Reading StudentId throws when Session or UserLoc is null. The outer catch then
                // logs it, and nothing is recorded or navigated.
                _ = Session!.UserLoc.StudentId;   // 위치 정보가 없으면 여기서 중단

                // The store is pointed at the finished session and its location before
                // CompleteAsync, which takes the store's data.
                _store.Current = Session;
                _store.Loc = Session.UserLoc;
                // The returned request id is used only when the points screen is requested.
                long reqId = await _host.CompleteAsync(new ResultBody
                {
                    Score = Session.ScoreFinal,
                    CorrectCount = Session.FinalNewCorrectCount,
                    SentenceCount = Session.NewWordCount,
                }, deferSync: false);

                // The exam is disposed only after the result is recorded, so a failed
                // CompleteAsync leaves the result screen in place.
                CurrentPhaseViewModel = null;   // 시험 음성 해제 후
                try
                {
                    // A navigation failure is logged on its own, after the result has already been
                    // recorded.
                    if (thenPoints) { await _host.GoPointsAsync(reqId); }
                    else { await _host.GoDashboardAsync(); }
                }
                catch (Exception ex) { AppLog.Warn("[Word] 대시보드 복귀 실패", ex); }
            }
            catch (Exception ex) { AppLog.Warn("[ERROR] OnSessionCompleted 실패", ex); }
        }

        /// <summary>
        /// The entry phases follow the step order: 1-1, 1-2, 1-3, then the exam.
        /// </summary>
        private enum WordEntryPhase
        {
            Step1_1 = 0,
            Step1_2 = 1,
            Step1_3 = 2,
            Exam = 3,
        }
    }
}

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
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;
using Selmelin.WPF.Academy.Views.Academy;
using Selmelin.WPF.Common.Helpers.Parsers;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing
{
    /// <summary>
    /// Writing 학습 흐름 조합 ViewModel
    /// Step1(어휘) → Step2(영상) → Step3(문장연습) → Step4(시험) → Step5(결과) → Step6(패턴) → 교습소 복귀
    /// + 재진입: 저장된 Step 으로 바로 진입
    /// </summary>
    public class WritingLearningViewModel : BaseViewModel
    {
        #region 의존성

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
        /// 공유 헤더 (Shell이 바인딩). 강좌명/강명은 이 VM 이 SetContext 로 주입.
        /// </summary>
        public AppHeaderViewModel HeaderVm => _headerVm;

        private LearningSessionScope _scope;

        /// <summary>
        /// 현재 표시할 단계 VM — Shell 이 이 값을 바인딩해 ContentControl에 렌더한다.
        /// 단계가 바뀌면 화면을 닫지 않고 이 슬롯만 교체한다.
        /// </summary>
        private BaseViewModel _currentPhaseViewModel;
        public BaseViewModel CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set => SetProperty(ref _currentPhaseViewModel, value);
        }

        #endregion

        #region 상태

        /// <summary>현재 세션(유닛) ID</summary>
        public int CurrentUnitId { get; private set; }

        /// <summary>현재 세션 courseId (헤더 표시용)</summary>
        public int CurrentCourseId { get; private set; }

        /// <summary>현재 유닛</summary>
        public WritingUnit CurrentUnit { get; private set; }

        /// <summary>현재 유닛 단어 목록</summary>
        public List<WritingWordItem> CurrentWords { get; private set; } = new();

        /// <summary>현재 유닛 단어 이미지 CDN 서명 URL 캐시 (wordNo → url)</summary>
        public Dictionary<int, string> WordImageUrls { get; private set; } = new();

        /// <summary>학습 진도 속도</summary>
        private int _pace = 1;

        /// <summary>오늘 이미 학습 기록이 있는지 (복습 여부)</summary>
        private bool _isRestudy;

        /// <summary>오늘 학습 대상 unitId 리스트 (NextSeq 범위)</summary>
        private List<int> _unitIds = new();

        /// <summary>
        /// Step6 에서 사용한 패턴 캐시. Step6 종합 결과 화면에 결과와 함께 넘긴다.
        /// </summary>
        private List<WritingPatternSpeaking> _step6Patterns = new();

        #endregion

        #region 생성자

        public WritingLearningViewModel(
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

        #endregion

        #region 초기화

        /// <summary>
        /// 초기화 (유닛 학습 시작 또는 재개). pace(진도 속도)를 읽고 오늘 학습할 유닛 범위 계산.
        /// </summary>
        public async Task InitializeAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            _pace = await _dataDb.GetUserLocPaceAsync(studentId, "WRITING");
            _isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "WRITING");
            (int startUnit, int endUnit) = await _dataDb.GetUnitRangeToStudyAsync(studentId, "WRITING");

            // Builds an inclusive unit range. For example, a start of 3 and an end of 5 gives [3,
            // 4, 5]. If the end is two or more below the start, the count is negative and
            // Enumerable.Range throws.
            _unitIds = Enumerable.Range(startUnit, endUnit - startUnit + 1).ToList();

            // 유닛 재개 지점.
            // Step 해석: 1 이하=강 선택 화면, 2=Step2 영상, 3=Step3 문장연습(중간부터), 4=Step4 시험, 5=Step5 결과 복습, 6=Step6 패턴.
            var (currentUnitNo, currentStep, currentWordNo) = await _dataDb.GetWritingProgressAsync(studentId);

            // Indexing [0] throws when the range is empty, so at least one unit must be scheduled
            // for today. The first unit is the default until a saved step says otherwise.
            CurrentUnitId = _unitIds[0];

            // A step of 0 or 1 means there is nothing to resume, so the student picks a unit. The
            // saved unit and word numbers are ignored on this path.
            if (currentStep <= 1)
            {
                // 새로 시작할 때는 유닛 선택 화면(WritingSessionStartView)을 먼저 보여준다.
                // 학생이 원하는 순서로 유닛을 선택해 학습을 시작한다.
                await ShowSessionStartAsync();
                return;
            }

            // 진행 중인 유닛 재개 (Step2~6)
            CurrentUnitId = currentUnitNo;

            // The unit and its words must be loaded before the header, the image prefetch or any
            // step view model can use them.
            await LoadCurrentUnitContextAsync();
            // A unit that is missing or has no words cannot be studied, so the whole session ends
            // and the app returns to the academy home screen.
            if (CurrentUnit == null || CurrentWords.Count == 0)
            {
                OnSessionCompleted();
                return;
            }

            // 단어 이미지 CDN URL 프리패치
            await PrefetchWordImageUrlsAsync();

            // The learning scope is started inside JumpToStepAsync, so the session begins only
            // after the resumed unit has loaded successfully.
            await JumpToStepAsync(currentStep, currentWordNo);
        }

        /// <summary>
        /// CurrentUnitId 기반으로 unit + 단어 목록 로드
        /// </summary>
        private async Task LoadCurrentUnitContextAsync()
        {
            CurrentUnit = await _contentDb.GetWritingUnitByIdAsync(CurrentUnitId);
            if (CurrentUnit == null)
            {
                return;
            }
            CurrentCourseId = CurrentUnit.CourseId;
            CurrentWords = await _contentDb.GetWritingWordsByUnitIdAsync(CurrentUnitId);
        }

        /// <summary>
        /// 세션 진입 안내. 오늘 학습할 강 목록(완료 여부 포함)을 보여주고
        /// 각 강 카드의 "시작하기" 버튼으로 학습을 시작하는 화면.
        /// </summary>
        private async Task ShowSessionStartAsync()
        {
            // Completion is queried one unit at a time, in _unitIds order. The flags list must
            // stay index-aligned with _unitIds for the start screen.
            int studentId = _session.CurrentStudent.StudentId;
            List<bool> completedFlags = new();
            foreach (int unitId in _unitIds)
            {
                bool done = await _dataDb.IsWritingUnitCompletedTodayAsync(studentId, unitId);
                completedFlags.Add(done);
            }

            WritingSessionStartViewModel startVm = new WritingSessionStartViewModel();
            await startVm.InitializeAsync(_unitIds, completedFlags, _contentDb);

            // 각 강 카드 "시작하기" 버튼이 누르는 콜백 — 선택한 강으로 즉시 진입
            foreach (WritingUnitStartItem item in startVm.UnitItems)
            {
                int capturedUnitId = item.UnitId;
                // Each card captures its own unit id, so pressing a card starts that unit rather
                // than the last one in the loop.
                item.OnStartRequested = () => StartUnitFlowAsync(capturedUnitId);
            }

            // The start screen has no selected unit yet, so the header shows the first unit of
            // today's range. If that unit is missing, CurrentUnit is null and the header gets no
            // title.
            CurrentUnitId = _unitIds[0];
            await LoadCurrentUnitContextAsync();
            await UpdateHeaderContextAsync(false);
            CurrentPhaseViewModel = startVm;
        }

        /// <summary>
        /// 세션 시작 화면의 강 카드에서 "시작하기" 버튼이 호출.
        /// 선택한 강(unitId)으로 컨텍스트를 바꾸고 Step1 어휘부터 시작한다.
        /// 같은 VM 인스턴스가 화면 전체를 담당하므로 InitializeAsync를 다시 돌리지 않음.
        /// </summary>
        private async Task StartUnitFlowAsync(int unitId)
        {
            CurrentUnitId = unitId;

            // 학습 진입 — 학습세션 시작 (최초 1회만; 이후 강 교체는 같은 세션 유지).
            if (_scope == null)
            {
                // The scope is created even when there is no student id. Because it is then
                // non-null, a later unit or step never retries StartAsync for this view model.
                _scope = new LearningSessionScope(_sessionClient, null);
                int stuId = _session.CurrentStudent?.StudentId ?? 0;
                if (stuId > 0)
                {
                    // The server session is started only once per view model. Switching to another
                    // unit from the start screen stays in the same session.
                    await _scope.StartAsync(_academyContext.Code, stuId, "WRITING");
                    _headerVm.RegisterLearningScope(_scope, null);
                }
            }

            await LoadCurrentUnitContextAsync();
            if (CurrentUnit == null || CurrentWords.Count == 0)
            {
                OnSessionCompleted();
                return;
            }
            await PrefetchWordImageUrlsAsync();

            // 선택한 강으로 Step1 어휘로 진입
            await ShowStep1VocaAsync();
        }

        /// <summary>
        /// DB의 Step 값에 따라 해당 Step으로 직접 진입
        /// Step 2=영상, 3=문장연습(중간), 4=시험, 5=결과 복습, 6=패턴, 그 외=어휘
        /// </summary>
        private async Task JumpToStepAsync(int currentStep, int currentWordNo)
        {
            // 학습 진입 — 학습세션 시작
            if (_scope == null)
            {
                // This is the same one-time scope start as in StartUnitFlowAsync, used on the
                // resume path so a resumed step still belongs to a learning session.
                _scope = new LearningSessionScope(_sessionClient, null);
                int stuId = _session.CurrentStudent?.StudentId ?? 0;
                if (stuId > 0)
                {
                    await _scope.StartAsync(_academyContext.Code, stuId, "WRITING");
                    _headerVm.RegisterLearningScope(_scope, null);
                }
            }

            // The saved step number maps to a screen. Any value outside 2 to 6 falls back to
            // vocabulary. Only Step3 uses the saved word number.
            switch (currentStep)
            {
                case 2:
                    await ShowStep2VideoAsync();
                    break;
                case 3:
                    await ShowStep3PracticeFromAsync(currentWordNo);
                    break;
                case 4:
                    // Step4 이탈 상태면 시험부터 재시작
                    await ShowStep4TestAsync();
                    break;
                case 5:
                    await ShowStep5ResultFromReentryAsync();
                    break;
                case 6:
                    await ShowStep6PatternAsync();
                    break;
                default:
                    await ShowStep1VocaAsync();
                    break;
            }
        }

        /// <summary>
        /// Signs every word image URL in parallel. Words with a blank Img get no entry, so lookups
        /// by WordNo must allow a missing key.
        /// </summary>
        private async Task PrefetchWordImageUrlsAsync()
        {
            // 각 단어 이미지 URL 서명 호출 (병렬)
            var tasks = CurrentWords
                .Where(w => !string.IsNullOrWhiteSpace(w.Img))
                .Select(async w =>
                {
                    // There is no try here. A single failed signing call faults Task.WhenAll and
                    // the exception propagates to the caller.
                    string url = await _cdn.GetSignedUrlAsync(w.Img);
                    return (w.WordNo, Url: url);
                })
                .ToList();

            (int WordNo, string Url)[] results = await Task.WhenAll(tasks);
            // A null URL is stored as an empty string. Two words sharing a WordNo would make
            // ToDictionary throw.
            WordImageUrls = results.ToDictionary(r => r.WordNo, r => r.Url ?? "");
        }

        /// <summary>
        /// Step3 에서 쓰는 데이터를 강 진입 시 한 번에 모은다.
        /// 문장, 문장별 오답, 문장에 나온 단어의 모듈 경로/모듈 오답, 코멘트 마스터와 그 mp3 서명 URL,
        /// 유닛 이미지 URL 을 일괄 로딩해 문장 교체 시 대기를 없앤다.
        /// 코멘트 mp3 는 오디오 캐시에 미리 받아 둔다.
        /// </summary>
        private async Task<WritingStep3DataBundle> PrefetchStep3DataAsync()
        {
            List<WritingSentenceLine> sentenceLines = await _contentDb
                .GetWritingSentencesByUnitAsync(CurrentUnitId, "STUDY");

            List<WritingLineWrongWord> lineWrongRows = await _contentDb
                .GetLineWrongWordsByUnitAsync(CurrentUnitId, "STUDY");
            // Wrong-answer rows are grouped by sentence. Sentences with no rows get no key at all,
            // not an empty list.
            var lineWrongBySentence = lineWrongRows
                .GroupBy(r => r.SentenceId)
                .ToDictionary(g => g.Key, g => g.ToList());

            /*****************************************************************
             * 영어 토큰 중 WORD 타입( 구두점/공백 제외 실제 단어 )만 중복 제거해서 뽑음.
             * 아래 경로/오답단어 일괄조회가 이 단어목록으로 도니까 구두점을 넣으면 시간낭비라 제외한다.
             *****************************************************************/
            HashSet<string> wordsInSentences = new(StringComparer.Ordinal);
            foreach (WritingSentenceLine line in sentenceLines)
            {
                foreach (EngToken token in EngTextParser.Parse(line.EngText))
                {
                    if (token.Type == EngTokenType.Word)
                    {
                        wordsInSentences.Add(token.Text);
                    }
                }
            }

            Dictionary<string, List<WritingModuleWord>> modulePathsByWord = new();
            Dictionary<string, List<WritingModuleWrongWord>> moduleWrongByWord = new();
            // Each distinct word costs two sequential database queries. For example, 12 distinct
            // words means 24 awaited calls before Step3 can open.
            foreach (string word in wordsInSentences)
            {
                List<WritingModuleWord> rows = await _contentDb.GetWritingModulePathsAsync(word);
                // Every word gets a key, even if the query returns no rows.
                modulePathsByWord[word] = rows;

                List<WritingModuleWrongWord> wrongRows = await _contentDb.GetModuleWrongWordsByWordAsync(word);
                moduleWrongByWord[word] = wrongRows;
            }

            // 코멘트 마스터 mp3 URL까지 서명 받아 캐시.
            HashSet<string> commentCodes = new(StringComparer.Ordinal);
            foreach (WritingLineWrongWord r in lineWrongRows)
            {
                // Comment codes from sentence rows and module rows are merged into one set, so
                // each master is fetched and signed once.
                commentCodes.Add(r.CommentCode);
            }
            foreach (var kv in moduleWrongByWord)
            {
                foreach (WritingModuleWrongWord wr in kv.Value)
                {
                    commentCodes.Add(wr.CommentCode);
                }
            }

            List<WritingCommentMaster> masters = await _contentDb
                .GetWritingCommentMastersByCodesAsync(commentCodes.ToList());
            // ToDictionary throws if the masters contain a duplicate CommentCode.
            Dictionary<string, WritingCommentMaster> mastersByCode =
                masters.ToDictionary(m => m.CommentCode, m => m);

            string? unitImageUrl = null;
            // A unit image is optional. A signing failure leaves the URL null, and the step still
            // opens without the image.
            if (CurrentUnit != null && !string.IsNullOrWhiteSpace(CurrentUnit.Img))
            {
                try
                {
                    unitImageUrl = await _cdn.GetSignedUrlAsync(CurrentUnit.Img);
                }
                catch (Exception)
                {
                    // failure-tolerant
                }
            }

            Dictionary<string, string> mp3UrlsByCode = new();
            List<Task> preloadTasks = new();

            foreach (WritingCommentMaster m in masters)
            {
                if (!string.IsNullOrWhiteSpace(m.Mp3FileName))
                {
                    try
                    {
                        // URLs are signed one at a time, but the downloads run in parallel in
                        // preloadTasks. A failed signing call skips only that comment's audio.
                        string url = await _cdn.GetSignedUrlAsync(m.Mp3FileName);
                        if (!string.IsNullOrEmpty(url))
                        {
                            // Only comments with a usable URL get an entry, so playback code must
                            // allow a missing code.
                            mp3UrlsByCode[m.CommentCode] = url;
                            // 오디오 로딩 지연을 없애기 위해 미리 캐시에 다운로드해 둠
                            preloadTasks.Add(_audioCache.PreloadAsync(url));
                        }
                    }
                    catch (Exception)
                    {
                        // failure-tolerant
                    }
                }
            }

            // 코멘트 mp3 미리 다운로드 대기
            if (preloadTasks.Count > 0)
            {
                // Preload tasks are outside the try blocks, so a failed download faults this await
                // and Step3 does not open.
                await Task.WhenAll(preloadTasks);
            }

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

        #endregion

        #region Step 진입

        /// <summary>Step1: 어휘</summary>
        private async Task ShowStep1VocaAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            WritingStep1_VocaViewModel vm = new WritingStep1_VocaViewModel(
                CurrentWords, CurrentUnit, studentId, _dataDb, WordImageUrls);
            // The step signals completion through this callback, and this class advances to the
            // next step.
            vm.OnNextRequested = () => OnStep1Completed();

            await vm.InitializeAsync();

            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step1 완료 콜백</summary>
        private async void OnStep1Completed()
        {
            try
            {
                await ShowStep2VideoAsync();
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>Step2: 영상</summary>
        private async Task ShowStep2VideoAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            WritingStep2_VideoViewModel vm = new WritingStep2_VideoViewModel(CurrentUnit, studentId, _dataDb, _cdn);
            vm.OnNextRequested = () => OnStep2Completed();

            await vm.InitializeAsync();

            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step2 완료 콜백</summary>
        private async void OnStep2Completed()
        {
            try
            {
                await ShowStep3PracticeAsync();
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>Step3: 문장 연습 (지정한 문제부터 재개)</summary>
        private async Task ShowStep3PracticeFromAsync(int startQueNo)
        {
            // This is the resume path. It loads the same bundle as a fresh start but begins at the
            // saved question.
            WritingStep3DataBundle bundle = await PrefetchStep3DataAsync();

            // A unit without STUDY sentences has nothing to practise, so the session ends instead
            // of showing an empty step.
            if (bundle.SentenceLines.Count == 0)
            {
                OnSessionCompleted();
                return;
            }

            int studentId = _session.CurrentStudent.StudentId;

            WritingStep3_PracticeViewModel vm = new WritingStep3_PracticeViewModel(
                CurrentUnit, studentId, _dataDb,
                _audioPlayer, _audioCache, bundle);
            vm.OnNextRequested = () => OnStep3Completed();

            // Resumes at the question saved in progress. Its meaning is defined by the Step3 view
            // model.
            await vm.InitializeAsync(startQueNo);

            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step3: 문장 연습</summary>
        private async Task ShowStep3PracticeAsync()
        {
            // ★ Step3 진입 시 필요한 문장 데이터를 모두 확보해둔다.
            // 1) 해당 강의 문장 로딩
            // 2) 각 문장 영어에서 단어 토큰 추출하여 모듈 경로 로딩
            // 3) 해당 단어에 연결된 모듈단어오답 리스트 확보
            // 4) 코멘트 마스터(mp3) 확보
            // → 네트워크/DB 지연이 발생해도 페이즈 진입 대기가 아닌 진입 전 대기로만 보이게 조치
            WritingStep3DataBundle bundle = await PrefetchStep3DataAsync();

            if (bundle.SentenceLines.Count == 0)
            {
                OnSessionCompleted();
                return;
            }

            int studentId = _session.CurrentStudent.StudentId;

            WritingStep3_PracticeViewModel vm = new WritingStep3_PracticeViewModel(
                CurrentUnit, studentId, _dataDb,
                _audioPlayer, _audioCache, bundle);
            vm.OnNextRequested = () => OnStep3Completed();

            // A fresh entry starts at question 0.
            await vm.InitializeAsync(0);

            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step3 완료 콜백</summary>
        private async void OnStep3Completed()
        {
            try
            {
                await ShowStep4TestAsync();
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>Step4: 시험</summary>
        private async Task ShowStep4TestAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            // Makes sure a result row exists before its id is read, so a first attempt and a
            // resumed attempt both get an id.
            await _dataDb.EnsureWritingResultExistsAsync(studentId, CurrentUnitId);
            long? resultId = await _dataDb.GetWritingResultIdAsync(studentId, CurrentUnitId);
            // A null id here means the ensure step did not produce a row, and the session ends
            // instead of testing without a result.
            if (resultId == null)
            {
                OnSessionCompleted();
                return;
            }

            // The test uses the same STUDY sentences as Step3. It reloads them rather than reusing
            // the Step3 bundle, which does not exist on resume.
            List<WritingSentenceLine> examSentences = await _contentDb
                .GetWritingSentencesByUnitAsync(CurrentUnitId, "STUDY");
            if (examSentences.Count == 0)
            {
                OnSessionCompleted();
                return;
            }

            string? unitImageUrl = null;
            if (CurrentUnit != null && !string.IsNullOrWhiteSpace(CurrentUnit.Img))
            {
                try
                {
                    unitImageUrl = await _cdn.GetSignedUrlAsync(CurrentUnit.Img);
                }
                catch (Exception)
                {
                    // failure-tolerant
                }
            }

            // This view model comes from the container, unlike most steps. Whether it is a fresh
            // instance depends on its registration.
            WritingStep4_TestViewModel vm = _services.GetRequiredService<WritingStep4_TestViewModel>();
            vm.Initialize(CurrentUnit, studentId, resultId.Value, examSentences, unitImageUrl);

            await UpdateHeaderContextAsync(isLearning: true);
            // The id is passed to Step5, so the review shows the result this test wrote into.
            vm.OnNextRequested = () => OnStep4Completed(resultId.Value);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step4 완료 콜백</summary>
        private async void OnStep4Completed(long resultId)
        {
            try
            {
                await ShowStep5ResultAsync(resultId);
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>복습 재진입 (Step5)</summary>
        private async Task ShowStep5ResultFromReentryAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;
            // Resuming at Step5 needs an existing result. Without one the student retakes the
            // test.
            long? resultId = await _dataDb.GetWritingResultIdAsync(studentId, CurrentUnitId);
            if (resultId == null)
            {
                // 시험 내역이 없으면 시험부터
                await ShowStep4TestAsync();
                return;
            }
            await ShowStep5ResultAsync(resultId.Value);
        }

        /// <summary>Step5: 채점 결과 복습</summary>
        private async Task ShowStep5ResultAsync(long resultId)
        {
            // Resolved from the container. Whether it is a fresh instance depends on its
            // registration.
            WritingStep5_ResultViewModel vm = _services.GetRequiredService<WritingStep5_ResultViewModel>();
            await vm.InitializeAsync(resultId, CurrentUnit);
            vm.OnNextRequested = () => OnStep5Completed();

            await UpdateHeaderContextAsync(isLearning: false);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>Step5 완료 콜백</summary>
        private async void OnStep5Completed()
        {
            try
            {
                await ShowStep6PatternAsync();
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>Step6: 패턴 말하기 (녹음 + 채점)</summary>
        private async Task ShowStep6PatternAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            List<WritingPatternSpeaking> patterns = await _contentDb
                .GetWritingPatternSpeakingByUnitAsync(CurrentUnitId);
            // The patterns are cached before the empty check so the Step6 summary screen can show
            // them with their results.
            _step6Patterns = patterns;

            if (patterns.Count == 0)
            {
                // 패턴이 없는 유닛은 그냥 종료 처리
                await _dataDb.UpdateWritingProgressAsync(studentId, _unitIds[0], 0, 0);
                await CheckAndAdvanceAsync(studentId);
                OnSessionCompleted();
                return;
            }

            // Spoken results are saved under the test result, so without a result row Step6 cannot
            // record anything.
            long? resultId = await _dataDb.GetWritingResultIdAsync(studentId, CurrentUnitId);
            if (resultId == null)
            {
                OnSessionCompleted();
                return;
            }

            // 오디오 녹음/Whisper 채점 서비스
            IAudioRecorder recorder = _services.GetRequiredService<IAudioRecorder>();
            IWhisperSpeakingScorer scorer = _services.GetRequiredService<IWhisperSpeakingScorer>();

            WritingStep6_PatternViewModel vm = new WritingStep6_PatternViewModel(
                patterns, CurrentUnit, studentId, resultId.Value,
                _dataDb, _cdn, _audioCache, _audioPlayer, recorder, scorer);
            vm.OnNextRequested = (results) => OnStep6Completed(results);

            // The slot is set before InitializeAsync, the reverse of the other steps, so the
            // pattern screen is visible while it loads.
            await UpdateHeaderContextAsync(isLearning: true);
            CurrentPhaseViewModel = vm;
            await vm.InitializeAsync();
        }

        /// <summary>Step6 패턴 말하기 결과 리스트 수신 (Step6 종료 시 1회 호출)</summary>
        private async void OnStep6Completed(IReadOnlyList<WritingPatternSpeakingResult> results)
        {
            // Runs once when Step6 finishes. The order is: reset progress, mark the day, sync,
            // then show the summary.
            try
            {
                int studentId = _session.CurrentStudent.StudentId;

                // Progress goes back to the first unit at step 0, so the next entry opens the unit
                // selection screen instead of resuming.
                await _dataDb.UpdateWritingProgressAsync(studentId, _unitIds[0], 0, 0);
                // This must run before the sync so today's completion record is included in what
                // is uploaded.
                await CheckAndAdvanceAsync(studentId);

                // 세션(unit) 완료 → 서버 동기화
                // 실패해도 진행
                try
                {
                    // A sync failure is ignored so the student still reaches the summary screen.
                    await _resultSync.SyncWithImmediateRetryAsync();
                }
                catch (Exception)
                {
                }

                await UpdateHeaderContextAsync(isLearning: false);

                // 종합 결과 화면으로 전환
                WritingStep6_ResultViewModel resultVm = new WritingStep6_ResultViewModel(
                    _step6Patterns, results, CurrentUnit, _cdn, _audioCache, _audioPlayer);
                // The summary's next button decides between another unit and leaving the academy.
                resultVm.OnNextRequested = () => ReturnToIntroOrCompleteAsync();
                CurrentPhaseViewModel = resultVm;
            }
            catch (Exception)
            {
                OnSessionCompleted();
            }
        }

        /// <summary>오늘 학습 대상 유닛을 전부 완료했으면 학습 기록 갱신</summary>
        private async Task CheckAndAdvanceAsync(int studentId)
        {
            // 오늘 이 학생의 WRITING 학습목표(NextSeq 범위)를 전부 완료했는지 확인
            foreach (int unitId in _unitIds)
            {
                // One unfinished unit in today's range stops the daily record from being written.
                bool completed = await _dataDb.IsWritingUnitCompletedTodayAsync(studentId, unitId);
                if (!completed)
                {
                    return;
                }
            }
            // 전부 완료 시 학습 기록 갱신 (복습이 아니면 진도 반영)
            await _dataDb.MarkUnitStudiedAsync(studentId, "WRITING", !_isRestudy, _pace);
        }

        /// <summary>Step6 종료시 (오늘 전부 했으면) 교습소 복귀 / (오늘 남은 유닛이 있으면) 강 선택 화면 전환</summary>
        private async Task ReturnToIntroOrCompleteAsync()
        {
            int studentId = _session.CurrentStudent.StudentId;

            // 오늘 이 학생의 WRITING 학습목표(NextSeq 범위)를 전부 완료했는지 재확인
            foreach (int unitId in _unitIds)
            {
                // Completion is checked again at this point because the student may have started
                // other units since the summary opened.
                bool completed = await _dataDb.IsWritingUnitCompletedTodayAsync(studentId, unitId);
                if (!completed)
                {
                    // 남은 유닛 있음 → 강 선택 화면
                    await ShowSessionStartAsync();
                    return;
                }
            }

            // 모든 유닛 완료 → 교습소 복귀
            OnSessionCompleted();
        }

        #endregion

        #region 세션 완료 (교습소 복귀)

        /// <summary>
        /// 헤더에 강좌명/유닛 제목과 학습 중 여부를 반영한다.
        /// </summary>
        private async Task UpdateHeaderContextAsync(bool isLearning)
        {
            // If CurrentCourseId was never set, it is 0, and the header gets whatever name the
            // content database returns for 0.
            string? courseName = await _contentDb.GetWritingCourseNameAsync(CurrentCourseId);
            _headerVm.SetContext(courseName, CurrentUnit?.UnitTitle, isLearning);
        }

        /// <summary>교습소로 복귀</summary>
        private async void OnSessionCompleted()
        {
            try
            {
                try
                {
                    // Completes the server session once. Clearing _scope makes a second call skip
                    // this step. If CompleteAsync throws, _scope stays set.
                    if (_scope != null)
                    {
                        await _scope.CompleteAsync();
                        _headerVm.ClearLearningScope();
                        _scope = null;
                    }
                }
                catch (Exception)
                {
                    // 세션 마감 실패는 무시
                }

                // The shell refreshes its current child before navigating, so the home screen
                // reflects today's completed units.
                AcademyShellViewModel shellVm = _services.GetRequiredService<AcademyShellViewModel>();
                await shellVm.RefreshCurrentChildAsync();
                // Navigates away to the academy shell. This view model is not reused after this.
                _navigation.Navigate(new AcademyShellView(shellVm));
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Step3 진입 시 확보하는 데이터 묶음.
        /// </summary>
        public sealed class WritingStep3DataBundle
        {
            /// <summary>
            /// The STUDY sentences for the unit. An empty list means Step3 is skipped and the
            /// session ends.
            /// </summary>
            public required List<WritingSentenceLine> SentenceLines { get; init; }

            /// <summary>각 단어("영단어") -> 모듈 경로들(해당 단어가 쓰인 모듈이 여럿일 수 있으니 리스트)</summary>
            public required Dictionary<string, List<WritingModuleWord>> ModulePathsByWord { get; init; }

            /// <summary>문장ID -> 해당 문장 전용 오답 행들</summary>
            public required Dictionary<int, List<WritingLineWrongWord>> LineWrongWordsBySentence { get; init; }

            /// <summary>영어단어 -> 모듈 오답단어 행들</summary>
            public required Dictionary<string, List<WritingModuleWrongWord>> ModuleWrongWordsByWord { get; init; }

            /// <summary>commentCode -> 코멘트 마스터</summary>
            public required Dictionary<string, WritingCommentMaster> CommentMastersByCode { get; init; }

            /// <summary>
            /// commentCode -> mp3 CDN 서명 URL.
            /// 강 진입 시 미리 서명받고 오디오 캐시에 미리 받아 두어, 같은 URL 로 재생하면 캐시를 그대로 쓴다.
            /// </summary>
            public required Dictionary<string, string> CommentMp3UrlsByCode { get; init; }

            /// <summary>유닛 이미지 서명 URL</summary>
            public string? UnitImageUrl { get; init; }
        }
    }
}

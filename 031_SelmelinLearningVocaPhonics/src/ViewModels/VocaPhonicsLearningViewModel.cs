using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.Learning.VocaPhonics.ViewModels.Phases;
using Selmelin.Learning.VocaPhonics.Views;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelin.Learning.VocaPhonics.ViewModels
{
    /// <summary>
    /// 보카-파닉스 학습 메인 VM
    /// 세션시작→따라 말하기→뜻 맞추기→소리 찾기→말하기 시험→결과
    /// </summary>
    public class VocaPhonicsLearningViewModel : BaseViewModel, ILearningScreen
    {
        // ============================================================
        // 상수
        // ============================================================
        private const int PointsPerWord = 20;

        // ============================================================
        // 스텝 정의
        // ============================================================
        public static readonly string[] StepNames = new[]
        { "따라 말하기", "뜻 맞추기", "소리 찾기", "말하기 시험", "결과" };

        // ============================================================
        // 발음 별칭
        // ============================================================
        private IReadOnlyDictionary<long, IReadOnlyList<string>> _speechSyn
            = new Dictionary<long, IReadOnlyList<string>>();

        /// <summary>단어 ID → 음소열 별칭.</summary>
        private IReadOnlyDictionary<long, IReadOnlyList<string>> _speechSynPhoneme
            = new Dictionary<long, IReadOnlyList<string>>();

        // ============================================================
        // 서비스들
        // ============================================================
        private readonly ContentDatabaseService _contentDb;
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;
        private readonly VocaPhonicsScheduleService _schedule;
        private readonly NavigationService _navigation;
        private readonly IServiceProvider _services;
        private readonly VocaPhonicsRecordingStore _recordingStore;
        private readonly Selmelin.WPF.Common.Services.Database.LearnedDatabaseService _learnedDb;
        private readonly IVocaPhonicsShadowScorer _shadowScorer;

        private readonly ILearningHost _host;
        private readonly VocaPhonicsResultStore _store;

        // ============================================================
        // 현재 표시 중인 단계 VM
        // ============================================================
        private BaseViewModel? _currentPhaseViewModel;
        public BaseViewModel? CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set
            {
                // Disposal and StepLeft run only when a different view model comes in, so setting
                // the same instance again keeps it alive and reports no step exit.
                if (!ReferenceEquals(_currentPhaseViewModel, value))
                {
                    _currentPhaseViewModel?.Dispose();
                    _host.StepLeft();
                }

                SetProperty(ref _currentPhaseViewModel, value);
                // The host counts as learning only while a step screen 1 to 4 is shown; null, the
                // session start screen and the result screen all clear the flag.
                _host.SetLearning(value != null
                    && value is not VocaPhonicsSessionStartViewModel
                    && value is not VocaPhonicsStep5_ResultViewModel);
            }
        }

        /// <summary>창밖에서 학습을 강제 종료할 때 호출 — 단계 페이지를 비운다.</summary>
        public void StopLearning() => CurrentPhaseViewModel = null;

        private string _headerUnitText = "";
        public string HeaderUnitText
        {
            get => _headerUnitText;
            private set => SetProperty(ref _headerUnitText, value);
        }

        // ============================================================
        // 현재 학습 데이터
        // ============================================================
        private long _unitId;
        private int _unitNo;
        private string _unitTitle = "";
        private string _courseTitle = "";
        private List<VocaPhonicsWord> _words = new();
        private IReadOnlyList<VocaPhonicsTestResult> _testResults = Array.Empty<VocaPhonicsTestResult>();
        private IReadOnlyList<(long wordId, Task<ShadowVerdict?> task)> _shadowTasks
            = Array.Empty<(long, Task<ShadowVerdict?>)>();

        /// <summary>
        /// Zero until the host has issued a ticket, so a result finished without one is saved and
        /// logged under id 0.
        /// </summary>
        private long ResultId => _host.Ticket?.ResultId ?? 0;
        // 다시 공부하기면 Extra를 태운다.
        public ExtraUnit? Extra { get; set; }
        /// <summary>
        /// Built fresh on each read. Level groups unit ids in blocks of 21, so unit 21 is level 1
        /// and unit 22 is level 2; unit id 0 would give level 0.
        /// </summary>
        private LearningSlot Slot => new()
        {
            Module = "VOCAPHONICS", Level = (int)((_unitId - 1) / 21 + 1),
            UnitNo = (int)_unitId, IsExtra = Extra != null, ExtraId = Extra?.ExtraId ?? 0
        };

        /// <summary>
        /// 개발용 — 세션을 건너뛰고 바로 이 단계(1~5)로 간다. 0 이면 끔.
        /// </summary>
        private int DevJumpStep => VocaPhonicsModule.DevJumpStep;

        // ============================================================
        // 생성자
        // ============================================================
        public VocaPhonicsLearningViewModel(
            ContentDatabaseService contentDb,
            DataDatabaseService dataDb,
            SessionService session,
            VocaPhonicsScheduleService schedule,
            NavigationService navigation,
            IServiceProvider services,
            VocaPhonicsRecordingStore recordingStore,
            Selmelin.WPF.Common.Services.Database.LearnedDatabaseService learnedDb,
            IVocaPhonicsShadowScorer shadowScorer,
            ILearningHost host,
            VocaPhonicsResultStore store)
        {
            _contentDb = contentDb;
            _dataDb = dataDb;
            _session = session;
            _schedule = schedule;
            _navigation = navigation;
            _services = services;
            _recordingStore = recordingStore;
            _learnedDb = learnedDb;
            _shadowScorer = shadowScorer;
            _host = host;
            _store = store;
        }

        // ============================================================
        // 초기화
        // ============================================================
        public async Task InitializeAsync(long unitId, int unitNo, string unitTitle, string courseTitle)
        {
            _unitId = unitId;
            _unitNo = unitNo;
            _unitTitle = unitTitle;
            _courseTitle = courseTitle;

            // Words load before the header and the result store are set, because both read the
            // count and level from this unit.
            _words = await _contentDb.GetVocaPhonicsWordsByUnitAsync(unitId);
            _testResults = Array.Empty<VocaPhonicsTestResult>();

            HeaderUnitText = Learning.Kit.Controls.StudentHeaderText.CourseUnit(
                Learning.Kit.Controls.StudentHeaderText.Course(Slot.Level), unitNo);
            // 본 유닛 단어 수를 결과 저장소에 알린다.
            _store.WordCount = _words.Count;
            // Not awaited: the steps can start before aliases arrive and then receive the empty
            // dictionaries set at construction.
            LoadSpeechSynAsync();

            // 그림자 채점기 미리 적재.
            _shadowScorer.PreloadAsync();

            // === 개발용 단계 직행 ===
            //  세션·재개(StartOrResumeAsync)를 건너뛰고 해당 단계 VM으로 바로 간다.
            if (DevJumpStep >= 1 && DevJumpStep <= StepNames.Length)
            {
                // The dev jump skips StartOrResumeAsync, so no ticket exists and ResultId stays 0
                // for whatever is saved afterwards.
                await ShowStepAsync(DevJumpStep);
                return;
            }

            ShowSessionStart();
        }

        // ============================================================
        // 세션 시작 화면
        // ============================================================
        private void ShowSessionStart()
        {
            var vm = _services.GetRequiredService<VocaPhonicsSessionStartViewModel>();
            vm.SetUnit(_courseTitle, _unitNo, _unitTitle, _words);
            vm.OnStartRequested = () => _ = StartOrResumeAsync();
            vm.OnExitRequested = ExitToIntro;
            CurrentPhaseViewModel = vm;
        }

        private async Task StartOrResumeAsync()
        {
            var ticket = await _host.StartAsync(_store, Slot);
            if (ticket == null) { ExitToIntro(); return; }

            // Resumes after the last step the ticket recorded, but never past the speaking test: a
            // ticket at step 4 or higher resumes at 4, and a new one at -1 or 0 starts at 1.
            int resumeStep = Math.Clamp(ticket.LastStepNo + 1, 1, 4);
            await ShowStepAsync(resumeStep);
        }

        // ============================================================
        // 스텝 완료 공통 처리
        // ============================================================
        private async Task OnStepPassedAsync(int stepNo)
        {
            // The step is recorded with the host before the next screen is built, so a resume
            // after a crash lands on the following step.
            await _host.StepDoneAsync(stepNo);
            await ShowStepAsync(stepNo + 1);
        }

        // ============================================================
        // 스텝 화면 표시
        // ============================================================
        private async Task ShowStepAsync(int stepNo)
        {
            // Walks forward past any step whose view model comes back null; once it runs beyond
            // the result step it falls back to the intro.
            while (stepNo <= StepNames.Length)
            {
                // Stored so the step 4 completion callback can move on from whatever step number
                // was actually shown.
                _stepNo = stepNo;
                var vm = await CreateStepViewModelAsync(stepNo);
                if (vm != null)
                {
                    CurrentPhaseViewModel = vm;
                    // Steps 1 to 4 report "stepN"; anything past 4 reports "result".
                    _host.StepShown(stepNo <= 4 ? $"step{stepNo}" : "result");
                    return;
                }
                stepNo++;
            }
            ExitToIntro();
        }

        private int _stepNo;

        private async Task<BaseViewModel?> CreateStepViewModelAsync(int stepNo)
        {
            switch (stepNo)
            {
                case 1:
                {
                    var vm = _services.GetRequiredService<VocaPhonicsStep1_SpeakViewModel>();
                    vm.OnCompleted = () => OnStepPassedAsync(1);
                    vm.OnExitRequested = ExitToIntro;
                    vm.SetSpeechSyn(_speechSyn, _speechSynPhoneme);
                    await vm.SetUnitAsync(_words, _unitNo, _unitTitle, _courseTitle);
                    return vm;
                }

                case 2:
                {
                    var vm = _services.GetRequiredService<VocaPhonicsStep2_MatchViewModel>();
                    vm.OnCompleted = () => OnStepPassedAsync(2);
                    vm.OnExitRequested = ExitToIntro;
                    await vm.SetUnitAsync(_words, _unitNo, _unitTitle, _courseTitle);
                    return vm;
                }

                case 3:
                {
                    var vm = _services.GetRequiredService<VocaPhonicsStep3_ListenViewModel>();
                    vm.OnCompleted = () => OnStepPassedAsync(3);
                    vm.OnExitRequested = ExitToIntro;
                    await vm.SetUnitAsync(_words, _unitNo, _unitTitle, _courseTitle);
                    return vm;
                }

                case 4:
                {
                    var vm = _services.GetRequiredService<VocaPhonicsStep4_TestViewModel>();
                    vm.OnCompleted = (results) =>
                    {
                        // Step 4 bypasses OnStepPassedAsync, so StepDoneAsync is never called for
                        // it; results and shadow tasks are captured here for FinishUnitAsync.
                        _testResults = results;
                        _shadowTasks = vm.ShadowTasks;
                        _ = ShowStepAsync(_stepNo + 1);
                    };
                    vm.OnExitRequested = ExitToIntro;
                    vm.SetSpeechSyn(_speechSyn, _speechSynPhoneme);
                    await vm.SetUnitAsync(_words, _unitNo, _unitTitle, _courseTitle);
                    return vm;
                }

                case 5:
                {
                    // The unit is saved while the result view model is still being built, before
                    // it is shown, so score and day status are final when the screen appears.
                    var (score, dayCompleted, resultId) = await FinishUnitAsync();

                    var vm = _services.GetRequiredService<VocaPhonicsStep5_ResultViewModel>();
                    vm.SetResult(_courseTitle, _unitNo, _unitTitle, _testResults, score, dayCompleted);
                    vm.OnContinueRequested = () => _ = GoDashboardAsync();
                    vm.OnPointsRequested = () => _ = GoDashboardThenVaultAsync(resultId);
                    return vm;
                }

                default:
                    return null;
            }
        }

        // ============================================================
        // 유닛 완료 처리
        // ============================================================
        private async Task<(int score, bool dayCompleted, long resultId)> FinishUnitAsync()
        {
            // Score is linear in correct answers: 4 correct words give 4 × 20 = 80. An empty test
            // gives 0.
            int correctCount = _testResults.Count(r => r.IsCorrect);
            int score = correctCount * PointsPerWord;
            bool dayCompleted = false;
            long resultId = 0;

            var student = _session.CurrentStudent;
            if (student == null)
            {
                // With no signed-in student nothing is saved, and the day is reported as not done.
                return (score, false, 0);
            }

            try
            {
                // Answers must be set on the store before CompleteAsync, which receives the store
                // through the ticket started earlier.
                _store.Answers = _testResults
                    .Select(r => (r.WordId, r.Word, r.IsCorrect, r.Recognized, r.Source))
                    .ToList();

                resultId = await _host.CompleteAsync(new ResultBody
                {
                    Score = score,
                    CorrectCount = correctCount,
                    SentenceCount = _testResults.Count
                }, true);

                // 오답 녹음 저장
                int recCount = 0;
                foreach (var r in _testResults.Where(r => !r.IsCorrect && r.WrongWav != null))
                {
                    // Only wrong answers that have audio are saved; recCount counts just the saves
                    // that returned a value.
                    if (_recordingStore.Save(student.StudentId, resultId, r.WordId, r.WrongWav!) != null)
                        recCount++;
                }

                // 참고용 채점은 기다리지 않고 백그라운드에서 마무리한다.
                var shadow = _shadowTasks;
                // Cleared before the background task starts so a second finish cannot hand over
                // the same tasks again.
                _shadowTasks = Array.Empty<(long, Task<ShadowVerdict?>)>();
                // Exactly one sync gets scheduled: after shadow scoring when there are tasks, or
                // right away when there are none.
                if (shadow.Count > 0)
                    _ = CompleteShadowThenSyncAsync(resultId, shadow);
                else
                    _ = _host.SyncNowAsync();
            }
            catch (Exception ex)
            {
                // A save failure is only logged; the score computed above is still returned and
                // shown.
                AppLog.Warn("[VocaPhonicsLearningViewModel] 유닛 결과 저장 실패", ex);
            }

            // A restudy of an extra unit always reports the day as done and skips the plan lookup.
            if (Extra != null)
                return (score, true, resultId);

            // 오늘 남은 유닛이 있는지 확인한다.
            try
            {
                var plan = await _schedule.GetTodayPlanAsync(student.StudentId);
                // The day counts as done when there is no plan, when the plan is restudy, all
                // finished or due a final test, or when no unit is left for today. If the lookup
                // throws, it stays false.
                dayCompleted = plan == null
                    || plan.IsRestudy || plan.IsAllFinished || plan.IsFinalTestDue
                    || plan.Units.Count == 0
                    || plan.Units.All(u => u.IsDoneToday);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[VocaPhonicsLearningViewModel] 오늘 남은 유닛 조회 실패", ex);
            }

            return (score, dayCompleted, resultId);
        }

        /// <summary>
        /// 참고용 그림자 채점이 끝나면 기록한다. 60초까지만 기다린다.
        /// </summary>
        private async Task CompleteShadowThenSyncAsync(long resultId, IReadOnlyList<(long wordId, Task<ShadowVerdict?> task)> shadowTasks)
        {
            try
            {
                // Waits at most 60 seconds; tasks still running after that are skipped below and
                // not retried.
                await Task.WhenAny(
                    Task.WhenAll(shadowTasks.Select(t => t.task)),
                    Task.Delay(TimeSpan.FromSeconds(60)));

                int written = 0;
                foreach (var (wordId, task) in shadowTasks)
                {
                    // Tasks that failed, were cancelled or returned null verdicts are skipped, so
                    // their log rows keep no machine score.
                    if (!task.IsCompletedSuccessfully || task.Result == null)
                        continue;
                    var v = task.Result;
                    await _dataDb.UpdateVocaPhonicsLogMachineAsync(resultId, wordId,
                        v.Score, v.Verdict, v.RecognizerVersion, v.Phoneme);
                    written++;
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("[VocaPhonicsLearningViewModel] 그림자 기록 실패", ex);
            }
            finally
            {
                // 동기화는 채점 결과와 무관하게 항상 한다.
                _ = _host.SyncNowAsync();
                // 결과 화면이 떠 있으면 채점기를 아직 풀지 않는다.
                if (CurrentPhaseViewModel == null) _shadowScorer.Release();
            }
        }

        // ============================================================
        // 화면 이동
        // ============================================================
        /// <summary>
        /// 음성 별칭 로드. 실패해도 학습은 계속한다.
        /// </summary>
        private async Task LoadSpeechSynAsync()
        {
            try
            {
                var map = await _learnedDb.GetWordSpeechSynMapAsync();
                // Both maps are replaced whole; steps that already got the old dictionaries keep
                // those references.
                _speechSyn = map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value);

                // 음소열 별칭
                var phonemeMap = await _learnedDb.GetWordSpeechPhonemeMapAsync("xlsr53-1");
                _speechSynPhoneme = phonemeMap.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value);
            }
            catch (Exception ex)
            {
                // On failure both maps are reset together so neither half is left partly loaded.
                _speechSyn = new Dictionary<long, IReadOnlyList<string>>();
                _speechSynPhoneme = new Dictionary<long, IReadOnlyList<string>>();
                AppLog.Warn("[VocaPhonicsLearningViewModel] 음성 별칭 읽기 실패 (원래 판정으로 진행)", ex);
            }
        }

        private async Task GoDashboardAsync()
        {
            CurrentPhaseViewModel = null;
            await _host.GoDashboardAsync();
        }

        private async Task GoDashboardThenVaultAsync(long resultId)
        {
            CurrentPhaseViewModel = null;
            await _host.GoPointsAsync(resultId);
        }

        private void ExitToIntro()
        {
            // Extra units have no intro screen to return to, so they always go back to the
            // dashboard.
            if (Extra != null) { _ = GoDashboardAsync(); return; }
            // Clearing the phase first disposes the step view model and reports the step exit
            // before the page changes.
            CurrentPhaseViewModel = null;
            var vm = _services.GetRequiredService<VocaPhonicsIntroViewModel>();
            _ = vm.RefreshAsync();
            _navigation.Navigate(new VocaPhonicsIntroView { DataContext = vm });
        }
    }
}

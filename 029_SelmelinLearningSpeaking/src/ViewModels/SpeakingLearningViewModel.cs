/*
 * Runs one speaking lesson as a chain of screens: a session-start screen, a review exam, a study
 * step for new sentences, an exam on those new sentences, an optional fix step for wrong answers,
 * and a result screen. Each screen is a phase view model placed in CurrentPhaseViewModel, and its
 * Completed callback calls the next Show method, so control moves forward through callbacks rather
 * than a loop. Session, _resultId, _inning and the two review lists carry data from one step to
 * the next and are reset each time a unit starts. InitializeAsync must run first, after Extra is
 * set if needed; it picks the unit and may resume at a saved step. Progress is recorded through
 * the host as step numbers and set back to zero before the result screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Shared.Academy;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Learning.Speaking.ViewModels.Phases;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels
{
    /// <summary>
    /// Screen driven by an ILearningHost: the host calls InitializeAsync to start and StopLearning
    /// to stop, and every screen change, header update, step save, completion and exit to the
    /// dashboard or points page goes through _host.
    /// </summary>
    public class SpeakingLearningViewModel : BaseViewModel, ILearningScreen
    {
        private readonly IServiceProvider _services;
        private readonly SessionService _session;
        private readonly SpeakingSessionService _speakingSession;
        private readonly NavigationService _navigation;
        private readonly IAudioRecorder _audioRecorder;
        private readonly IMoviePhonemeScorer _movieScorer;
        private readonly ISpeechGrader _speechGrader;
        private readonly ILevelMoveAck _levelAck;
        private readonly StudentRecordApiClient _records;
        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private readonly ILearningHost _host;
        private readonly SpeakingResultStore _store;

        /// <summary>
        /// Starts as null despite the non-null type, and is set back to null on leaving, stopping
        /// or finishing, so readers must allow for null.
        /// </summary>
        private BaseViewModel _currentPhaseViewModel = null!;
        public BaseViewModel CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            // StepLeft is reported before the swap, and only when a different object (including
            // null) is assigned; assigning the same instance again raises neither StepLeft nor a
            // change notification.
            set { if (!ReferenceEquals(_currentPhaseViewModel, value)) _host.StepLeft(); SetProperty(ref _currentPhaseViewModel, value); }
        }

        private object? _classroomView;
        /// <summary>
        /// IsClassroomOpen is computed from this field, so its change notification is raised by
        /// hand each time the view is set.
        /// </summary>
        public object? ClassroomView { get => _classroomView; private set { SetProperty(ref _classroomView, value); OnPropertyChanged(nameof(IsClassroomOpen)); } }
        public bool IsClassroomOpen => _classroomView != null;
        private RelayCommand? _closeClassroomCommand;
        public RelayCommand CloseClassroomCommand => _closeClassroomCommand ??= new RelayCommand(CloseClassroom);

        /// <summary>
        /// Does nothing while a popup is already open; if opening throws, the error is logged and
        /// ClassroomView stays null. The start screen gets this entry point only when Extra is
        /// null.
        /// </summary>
        private async Task OpenClassroomAsync()
        {
            if (IsClassroomOpen) return;
            try { ClassroomView = await SpeakingEntrance.OpenClassroomAsync(_services, CloseClassroom); }
            catch (Exception ex) { AppLog.Warn("[Speaking] 교실영어 팝업 열기 실패", ex); }
        }

        private void CloseClassroom()
        {
            // The popup's DataContext is disposed before the view is dropped, so whatever it holds
            // is released even though the view itself is just discarded.
            if (ClassroomView is FrameworkElement fe && fe.DataContext is IDisposable dispose) dispose.Dispose();
            ClassroomView = null;
            // Only the start screen shows the classroom row; the refresh runs without being
            // awaited so closing the popup is not held up.
            if (CurrentPhaseViewModel is SpeakingSessionStartViewModel start) _ = RefreshClassroomRowAsync(start);
        }

        /// <summary>
        /// Wrapper that logs any failure, because the caller discards the task and an exception
        /// would otherwise go unobserved.
        /// </summary>
        private static async Task RefreshClassroomRowAsync(SpeakingSessionStartViewModel start)
        {
            try { await start.RefreshClassroomAsync(); }
            catch (Exception ex) { AppLog.Warn("[Speaking] 교실영어 줄 다시 읽기 실패", ex); }
        }

        /// <summary>
        /// When set before InitializeAsync, the lesson runs just Extra.UnitNo at Extra.Level, skips
        /// review sentences and step saving, and skips the resume and restudy checks.
        /// </summary>
        public ExtraUnit? Extra { get; set; }

        /// <summary>
        /// Null until a unit is chosen on the start screen; each Show method ends the session if it
        /// finds this still null.
        /// </summary>
        public SpeakingSession? Session { get; private set; }

        /// <summary>
        /// Units offered on the start screen; InitializeAsync always leaves exactly one entry, and
        /// CheckAndAdvanceAsync checks each of them before finishing.
        /// </summary>
        private List<int> _unitNos = new List<int>();
        /// <summary>
        /// Set from InningRule at start, then replaced by an incomplete result's inning, by the
        /// host ticket, or by the stored result head on fix reentry.
        /// </summary>
        private int _inning = 1;   // 진행 중인 회차 번호

        /// <summary>
        /// True when the unit pointer was already studied today; the previous unit is reopened and
        /// step saves plus the last ApplyExamStatusAsync flag are turned off.
        /// </summary>
        private bool _isRestudy;

        /// <summary>
        /// Result row id from the host ticket; zero means there is no row, and every save or log
        /// that needs it is guarded by a greater-than-zero check.
        /// </summary>
        private long _resultId;

        private int _resumeStep;

        /// <summary>
        /// Review exam answers kept until FinalizeAndProceedAsync joins them with the new exam
        /// answers; on resume they are rebuilt from the stored logs.
        /// </summary>
        private IReadOnlyList<SpeakingExamResult> _reviewExamResults = new List<SpeakingExamResult>();

        /// <summary>
        /// Per-sentence review outcomes with mastery before and after, handed to
        /// SaveReviewStageAsync and later to SaveExamStageAsync.
        /// </summary>
        private List<SpeakingSentenceOutcome> _reviewOutcomes = new List<SpeakingSentenceOutcome>();

        /// <summary>
        /// Highest level a pending level move may set; stamped values above it are clamped down to
        /// it.
        /// </summary>
        private const int SpeakingMaxLevel = 8;
        /// <summary>
        /// At most this many wrong sentences are carried into the fix step; the rest are dropped
        /// after sorting.
        /// </summary>
        private const int FixMaxSentences = 10;

        /// <summary>
        /// Guards against a second step jump starting while one is still running.
        /// </summary>
        private bool _devJumping;

        /// <summary>
        /// Keeps the last positive point award reported by the host for the current result.
        /// </summary>
        private int _awardedPoints;

        /// <summary>
        /// Only stores the injected services; no data is read until InitializeAsync runs.
        /// </summary>
        public SpeakingLearningViewModel(
            IServiceProvider services,
            SessionService session,
            SpeakingSessionService speakingSession,
            NavigationService navigation,
            IAudioRecorder audioRecorder,
            IMoviePhonemeScorer movieScorer,
            ISpeechGrader speechGrader,
            ILevelMoveAck levelAck,
            DataDatabaseService dataDb,
            ContentDatabaseService contentDb,
            ILearningHost host,
            SpeakingResultStore store,
            StudentRecordApiClient records)
        {
            _records = records;
            _services = services;
            _session = session;
            _speakingSession = speakingSession;
            _navigation = navigation;
            _audioRecorder = audioRecorder;
            _movieScorer = movieScorer;
            _speechGrader = speechGrader;
            _levelAck = levelAck;
            _dataDb = dataDb;
            _contentDb = contentDb;
            _host = host;
            _store = store;
        }

        /// <summary>
        /// Picks today's unit and its inning, then shows the start screen, possibly primed to
        /// resume. For example, if the pointer is unit 5 and speaking was already studied today,
        /// unit 4 is reopened as a restudy; with the pointer at 1, Math.Max keeps it at unit 1.
        /// </summary>
        public async Task InitializeAsync()
        {
            var studentId = _session.CurrentStudent!.StudentId;
            // Started without being awaited so the scorer can load while the database lookups
            // below run.
            _movieScorer.PreloadAsync();
            if (Extra != null)
            {
                _isRestudy = false;
                _unitNos.Clear();
                _unitNos.Add(Extra.UnitNo);
                await ShowSessionStartAsync();   // 단원 지정(유닛 모음/AI 맞춤)
                return;
            }
            // A pending level move is applied before the progress pointer is read, so the pointer
            // reflects the new level.
            await ApplyLevelJumpIfStampedAsync(studentId);
            var (pointerUnit, _, _) = await _dataDb.GetSpeakingProgressAsync(studentId);
            var isRestudy = await _dataDb.IsUnitStudiedTodayAsync(studentId, "SPEAKING");
            _isRestudy = isRestudy;
            var todayUnit = _isRestudy ? Math.Max(1, pointerUnit - 1) : pointerUnit;
            _unitNos.Clear();
            _unitNos.Add(todayUnit);
            var (found, record) = await _records.GetUnitAsync(studentId, "SPEAKING", null, todayUnit);
            // Null when the server has no record for the unit, which leaves InningRule to rely on
            // the local mastery inning alone.
            int? lastDone = found ? record.LastInning : (int?)null;
            int masteryInning = await _dataDb.GetSpeakingUnitInningAsync(studentId, todayUnit);
            _inning = InningRule.Next(InningRule.Done(lastDone, masteryInning));
            // When the result-jump flag is on and a saved result exists, the result screen is
            // shown at once and the normal flow is skipped.
            if (SpeakingModule.DevJumpToResult && await DevShowSavedResultAsync(studentId, todayUnit)) return;
            var incomplete = await _dataDb.GetIncompleteSpeakingResultAsync(studentId, todayUnit);
            // The saved step plus one, capped at 4; no incomplete result gives 0. For example, a
            // saved step of 2 resumes at 3 (new exam), and a saved step of 3 or more resumes at 4
            // (fix reentry).
            var incompleteStep = incomplete == null ? 0 : Math.Min(incomplete.Value.Item3 + 1, 4);
            if (incomplete != null) _inning = incomplete.Value.Item2;
            // Resuming is offered only from step 2 on; a saved step of 0 becomes 1, which just
            // starts the unit from the beginning.
            if (incompleteStep >= 2) await ShowSessionStartAsync(todayUnit, incompleteStep);
            else await ShowSessionStartAsync();
        }

        private async Task ApplyLevelJumpIfStampedAsync(int studentId)
        {
            var reset = await _dataDb.GetModuleLevelResetAsync(studentId, "SPEAKING");
            // This only acts when a level move is pending. No location, or nothing pending, leaves
            // the level alone.
            if (reset is not { Item2: 1 } stamp) return;
            // Non-positive stamps become 1 and large ones become the maximum: a stamp of 0 gives
            // 1, 12 gives 8, and 5 stays 5.
            var level = Math.Clamp(stamp.Item1 <= 0 ? 1 : stamp.Item1, 1, SpeakingMaxLevel);
            // Item2 is always 1 here because of the pattern above, so the branch turns on whether
            // the stamp was in range: an in-range stamp only has its pending mark cleared, and an
            // out-of-range one goes through ApplyModuleLevelJumpAsync with the clamped level.
            if (stamp.Item2 == 1 && stamp.Item1 == level) await _dataDb.ClearModuleLevelResetPendingAsync(studentId, "SPEAKING");
            else await _dataDb.ApplyModuleLevelJumpAsync(studentId, "SPEAKING", level, 1);
            // The acknowledgement is sent without being awaited.
            _levelAck.AckAsync(studentId, "SPEAKING");
        }

        /// <summary>
        /// Builds a fresh start screen from the container each time. The level comes from Extra,
        /// then the stored location, then 1. A chosen unit resumes at jumpToStep only if it matches
        /// jumpUnitNo and the step is at least 2; the defaults of 0 mean a normal start.
        /// </summary>
        private async Task ShowSessionStartAsync(int jumpUnitNo = 0, int jumpToStep = 0)
        {
            var vm = _services.GetRequiredService<SpeakingSessionStartViewModel>();
            var loc = await _dataDb.GetSpeakingUserLocAsync(_session.CurrentStudent!.StudentId);
            var curLevel = Extra?.Level ?? loc?.CurrentLevel ?? 1;
            await vm.InitializeAsync(_unitNos, curLevel, _contentDb,
                u => StartUnitFlowAsync(u, u == jumpUnitNo && jumpToStep >= 2 ? jumpToStep : (int?)null),
                LeaveToDashboardAsync, Extra == null ? OpenClassroomAsync : null);

            // The header is switched out of learning mode before the screen swap.
            await UpdateHeaderContextAsync(false);
            CurrentPhaseViewModel = vm;
        }

        /// <summary>
        /// Loads the unit, registers it with the host and dispatches to the right step. The store
        /// must be filled before _host.StartAsync, which receives it. A null ticket returns to the
        /// start screen. Step 2 opens study, 3 the new exam, 4 the fix reentry, and anything else
        /// the review exam.
        /// </summary>
        private async Task StartUnitFlowAsync(int unitNo, int? jumpToStep = null)
        {
            var studentId = _session.CurrentStudent!.StudentId;
            Session = await _speakingSession.LoadSessionAsync(studentId, unitNo, Extra?.Level);
            // With Extra the review sentences are emptied, so the review exam finds nothing and
            // moves straight on to study.
            if (Extra != null) Session.ReviewSentences.Clear();
            // Results from any earlier unit in this screen's lifetime are cleared so they are not
            // combined into this unit's score.
            _reviewExamResults = new List<SpeakingExamResult>();
            _reviewOutcomes = new List<SpeakingSentenceOutcome>();
            _resumeStep = jumpToStep ?? 0;
            _store.Level = Session.CurrentLevel;
            _store.IsReviewOnlyDay = Session.IsReviewOnlyDay;
            _store.ResumeStep = jumpToStep ?? 0;
            // Restudy and Extra lessons tell the store not to save steps, matching the guards
            // around SaveStepAsync below.
            _store.SkipStepSave = _isRestudy || Extra != null;
            var ticket = await _host.StartAsync(_store, new LearningSlot
            {
                Module = "SPEAKING", Level = Session.CurrentLevel, UnitNo = unitNo,
                IsExtra = Extra != null, ExtraId = Extra?.ExtraId ?? 0
            });
            if (ticket is null) { await ShowSessionStartAsync(); return; }
            _resultId = ticket.ResultId;
            _inning = ticket.Inning;
            // Reads as IsResume and (step 2 or 3): resuming mid-way restores the review answers
            // from the logs so the fix step still sees earlier wrong sentences.
            if (ticket.IsResume && jumpToStep is 2 or 3)
                await RestoreReviewOutcomesAsync(_resultId);
            // When the host starts a new result instead of resuming, the requested step is dropped
            // and the unit starts from the review exam.
            if (!ticket.IsResume) { _resumeStep = 0; jumpToStep = null; }

            // Records the step being entered, 1 for a normal start.
            await SaveStepAsync(jumpToStep ?? 1);
            if (jumpToStep == 2) await ShowStudyAsync();
            else if (jumpToStep == 3) await ShowNewExamAsync();
            else if (jumpToStep == 4) await ShowFixReentryAsync(unitNo);   // 이전 끝 — 교정 4단만 다시
            else await ShowReviewExamAsync();
        }

        /// <summary>
        /// Shows the review exam over the session's review sentences in random order. With no
        /// review sentences, step 1 is marked passed for the existing result and study opens
        /// instead. Exceptions are logged and the current screen is left as it was.
        /// </summary>
        private async Task ShowReviewExamAsync()
        {
            try
            {
                if (Session == null)
                {
                    AppLog.Info("[Speaking] Session=null → 세션 종료");
                    OnSessionCompleted();
                    return;
                }
                AppLog.Info($"[Speaking] ShowReviewExamAsync 시작 — NewSentences:{Session.NewSentences.Count} ReviewSentences:{Session.ReviewSentences.Count}");
                // Sorting on random keys shuffles a new list, leaving Session.ReviewSentences in
                // its original order.
                var sentences = Session.ReviewSentences.OrderBy(_ => Random.Shared.Next()).ToList();
                if (sentences.Count == 0)
                {
                    AppLog.Info("[Speaking] 복습 전혀 없음 → 1단계 먼저 NewSentences:" + Session.NewSentences.Count);
                    if (_resultId > 0) await _dataDb.MarkSpeakingStepPassedAsync(_resultId, 1);
                    await ShowStudyAsync();
                    return;
                }
                var vm = new SpeakingStep2_ExamViewModel(
                    sentences, _audioRecorder, _movieScorer, _speechGrader, unitNo: Session.CurrentUnit,
                    isReviewMode: true, cdn: _services.GetRequiredService<ICdnService>());
                // Exit goes straight to the dashboard without saving results or completing the
                // lesson.
                vm.ExitRequested = () => _ = LeaveToDashboardAsync();
                vm.DevJumpToStep = DevJump;
                // The exam view model is cleaned up before the next step's screen is built.
                vm.Completed = async results =>
                {
                    await vm.CleanupAsync();
                    await OnReviewExamCompletedAsync(results);
                };
                // Order used by every step: header, then screen (which reports StepLeft), then
                // StepShown, then InitializeAsync so the view model starts only once it is
                // displayed.
                await UpdateHeaderContextAsync(true);
                CurrentPhaseViewModel = vm;
                _host.StepShown("review");
                await vm.InitializeAsync();
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] ShowReviewExamAsync 예외:", ex); }
        }

        /// <summary>
        /// Stores the review answers, turns them into outcomes, saves the review stage and moves
        /// on. If no new sentences exist, the lesson finalizes with an empty new list, so only
        /// review answers are scored.
        /// </summary>
        private async Task OnReviewExamCompletedAsync(IReadOnlyList<SpeakingExamResult> results)
        {
            _reviewExamResults = results;
            var correct = results.Count(r => r.IsCorrect);
            AppLog.Info($"[Speaking] 복습 OnReviewExamCompletedAsync — 정답:{correct}/{results.Count}");
            foreach (var r in results)
                AppLog.Info($"[Speaking] 복습 결과 WAV — SentenceId:{r.Sentence.SentenceId} 정답:{r.IsCorrect} 인식:[{r.RecognizedText}](rec:{r.RecognitionPath})");
            try
            {
                // The last argument is true only for a normal lesson, not for restudy or Extra. If
                // this throws, the catch builds outcomes from the raw answers without any mastery
                // values.
                if (Session != null && _session.CurrentStudent != null)
                    _reviewOutcomes = await _speakingSession.ApplyExamStatusAsync(
                        _session.CurrentStudent.StudentId, Session.SessionUnitNo, results,
                        !_isRestudy && Extra == null);
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] 복습 STATUS 저장 예외:", ex); _reviewOutcomes = results.Select(r => new SpeakingSentenceOutcome { Sentence = r.Sentence, IsCorrect = r.IsCorrect, SelfGrade = r.SelfGrade, MatchRate = r.MatchRatePercent, RecognizedText = r.RecognizedText }).ToList(); }
            // Skipped when no result row exists; a failed save is logged and the flow continues.
            try { if (_resultId > 0 && _session.CurrentStudent != null) await _speakingSession.SaveReviewStageAsync(_session.CurrentStudent.StudentId, _resultId, _reviewOutcomes); }
            catch (Exception ex) { AppLog.Warn("[Speaking] 복습 단계 저장 실패 — 넘어감", ex); }
            if (Session == null || Session.NewSentences.Count == 0)
                await FinalizeAndProceedAsync(new List<SpeakingExamResult>());
            else
            {
                // Step 2 is recorded only for a normal lesson, the same rule used for every step
                // save.
                if (!_isRestudy && Extra == null) await SaveStepAsync(2);   // 1단계(복습) 끝
                await ShowStudyAsync();
            }
        }

        /// <summary>
        /// Shows the study screen for the new sentences. When it finishes, step 3 is recorded for a
        /// normal lesson, step 2 is marked passed if a result row exists, and the new exam follows.
        /// With no new sentences the lesson finalizes at once.
        /// </summary>
        private async Task ShowStudyAsync()
        {
            try
            {
                if (Session == null) { AppLog.Info("[Speaking] [2단계] Session=null → 세션 종료"); OnSessionCompleted(); return; }
                if (Session.NewSentences.Count == 0) { AppLog.Info("[Speaking] [2단계] NewSentences 없음 — 시험 스킵"); await FinalizeAndProceedAsync(new List<SpeakingExamResult>()); return; }
                var cdn = _services.GetRequiredService<ICdnService>();
                var sfxPlayer = _services.GetRequiredService<ISoundEffectPlayer>();
                AppLog.Info($"[Speaking] [2단계] 학습 시작 — NewSentences:{Session.NewSentences.Count}");
                var vm = new SpeakingStep1_StudyViewModel(
                    Session.NewSentences, _audioRecorder, _movieScorer, _speechGrader,
                    cdn, sfxPlayer, Session.CurrentUnit, isFixMode: false);
                vm.ExitRequested = () => _ = LeaveToDashboardAsync();
                vm.DevJumpToStep = DevJump;
                vm.Completed = async () =>
                {
                    AppLog.Info("[Speaking] [2단계→3단계] 학습 완료");
                    await vm.CleanupAsync();
                    if (!_isRestudy && Extra == null) await SaveStepAsync(3);   // 2단계(새로 학습) 끝
                    if (_resultId > 0) await _dataDb.MarkSpeakingStepPassedAsync(_resultId, 2);
                    await ShowNewExamAsync();
                };
                await UpdateHeaderContextAsync(true);
                CurrentPhaseViewModel = vm;
                _host.StepShown("study");
                await vm.InitializeAsync();
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] ShowStudyAsync 예외:", ex); AppLog.Warn("[Speaking] 학습 흐름 예외 — 넘어감", ex); }
        }

        /// <summary>
        /// Shows the exam over the new sentences in random order and passes their ids so the exam
        /// can tell them apart. Its results go to FinalizeAndProceedAsync; an empty list finalizes
        /// directly.
        /// </summary>
        private async Task ShowNewExamAsync()
        {
            try
            {
                if (Session == null) { AppLog.Info("[Speaking] [3단계] Session=null → 세션 종료"); OnSessionCompleted(); return; }
                var sentences = Session.NewSentences.OrderBy(_ => Random.Shared.Next()).ToList();
                if (sentences.Count == 0) { AppLog.Info("[Speaking] [3단계] NewSentences 없음 — 시험 스킵"); await FinalizeAndProceedAsync(new List<SpeakingExamResult>()); return; }
                AppLog.Info($"[Speaking] [3단계] 시험 시작 — 문장수:{sentences.Count}");
                var vm = new SpeakingStep2_ExamViewModel(
                    sentences, _audioRecorder, _movieScorer, _speechGrader,
                    newSentenceIds: sentences.Select(s => s.SentenceId).ToList(),
                    unitNo: Session.CurrentUnit,
                    isReviewMode: false,
                    cdn: _services.GetRequiredService<ICdnService>());
                vm.ExitRequested = () => _ = LeaveToDashboardAsync();
                vm.DevJumpToStep = DevJump;
                vm.Completed = async results =>
                {
                    await vm.CleanupAsync();
                    await FinalizeAndProceedAsync(results);
                };
                await UpdateHeaderContextAsync(true);
                CurrentPhaseViewModel = vm;
                _host.StepShown("exam");
                await vm.InitializeAsync();
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] ShowNewExamAsync 예외:", ex); }
        }

        /// <summary>
        /// Joins review and new answers, saves the exam stage and recordings, then opens either the
        /// fix step or the result screen. With no answers at all, the step is reset and the session
        /// ends with no result screen.
        /// </summary>
        private async Task FinalizeAndProceedAsync(IReadOnlyList<SpeakingExamResult> newResults)
        {
            // Review answers come first, so they lead the combined list shown on the result
            // screen.
            var combined = _reviewExamResults.Concat(newResults).ToList();
            var correctCount = combined.Count(r => r.IsCorrect);

            AppLog.Info($"[Speaking] 전체 결과 WAV — 총문장:{combined.Count} 정답:{correctCount}");
            foreach (var r in combined)
                AppLog.Info($"[Speaking] WAV — SentenceId:{r.Sentence.SentenceId} 정답:{r.IsCorrect} 인식:[{r.RecognizedText}](rec:{r.RecognitionPath})");

            if (combined.Count == 0)
            {
                await ResetStepAsync();
                OnSessionCompleted();
                return;
            }

            // START/STATUS 저장 (시험 단계 후 한 번만)
            int score = 0;
            // Score and result id stay 0 if saving fails or no student or session exists, which
            // skips saving recordings and completing with the host.
            long resultId = 0;
            try
            {
                if (Session != null && _session.CurrentStudent != null)
                {
                    var studentId = _session.CurrentStudent.StudentId;
                    // Only the new answers are applied here because the review answers were
                    // applied in OnReviewExamCompletedAsync.
                    var examOutcomes = await _speakingSession.ApplyExamStatusAsync(
                        studentId, Session.SessionUnitNo, newResults,
                        !_isRestudy && Extra == null);
                    var summary = await _speakingSession.SaveExamStageAsync(studentId, _resultId, Session, _reviewOutcomes, examOutcomes);
                    score = summary.Score;
                    resultId = summary.ResultId;
                }
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] FinalizeSessionAsync 예외:", ex); }

            // 녹음분만 — 이 판에서 실제 발음한 것(복습분+새읽기분)만(누적X), 합비 기록
            if (resultId > 0 && _session.CurrentStudent != null)
            {
                try
                {
                    var recStore = _services.GetRequiredService<Selmelin.Learning.Speaking.Services.SpeakingRecordingStore>();
                    int saved = 0;
                    foreach (var r in combined)
                    {
                        // Each answer's audio is filed under the result id and sentence id; a null
                        // path means that sentence was not written.
                        var path = recStore.Save(_session.CurrentStudent.StudentId, resultId, r.Sentence.SentenceId, r.WavData);
                        if (path != null) saved++;
                    }
                }
                catch (Exception ex) { AppLog.Warn("[Speaking] 시험 녹음 저장 실패 (무시)", ex); }
            }

            // 틀린 문장 최대 10개 (한 번만 실패 → IsCorrect=false만 수집)
            var wrongSentences = combined
                .Where(r => !r.IsCorrect)
                .OrderBy(r => r.SelfGrade)
                .Take(FixMaxSentences)
                .Select(r => r.Sentence)
                .ToList();

            // With nothing wrong, the fix step is skipped and the step is reset before the result
            // screen.
            if (wrongSentences.Count == 0)
            {
                await ResetStepAsync();
                await ShowExamResultAsync(combined, score, resultId);
                return;
            }

            // 교정 단계 진입 — 3단계(3단계) 끝 기록 (4단계 = 교정 LOG)
            if (!_isRestudy && Extra == null) await SaveStepAsync(4);
            await ShowFixAsync(wrongSentences, combined, score, resultId);
        }

        /// <summary>
        /// Reuses the study screen in fix mode over the wrong sentences. When it finishes, the fix
        /// is logged for a real result row, the step is reset, and the result screen shows the
        /// score and answers passed in, so the fix step does not change the score.
        /// </summary>
        private async Task ShowFixAsync(List<SpeakingSentence> wrongSentences, IReadOnlyList<SpeakingExamResult> results, int score, long resultId)
        {
            try
            {
                var cdn = _services.GetRequiredService<ICdnService>();
                var sfxPlayer = _services.GetRequiredService<ISoundEffectPlayer>();
                var vm = new SpeakingStep1_StudyViewModel(
                    wrongSentences, _audioRecorder, _movieScorer, _speechGrader,
                    cdn, sfxPlayer, Session?.CurrentUnit ?? 0, isFixMode: true);
                vm.ExitRequested = () => _ = LeaveToDashboardAsync();
                vm.DevJumpToStep = DevJump;
                vm.Completed = async () =>
                {
                    await vm.CleanupAsync();
                    try
                    {
                        if (resultId > 0 && _session.CurrentStudent != null)
                            await _speakingSession.LogFixAsync(resultId, _session.CurrentStudent.StudentId, wrongSentences);
                    }
                    catch (Exception ex) { AppLog.Warn("[Speaking] 교정 LOG 실패", ex); }
                    await ResetStepAsync();
                    await ShowExamResultAsync(results, score, resultId);
                };
                await UpdateHeaderContextAsync(true);
                CurrentPhaseViewModel = vm;
                _host.StepShown("fix");
                await vm.InitializeAsync();
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] ShowFixAsync 예외:", ex); }
        }

        /// <summary>
        /// Resumes at the fix step by rebuilding answers from the stored logs. It uses _resultId
        /// when set, otherwise looks the result up by unit, and falls back to the review exam when
        /// none exists. Any exception ends the session.
        /// </summary>
        private async Task ShowFixReentryAsync(int unitNo)
        {
            try
            {
                var sid = _session.CurrentStudent!.StudentId;
                var resultId = _resultId > 0 ? _resultId : await _dataDb.GetSpeakingResultIdAsync(sid, unitNo);
                if (resultId == null) { AppLog.Info("[Speaking] 교정 재진입 — 결과 없음 → 복습 시험부터"); await ShowReviewExamAsync(); return; }
                var (inning, score) = await _dataDb.GetSpeakingResultHeadAsync(resultId.Value);
                // The stored result's inning replaces the one chosen at start so the resumed run
                // stays on that result.
                _inning = inning;
                var combined = new List<SpeakingExamResult>();
                var logs = await _dataDb.GetSpeakingLogsByResultIdAsync(resultId.Value);
                var allSentences = await _contentDb.GetSpeakingSentencesByIdsAsync(
                    logs.Where(l => l.Step == "step3").Select(l => l.SentenceId).Distinct().ToList());
                var sentencesById = allSentences.ToDictionary(s => s.SentenceId);
                // Logs whose sentence is no longer in the content database are skipped.
                foreach (var l in logs.Where(l => l.Step == "step3" && sentencesById.ContainsKey(l.SentenceId)))
                {
                    var ok = l.IsCorrect ?? false;
                    combined.Add(new SpeakingExamResult
                    {
                        Sentence = sentencesById[l.SentenceId],
                        RecognizedText = l.RecognizedText ?? "", MatchRatePercent = l.MatchRate ?? 0, IsCorrect = ok,
                        SelfGrade = l.SelfGrade is { } g ? g : (ok ? 2 : 0)
                    });
                }
                // Same selection as in FinalizeAndProceedAsync: wrong answers, lowest self grade
                // first, at most ten.
                var wrongSentences = combined
                    .Where(r => !r.IsCorrect)
                    .OrderBy(r => r.SelfGrade)
                    .Take(FixMaxSentences)
                    .Select(r => r.Sentence)
                    .ToList();
                if (wrongSentences.Count == 0) { await ResetStepAsync(); await ShowExamResultAsync(combined, score, resultId.Value); return; }
                await ShowFixAsync(wrongSentences, combined, score, resultId.Value);
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] 교정 이어하기 실패", ex); OnSessionCompleted(); }
        }

        /// <summary>복습 결과 되살리기. 3단 중간 이탈 — 1·2단의 틀린/SelfGrade가 휘발돼
        /// 4단 진입 시 빈 리스트라 교정이 안 붙던 것. LOG에서 채운다.</summary>
        private async Task RestoreReviewOutcomesAsync(long resultId)
        {
            try
            {
                var logs = await _dataDb.GetSpeakingLogsByResultIdAsync(resultId);
                var step3 = logs.Where(l => l.Step == "step3").ToList();
                // With no logs the lists keep the empty state set in StartUnitFlowAsync.
                if (step3.Count == 0) return;
                var sentences = await _contentDb.GetSpeakingSentencesByIdsAsync(step3.Select(l => l.SentenceId).Distinct().ToList());
                var byId = sentences.ToDictionary(s => s.SentenceId);
                var results = new List<SpeakingExamResult>();
                var outcomes = new List<SpeakingSentenceOutcome>();
                foreach (var l in step3)
                {
                    if (!byId.TryGetValue(l.SentenceId, out var s)) continue;
                    var ok = l.IsCorrect ?? false;
                    // Same defaults as the reentry path: 2 when correct and 0 when wrong if no
                    // self grade was stored.
                    var grade = l.SelfGrade ?? (ok ? 2 : 0);
                    var before = l.MasteryBefore ?? 0;
                    // A missing after-value falls back to the before-value, so GradeUpgraded is
                    // false and FromGrade equals ToGrade.
                    var after = l.MasteryAfter ?? before;
                    results.Add(new SpeakingExamResult
                    {
                        Sentence = s, RecognizedText = l.RecognizedText ?? "", MatchRatePercent = l.MatchRate ?? 0,
                        IsCorrect = ok, SelfGrade = grade
                    });
                    outcomes.Add(new SpeakingSentenceOutcome
                    {
                        Sentence = s, IsCorrect = ok, SelfGrade = grade,
                        MatchRate = l.MatchRate ?? 0, RecognizedText = l.RecognizedText ?? "",
                        BeforeMastery = before, AfterMastery = after,
                        GradeUpgraded = SpeakingSessionService.GradeIndexOf(after) > SpeakingSessionService.GradeIndexOf(before),
                        FromGrade = SpeakingSessionService.GradeIndexOf(before), ToGrade = SpeakingSessionService.GradeIndexOf(after)
                    });
                }
                // Both lists are replaced only after every log is processed, so a failure part way
                // leaves the earlier empty lists in place.
                _reviewExamResults = results;
                _reviewOutcomes = outcomes;
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] 복습 결과 되살리기 실패 — 넘어감", ex); }
        }
        /// <summary>
        /// Callback handed to every phase view model; it starts the jump without awaiting it.
        /// </summary>
        private void DevJump(int step)
        {
            _ = DevJumpToStepAsync(step);
        }

        /// <summary>
        /// Works only when the step-jump flag is on and no jump is running. The current study or
        /// exam screen is cleaned up first. Step 4 resumes the stored fix if a result exists;
        /// otherwise it opens a fix step over the first three new sentences with no answers, score
        /// 0 and result id 0, so nothing is logged or completed.
        /// </summary>
        private async Task DevJumpToStepAsync(int step)
        {
            if (!SpeakingModule.DevStepJump || _devJumping) return;
            _devJumping = true;
            try
            {
                if (CurrentPhaseViewModel is SpeakingStep1_StudyViewModel a) await a.CleanupAsync();
                else if (CurrentPhaseViewModel is SpeakingStep2_ExamViewModel b) await b.CleanupAsync();
                if (Session == null) return;
                switch (step)
                {
                    case 1: await ShowReviewExamAsync(); break;
                    case 2: await ShowStudyAsync(); break;
                    case 3: await ShowNewExamAsync(); break;
                    case 4:
                        var sid = _session.CurrentStudent?.StudentId ?? 0;
                        var resultId = sid > 0 ? await _dataDb.GetSpeakingResultIdAsync(sid, Session.CurrentUnit) : null;
                        if (resultId == null)
                        {
                            await ShowFixAsync(Session.NewSentences.Take(3).ToList(), new List<SpeakingExamResult>(), 0, 0);
                        }
                        else
                        {
                            await ShowFixReentryAsync(Session.CurrentUnit);
                        }
                        break;
                }
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] 단계 건너뛰기 실패", ex); }
            finally { _devJumping = false; }
        }

        /// <summary>
        /// Walks units downward from fromUnit to 1 and shows the first saved result that has usable
        /// exam logs. Closing it ends the session rather than checking units. Returns false when no
        /// unit qualifies.
        /// </summary>
        private async Task<bool> DevShowSavedResultAsync(int studentId, int fromUnit)
        {
            for (var uno = fromUnit; uno >= 1; uno--)
            {
                var resultId = await _dataDb.GetSpeakingResultIdAsync(studentId, uno);
                if (resultId == null) continue;
                var (_, score) = await _dataDb.GetSpeakingResultHeadAsync(resultId.Value);
                var logs = await _dataDb.GetSpeakingLogsByResultIdAsync(resultId.Value);
                var examLogs = logs.Where(l => l.Step == "step3").ToList();
                var sentences = await _contentDb.GetSpeakingSentencesByIdsAsync(examLogs.Select(l => l.SentenceId).Distinct().ToList());
                var sentencesById = sentences.ToDictionary(s => s.SentenceId);
                var results = examLogs
                    .Where(l => sentencesById.ContainsKey(l.SentenceId))
                    .Select(l => new SpeakingExamResult
                    {
                        Sentence = sentencesById[l.SentenceId],
                        RecognizedText = l.RecognizedText ?? "",
                        MatchRatePercent = l.MatchRate ?? 0,
                        IsCorrect = l.IsCorrect ?? false,
                        SelfGrade = l.SelfGrade ?? (l.IsCorrect == true ? 2 : 0)
                    })
                    .ToList();
                if (results.Count == 0) continue;
                await UpdateHeaderContextAsync(false);
                var vm = new SpeakingExamResultViewModel(results, score, uno, cdn: _services.GetRequiredService<ICdnService>());
                vm.CloseRequested = () => OnSessionCompleted();
                vm.PointsRequested = () => OnSessionCompleted(thenPoints: true);
                CurrentPhaseViewModel = vm;
                _ = LoadAwardedPointsAsync(vm, resultId.Value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Step numbers go through the host, which applies the store's SkipStepSave setting.
        /// </summary>
        private Task SaveStepAsync(int step) => _host.StepDoneAsync(step);

        /// <summary>
        /// Sets the stored current step back to 0 so the next start does not offer a resume. Extra
        /// lessons are skipped; restudy lessons are not, and a failure is only logged.
        /// </summary>
        private async Task ResetStepAsync()
        {
            if (Extra != null) return;
            try { if (_session.CurrentStudent != null) await _dataDb.UpdateSpeakingCurrentStepAsync(_session.CurrentStudent.StudentId, 0); }
            catch (Exception ex) { AppLog.Warn("[Speaking] 단계 리셋 실패", ex); }
        }

        /// <summary>
        /// Shows the result screen and, when a result row exists, completes the lesson with the
        /// host and starts loading the point award without waiting. Closing it checks whether every
        /// unit is done before leaving.
        /// </summary>
        private async Task ShowExamResultAsync(IReadOnlyList<SpeakingExamResult> results, int score, long resultId = 0)
        {
            AppLog.Info($"[Speaking] 시험결과 화면 — 문장수:{results.Count} 정답:{results.Count(r => r.IsCorrect)} 점수:{score}");
            await UpdateHeaderContextAsync(false);
            if (resultId > 0) await _host.CompleteAsync(new ResultBody { Score = score }, false);
            var vm = new SpeakingExamResultViewModel(results, score, Session?.CurrentUnit ?? 0,
                cdn: _services.GetRequiredService<ICdnService>(), newSentenceIds: Session?.NewSentences.Select(s => s.SentenceId).ToList());
            vm.CloseRequested = () => CheckAndAdvanceAsync();
            vm.PointsRequested = () => CheckAndAdvanceAsync(thenPoints: true);
            CurrentPhaseViewModel = vm;
            _host.StepShown("result");
            if (resultId > 0) _ = LoadAwardedPointsAsync(vm, resultId);
        }

        /// <summary>
        /// Waits for the host to report points for the result; only a positive amount is stored and
        /// shown. The update is sent through the application dispatcher so the view model changes
        /// on the UI thread.
        /// </summary>
        private async Task LoadAwardedPointsAsync(SpeakingExamResultViewModel vm, long resultId)
        {
            int points;
            try
            {
                points = await _host.WaitAwardAsync(resultId);
                if (points > 0)
                {
                    _awardedPoints = points;
                    await Application.Current.Dispatcher.InvokeAsync(() => vm.SetAwardedPoints(points));
                }
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] 적립 포인트 조회 실패", ex); }
        }

        /// <summary>
        /// Extra lessons finish at once. Otherwise the first unit in _unitNos not completed today
        /// sends the student back to the start screen; if all are complete the session ends,
        /// optionally on the points page. Any exception ends the session on the dashboard.
        /// </summary>
        private async Task CheckAndAdvanceAsync(bool thenPoints = false)
        {
            try
            {
                var studentId = _session.CurrentStudent!.StudentId;
                if (Extra != null) { OnSessionCompleted(thenPoints: thenPoints); return; }
                int? incompleteUnit = null;
                foreach (var uno in _unitNos)
                {
                    if (!await _dataDb.IsSpeakingUnitCompletedTodayAsync(studentId, uno)) { incompleteUnit = uno; break; }
                }
                if (incompleteUnit != null) { AppLog.Info($"[Speaking] 단원 {incompleteUnit} 미완료 → 세션 시작"); await ShowSessionStartAsync(); return; }
                OnSessionCompleted(thenPoints: thenPoints);
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] CheckAndAdvanceAsync 예외", ex); OnSessionCompleted(); }
        }

        /// <summary>
        /// Course and unit names are looked up only when the session has a stored location;
        /// otherwise both are passed as null.
        /// </summary>
        private async Task UpdateHeaderContextAsync(bool isLearning)
        {
            string? courseName = null;
            string? unitName = null;
            if (Session?.UserLoc != null)
            {
                courseName = await _contentDb.GetSpeakingCourseNameByLevelAsync(Session.CurrentLevel);
                var unit = await _contentDb.GetSpeakingUnitByCourseNoAsync(Session.CurrentLevel, Session.CurrentUnit);
                unitName = unit?.UnitTitle;
            }
            _host.SetLearning(isLearning);
            _host.SetHeaderContext(courseName, unitName);
        }

        /// <summary>
        /// Called by the host to stop. Cleanup of a study or exam screen is started without
        /// awaiting, and clearing the screen reports StepLeft.
        /// </summary>
        public void StopLearning()
        {
            try
            {
                if (CurrentPhaseViewModel is SpeakingStep1_StudyViewModel a) _ = a.CleanupAsync();
                else if (CurrentPhaseViewModel is SpeakingStep2_ExamViewModel b) _ = b.CleanupAsync();
                CurrentPhaseViewModel = null!;
            }
            catch (Exception ex) { AppLog.Warn("[Speaking] StopLearning 실패", ex); }
        }

        /// <summary>
        /// Clears the screen before navigating so StepLeft is reported first.
        /// </summary>
        private async Task LeaveToDashboardAsync()
        {
            CurrentPhaseViewModel = null!;
            await _host.GoDashboardAsync();
        }

        /// <summary>
        /// Async void so it can be called from plain callbacks; its exceptions are caught here
        /// because nothing could observe them otherwise. The points page receives _resultId.
        /// </summary>
        private async void OnSessionCompleted(bool thenPoints = false)
        {
            try
            {
                CurrentPhaseViewModel = null!;
                if (thenPoints) await _host.GoPointsAsync(_resultId); else await _host.GoDashboardAsync();
            }
            catch (Exception ex) { AppLog.Warn("[ERROR] Speaking OnSessionCompleted 실패", ex); }
        }
    }
}

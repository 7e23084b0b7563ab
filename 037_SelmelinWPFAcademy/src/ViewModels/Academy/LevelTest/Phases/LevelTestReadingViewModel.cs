/*
 * Runs the timed reading part of the level test on at most two levels, built from the word and
 * grammar final levels. The lower of those two levels is tested first, with every reading item at
 * that level loaded at once. After that comes every item at the next level up, unless the lower
 * level is already at the ceiling of 10. Each item has a 60 s countdown, and each answer is
 * graded, logged with batch number 1 or 2 and counted for its phase. Once the phases are done, the
 * session service turns the starting level and both counts into the final reading level, which is
 * stored before OnReadingCompleted is invoked.
 */
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Selmelin.WPF.Academy.ViewModels.Academy.LevelTest.Phases
{
    public class LevelTestReadingViewModel : BaseViewModel
    {
        // =========================
        // 서비스 / 의존성
        // =========================

        private readonly LevelTestSessionService _sessionService;
        private readonly DataDatabaseService _dataDb;

        // =========================
        // 내부 상태
        // =========================

        private LevelTestSession _session;
        private int _minLevel;            // min(어휘최종, 문법최종)
        private bool _isUpperPhase;       // 상위잇값 단계 여부  min+1
        /// <summary>
        /// Position in the current phase's list, reset to 0 every time a phase is loaded.
        /// </summary>
        private int _currentItemIndex;
        private int _minCorrectCount;     // min 잇값 정답 수
        private int _upperCorrectCount;   // min+1 잇값 정답 수

        /// <summary>
        /// Holds all items of one level rather than a fixed-size batch.
        /// </summary>
        private List<LevelTestReadingItem> _currentBatchItems = new List<LevelTestReadingItem>();

        // =========================
        // 타이머 관련
        // 제한시간 60초
        // =========================

        private const int TimeLimitSec = 60;
        /// <summary>
        /// When the lower level is already at this ceiling, the upper phase is skipped and its
        /// count stays 0.
        /// </summary>
        private const int MaxLevel = 10;          // 잇값 상한 10
        /// <summary>
        /// How long the time-up overlay stays visible before the automatic submission.
        /// </summary>
        private const int TimeUpOverlayMs = 1000;

        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// Compared with the submission time to fill TimeSpentSec in the log.
        /// </summary>
        private DateTime _itemShownAt;

        // =========================
        // UI 바인딩 필드
        // =========================

        private string _sentence = string.Empty;
        private string _studentAnswer = string.Empty;
        private int _remainingSec;
        private bool _isTimeUpOverlay;
        private bool _isBusy;

        // =========================
        // View 전환 통지용
        // =========================

        public Action OnReadingCompleted { get; set; }

        // =========================
        // UI 바인딩 프로퍼티
        // =========================

        public string Sentence
        {
            get => _sentence;
            private set => SetProperty(ref _sentence, value);
        }

        public string StudentAnswer
        {
            get => _studentAnswer;
            set
            {
                SetProperty(ref _studentAnswer, value);
                // Re-queries SubmitCommand so the button is enabled once the answer holds a
                // non-whitespace character.
                SubmitCommand?.RaiseCanExecuteChanged();
            }
        }

        public int RemainingSec
        {
            get => _remainingSec;
            private set
            {
                SetProperty(ref _remainingSec, value);
                // IsTimeUrgent is computed from _remainingSec, so it has to be notified on every
                // tick.
                OnPropertyChanged(nameof(IsTimeUrgent));
            }
        }

        // 5초 이하일 때 카운트다운 숫자가 빨갛게 변함
        public bool IsTimeUrgent => _remainingSec <= 5 && _remainingSec > 0;

        public bool IsTimeUpOverlay
        {
            get => _isTimeUpOverlay;
            private set => SetProperty(ref _isTimeUpOverlay, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                SetProperty(ref _isBusy, value);
                // Submit is disabled while a phase is loading or an answer is being graded.
                SubmitCommand?.RaiseCanExecuteChanged();
            }
        }

        // =========================
        // 커맨드
        // =========================

        public RelayCommand SubmitCommand { get; }

        // =========================
        // 생성자
        // =========================

        public LevelTestReadingViewModel(
            LevelTestSessionService sessionService,
            DataDatabaseService dataDb)
        {
            _sessionService = sessionService;
            _dataDb = dataDb;

            // The time-up path calls SubmitInternalAsync directly and is not subject to this
            // check.
            SubmitCommand = new RelayCommand(
                execute: async () => await SubmitAsync(),
                canExecute: () => !IsBusy && !string.IsNullOrWhiteSpace(StudentAnswer));
        }

        // =========================
        // 초기화
        // =========================

        public void Initialize(LevelTestSession session)
        {
            _session = session;
            // For example, a word level of 4 and a grammar level of 6 give a lower phase at 4 and
            // an upper phase at 5.
            _minLevel = Math.Min(session.WordFinalLevel, session.GrammarFinalLevel);
            // All phase flags and counters are reset here, so Initialize must run before
            // InitializeAsync.
            _isUpperPhase = false;
            _currentItemIndex = 0;
            _minCorrectCount = 0;
            _upperCorrectCount = 0;
        }

        public async Task InitializeAsync()
        {
            // Without a prior Initialize call nothing is loaded.
            if (_session == null) return;
            await LoadCurrentPhaseAsync();
        }

        // =========================
        // 배치 로드 / 문항 표시
        // =========================

        /// <summary>
        /// 현재 단계(min 또는 min+1)의 독해 문항 전체를 로드하고 첫 문항을 표시한다.
        /// 독해는 계단식 아님 — 잇값에 속한 문항 전체를 한 번에 로드
        /// </summary>
        private async Task LoadCurrentPhaseAsync()
        {
            IsBusy = true;
            try
            {
                // The target level follows the phase flag, so ProcessPhaseEndAsync sets the flag
                // before calling back in here.
                int targetLevel = _isUpperPhase ? _minLevel + 1 : _minLevel;
                _currentBatchItems = await _sessionService.LoadReadingBatchAsync(targetLevel);
                _currentItemIndex = 0;

                // Neither counter is increased for an empty level; an empty upper phase goes
                // straight to completion.
                if (_currentBatchItems.Count == 0)
                {
                    // 문항이 없으면 해당 단계 정답 0으로 처리하고 다음 단계로
                    await ProcessPhaseEndAsync();
                    // The return skips ShowCurrentItem; the finally still clears IsBusy after the
                    // nested phase handling ends.
                    return;
                }

                ShowCurrentItem();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ShowCurrentItem()
        {
            if (_currentItemIndex >= _currentBatchItems.Count) return;

            var item = _currentBatchItems[_currentItemIndex];
            Sentence = item.Sentence;
            StudentAnswer = string.Empty;

            _itemShownAt = DateTime.Now;
            // Every reading item uses the same 60 s limit.
            StartCountdown(TimeLimitSec);
        }

        // =========================
        // 타이머 처리
        // =========================

        private void StartCountdown(int limitSec)
        {
            // Stopping first ensures a leftover timer cannot keep ticking alongside the new one.
            StopCountdown();
            RemainingSec = limitSec;

            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _countdownTimer.Tick += OnCountdownTick;
            _countdownTimer.Start();
        }

        private void StopCountdown()
        {
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                _countdownTimer.Tick -= OnCountdownTick;
                _countdownTimer = null;
            }
        }

        /// <summary>
        /// async void because it is a timer event handler; RemainingSec reaches 0 on the sixtieth
        /// tick.
        /// </summary>
        private async void OnCountdownTick(object sender, EventArgs e)
        {
            RemainingSec--;
            if (RemainingSec <= 0)
            {
                // The timer is stopped before the awaited overlay, so no further ticks arrive
                // during the delay.
                StopCountdown();
                await HandleTimeUpAsync();
            }
        }

        private async Task HandleTimeUpAsync()
        {
            // While the overlay is shown, SubmitAsync returns early, so only the automatic
            // submission is recorded for this item.
            IsTimeUpOverlay = true;
            await Task.Delay(TimeUpOverlayMs);
            IsTimeUpOverlay = false;
            await SubmitInternalAsync(isAutoSubmit: true);
        }

        // =========================
        // 답 제출 처리
        // =========================

        private async Task SubmitAsync()
        {
            // Ignores a manual submit that arrives while the time-up overlay is up.
            if (IsTimeUpOverlay) return;
            StopCountdown();
            await SubmitInternalAsync(isAutoSubmit: false);
        }

        private async Task SubmitInternalAsync(bool isAutoSubmit)
        {
            // Ignores a submission when there is no session or when the index is past the list.
            if (_session == null || _currentItemIndex >= _currentBatchItems.Count) return;

            IsBusy = true;
            try
            {
                var item = _currentBatchItems[_currentItemIndex];
                // Captured first because ShowCurrentItem clears StudentAnswer for the next item.
                var answerSnapshot = StudentAnswer;
                // Elapsed time is rounded to whole seconds, so 59.4 s is logged as 59.
                var timeSpentSec = (int)Math.Round((DateTime.Now - _itemShownAt).TotalSeconds);

                bool isCorrect = await _sessionService.GradeReadingAnswerAsync(item, answerSnapshot);

                // Both values come from the phase flag: the lower phase logs its level with batch
                // 1, and the upper phase logs the level above with batch 2.
                int targetLevel = _isUpperPhase ? _minLevel + 1 : _minLevel;
                int batchNo = _isUpperPhase ? 2 : 1;

                var log = new LevelTestLogEntry
                {
                    SubmissionId = _session.SubmissionId,
                    Phase = "READING",
                    Level = targetLevel,
                    BatchNo = batchNo,
                    QuestionId = item.ReadingId,
                    StudentAnswer = answerSnapshot,
                    IsCorrect = isCorrect,
                    TimeSpentSec = timeSpentSec,
                    AnsweredAt = DateTime.Now.ToString("o")
                };

                _session.Logs.Add(log);
                await _dataDb.InsertLevelTestLogAsync(
                    _session.SubmissionId, "READING", targetLevel, batchNo,
                    item.ReadingId, answerSnapshot, isCorrect, timeSpentSec);

                // Each correct answer is counted for the phase it was given in, which is what
                // JudgeReadingFinalAsync receives.
                if (isCorrect)
                {
                    if (_isUpperPhase) _upperCorrectCount++;
                    else _minCorrectCount++;
                }

                _currentItemIndex++;
                if (_currentItemIndex < _currentBatchItems.Count)
                {
                    ShowCurrentItem();
                }
                else
                {
                    // Reached after the last item of the phase has been logged.
                    await ProcessPhaseEndAsync();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        // =========================
        // 단계 종료 처리
        // =========================

        private async Task ProcessPhaseEndAsync()
        {
            if (!_isUpperPhase)
            {
                // min 잇값 소진 → 상한이면 즉시 완료, 아니면 min+1 단계로
                if (_minLevel >= MaxLevel)
                {
                    // For example, a lower level of 10 completes here with an upper count of 0.
                    await CompleteReadingAsync();
                }
                else
                {
                    // The flag is set before the reload so that LoadCurrentPhaseAsync targets the
                    // lower level plus one.
                    _isUpperPhase = true;
                    await LoadCurrentPhaseAsync();
                }
            }
            else
            {
                // The upper phase is always the last one.
                await CompleteReadingAsync();
            }
        }

        private async Task CompleteReadingAsync()
        {
            if (_session == null) return;

            // Stopped so that no countdown outlives the reading phase.
            StopCountdown();

            // The final level is decided by the service from the lower level and the two correct
            // counts.
            int finalLevel = await _sessionService.JudgeReadingFinalAsync(
                _minLevel, _minCorrectCount, _upperCorrectCount);

            // Saved to the session before the database update and the completion callback.
            _session.ReadingFinalLevel = finalLevel;
            await _dataDb.UpdateLevelTestSubmissionReadingFinalLevelAsync(
                _session.SubmissionId, finalLevel);

            // Invoked only after the final level has been written to the database.
            OnReadingCompleted?.Invoke();
        }
    }

}

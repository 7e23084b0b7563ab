/*
 * Runs the timed grammar part of the level test in batches, starting from the level the word phase
 * confirmed. Initialize must be called before InitializeAsync, which otherwise returns without
 * loading anything. Each item gets its own countdown of 30 s for SHORT items and 60 s for any
 * other type. An answer is submitted either through SubmitCommand or automatically when the time
 * runs out, then graded by the session service and logged both in the session and in the database.
 * When a batch ends, the service's decision either moves the level, adds another batch at the same
 * level, or confirms a final level, which is stored before OnGrammarCatCompleted is invoked.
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
    public class LevelTestGrammarViewModel : BaseViewModel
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
        /// <summary>
        /// Level of the batch in progress; it changes only on a MoveUp or MoveDown decision.
        /// </summary>
        private int _currentLevel;
        /// <summary>
        /// Batch number passed to both the loader and the decision call, and replaced by the
        /// decision's NextBatchNo.
        /// </summary>
        private int _currentBatchNo;
        /// <summary>
        /// Flag passed back into DecideGrammarBatchAsync and overwritten by ArrivedFromUpperForNext
        /// after each move or added batch.
        /// </summary>
        private bool _arrivedFromUpper;

        // 현재 배치 문항 리스트와 진행 인덱스
        private List<LevelTestGrammarItem> _currentBatchItems = new List<LevelTestGrammarItem>();
        private int _currentItemIndex;
        /// <summary>
        /// Reset to 0 on every batch load, so it counts only the correct answers of the current
        /// batch.
        /// </summary>
        private int _currentBatchCorrectCount;

        // =========================
        // 타이머 관련 상수 및 필드
        // SHORT = 30초, ESSAY = 60초
        // =========================

        private const int ShortTimeLimitSec = 30;
        private const int EssayTimeLimitSec = 60;
        /// <summary>
        /// How long the time-up overlay stays visible before the automatic submission.
        /// </summary>
        private const int TimeUpOverlayMs = 1000;

        /// <summary>
        /// Only one timer exists at a time; StartCountdown discards any earlier one before creating
        /// a new one.
        /// </summary>
        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// Compared with the submission time to fill TimeSpentSec in the log.
        /// </summary>
        private DateTime _itemShownAt;        // 문항이 화면에 뜬 시각

        // =========================
        // UI 바인딩 필드
        // =========================

        private string _direction = string.Empty;
        private string _questionText = string.Empty;
        private bool _isShortQuestion;
        private bool _isEssayQuestion;
        private string _studentAnswer = string.Empty;
        private int _remainingSec;
        private bool _isTimeUpOverlay;
        private bool _isBusy;

        // =========================
        // View 전환 통지용
        // =========================

        public Action OnGrammarCatCompleted { get; set; }

        // =========================
        // UI 바인딩 프로퍼티
        // =========================

        public string Direction
        {
            get => _direction;
            private set => SetProperty(ref _direction, value);
        }

        public string QuestionText
        {
            get => _questionText;
            private set => SetProperty(ref _questionText, value);
        }

        public bool IsShortQuestion
        {
            get => _isShortQuestion;
            private set => SetProperty(ref _isShortQuestion, value);
        }

        public bool IsEssayQuestion
        {
            get => _isEssayQuestion;
            private set => SetProperty(ref _isEssayQuestion, value);
        }

        public string StudentAnswer
        {
            get => _studentAnswer;
            set
            {
                SetProperty(ref _studentAnswer, value);
                // Re-queries SubmitCommand so the button is enabled as soon as the answer holds a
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

        // 타임아웃 1초 동안 화면을 덮는 오버레이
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
                // Submit is disabled while a load, grading or time-up delay is in progress.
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

        public LevelTestGrammarViewModel(
            LevelTestSessionService sessionService,
            DataDatabaseService dataDb)
        {
            _sessionService = sessionService;
            _dataDb = dataDb;

            // Time-outs do not go through this check, because OnCountdownTick calls
            // SubmitInternalAsync directly with whatever answer is present.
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
            // The grammar phase starts at the word phase's final level, so the word phase must
            // have completed on this session first.
            _currentLevel = session.WordFinalLevel;
            _currentBatchNo = 1;
            _arrivedFromUpper = false;
            _currentItemIndex = 0;
            _currentBatchCorrectCount = 0;
        }

        public async Task InitializeAsync()
        {
            // Without a prior Initialize call nothing is loaded and no question is shown.
            if (_session == null) return;
            await LoadNextBatchAsync();
        }

        // =========================
        // 배치 로드 / 문항 표시
        // =========================

        /// <summary>
        /// 현재 잇값으로 문법 문항 10개를 로드하고 첫 문항을 표시한다.
        /// 계단식: 배치마다 잇값 재조회
        /// </summary>
        private async Task LoadNextBatchAsync()         
        {
            // IsBusy blocks submission during the load, and the finally clears it even when
            // loading throws.
            IsBusy = true;
            try
            {
                _currentBatchItems = await _sessionService.LoadGrammarBatchAsync(
                    _currentLevel, _currentBatchNo);

                _currentItemIndex = 0;
                _currentBatchCorrectCount = 0;

                // If the loaded batch is empty, ShowCurrentItem returns at once and no countdown
                // starts.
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

            Direction = item.Direction;
            QuestionText = item.QuestionText;
            StudentAnswer = string.Empty;

            // Only the exact string "SHORT" counts as short; any other type is shown as an essay
            // with the 60 s limit.
            bool isShort = item.QuestionType == "SHORT";
            IsShortQuestion = isShort;
            IsEssayQuestion = !isShort;

            int timeLimit = isShort ? ShortTimeLimitSec : EssayTimeLimitSec;

            // The timestamp is taken right before the countdown starts, so the time spent covers
            // the time the item was on screen.
            _itemShownAt = DateTime.Now;
            StartCountdown(timeLimit);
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
        /// async void because it is a timer event handler; with a 30 s limit, RemainingSec reaches
        /// 0 on the thirtieth tick.
        /// </summary>
        private async void OnCountdownTick(object sender, EventArgs e)
        {
            RemainingSec--;
            if (RemainingSec <= 0)
            {
                // The timer is stopped before the awaited overlay, so no further ticks arrive
                // during the one-second delay.
                StopCountdown();
                await HandleTimeUpAsync();
            }
        }

        /// <summary>
        /// 타임아웃 처리: 오버레이 1초 표시 후 자동 오답 제출
        /// </summary>
        private async Task HandleTimeUpAsync()
        {
            // Setting IsBusy disables manual submission while the overlay is shown;
            // SubmitInternalAsync's finally clears it again.
            IsBusy = true;
            IsTimeUpOverlay = true;
            await Task.Delay(TimeUpOverlayMs);
            IsTimeUpOverlay = false;
            // The automatic submission grades the current answer as typed, which may be empty.
            await SubmitInternalAsync(isAutoSubmit: true);
        }

        // =========================
        // 답 제출 처리
        // =========================

        /// <summary>
        /// 수동 제출 명령
        /// </summary>
        private async Task SubmitAsync()
        {
            // The countdown is stopped before grading, so a tick cannot trigger the time-up path
            // for the same item.
            StopCountdown();
            await SubmitInternalAsync(isAutoSubmit: false);
        }

        /// <summary>
        /// 수동/자동 제출 공통 처리 로직
        /// </summary>
        private async Task SubmitInternalAsync(bool isAutoSubmit)
        {
            // Ignores a submission when there is no session or when the index is already past the
            // batch.
            if (_session == null || _currentItemIndex >= _currentBatchItems.Count) return;

            IsBusy = true;
            try
            {
                var item = _currentBatchItems[_currentItemIndex];
                // The answer is captured first because ShowCurrentItem clears StudentAnswer when
                // the next item is shown.
                var answerSnapshot = StudentAnswer;
                // Elapsed time is rounded to whole seconds, so 12.6 s is logged as 13.
                var timeSpentSec = (int)Math.Round((DateTime.Now - _itemShownAt).TotalSeconds);

                bool isCorrect = await _sessionService.GradeGrammarAnswerAsync(item, answerSnapshot);

                var log = new LevelTestLogEntry
                {
                    SubmissionId = _session.SubmissionId,
                    Phase = "GRAMMAR",
                    Level = _currentLevel,
                    BatchNo = _currentBatchNo,
                    QuestionId = item.GrammarId,
                    StudentAnswer = answerSnapshot,
                    IsCorrect = isCorrect,
                    TimeSpentSec = timeSpentSec,
                    AnsweredAt = DateTime.Now.ToString("o")
                };

                // The entry is added to the in-memory log before the database insert, which
                // receives the same values.
                _session.Logs.Add(log);
                await _dataDb.InsertLevelTestLogAsync(
                    _session.SubmissionId, "GRAMMAR", _currentLevel, _currentBatchNo,
                    item.GrammarId, answerSnapshot, isCorrect, timeSpentSec);

                if (isCorrect)
                    _currentBatchCorrectCount++;

                // Moving to the next item starts its own countdown inside ShowCurrentItem.
                _currentItemIndex++;
                if (_currentItemIndex < _currentBatchItems.Count)
                {
                    ShowCurrentItem();
                }
                else
                {
                    // 배치 완료 → 잇값 재조회 후 다음 배치 or 최종 결과 저장
                    await ProcessBatchEndAsync();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        // =========================
        // 배치 종료 처리
        // =========================

        private async Task ProcessBatchEndAsync()
        {
            // The service decides from the level, the batch's correct count, the batch number and
            // the arrival flag.
            var decision = await _sessionService.DecideGrammarBatchAsync(
                _currentLevel, _currentBatchCorrectCount, _currentBatchNo, _arrivedFromUpper);

            switch (decision.Decision)
            {
                case LevelTestDecision.MoveUp:
                case LevelTestDecision.MoveDown:
                    // MoveUp and MoveDown take the new level as well as the next batch number and
                    // flag.
                    _currentLevel = decision.NextLevel;
                    _currentBatchNo = decision.NextBatchNo;
                    _arrivedFromUpper = decision.ArrivedFromUpperForNext;
                    await LoadNextBatchAsync();
                    break;

                case LevelTestDecision.AddTen:
                    // AddTen keeps the same level and only changes the batch number and flag
                    // before loading again.
                    _currentBatchNo = decision.NextBatchNo;
                    _arrivedFromUpper = decision.ArrivedFromUpperForNext;
                    await LoadNextBatchAsync();
                    break;

                case LevelTestDecision.Confirm:
                    // Confirm ends the phase with the level chosen by the service.
                    await CompleteGrammarCatAsync(decision.FinalLevel);
                    break;
            }
        }

        private async Task CompleteGrammarCatAsync(int finalLevel)
        {
            if (_session == null) return;

            // Stopped again so that no countdown outlives the grammar phase.
            StopCountdown();

            // Stored on the session because the reading phase reads GrammarFinalLevel to choose
            // its starting level.
            _session.GrammarFinalLevel = finalLevel;
            await _dataDb.UpdateLevelTestSubmissionGrammarFinalLevelAsync(
                _session.SubmissionId, finalLevel);

            // Invoked only after the database update has completed.
            OnGrammarCatCompleted?.Invoke();
        }
    }
}

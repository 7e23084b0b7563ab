/*
 * Runs the grammar section as a band-based adaptive test. Initialize derives the start band, the
 * floor band and the band's entrance level from the session, and InitializeAsync loads that band.
 * A band's items are its two batches at the entrance level, shown one at a time under a 30 or 60
 * second countdown. Each submitted, skipped or timed-out answer is graded, logged to the session
 * and the database, and counted. The counts then go to DecideGrammarBandAsync, which says to
 * continue, move to another band (reloading it with fresh counters), or confirm a final level,
 * which is stored before OnGrammarCatCompleted fires.
 */
using Selmelin.Learning.LevelTest.Services;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
/// <summary>
/// 문법 영역 CAT ViewModel.
///
/// 먼저 밴드(레벨)를 정한 뒤 그 레벨의 배치 1·2 문항을 합쳐
/// 1문항씩 제시하고, 문항마다 밴드 판정을 받아 진행한다.
/// </summary>
public class LevelTestGrammarViewModel : BaseViewModel
{
    private readonly LevelTestSessionService _sessionService;
    private readonly DataDatabaseService _dataDb;

    private LevelTestSession? _session;
    /// <summary>
    /// Band index that decisions move between; _currentBandLevel is its entrance level, used both
    /// to load items and as the Level in answer logs.
    /// </summary>
    private int _currentBand;
    private int _currentBandLevel;
    private int _floorBand;
    /// <summary>
    /// Passed to every band decision; it starts as Start and is replaced by the decision's
    /// ArrivalForNext on each band move.
    /// </summary>
    private LevelTestArrival _arrival;

    /// <summary>
    /// Batch 1 items followed by batch 2 items; _currentItemIndex points at the item on screen.
    /// </summary>
    private List<Selmelin.WPF.Common.Models.Content.LevelTest.LevelTestGrammarItem> _bandItems = new();
    private int _currentItemIndex = 0;

    /// <summary>
    /// Per-band tallies, cleared whenever a band is (re)loaded.
    /// </summary>
    private int _bandCorrectCount = 0;
    private int _bandWrongCount = 0;

    /// <summary>
    /// Set by the parent, which replaces this phase when it fires.
    /// </summary>
    public Action? OnGrammarCatCompleted { get; set; }

    // ── UI 상태 ───────────────────────────────────
    private string _direction = string.Empty;
    public string Direction
    {
        get => _direction;
        private set => SetProperty(ref _direction, value);
    }

    private string _questionText = string.Empty;
    public string QuestionText
    {
        get => _questionText;
        private set => SetProperty(ref _questionText, value);
    }

    private bool _isShortQuestion;
    public bool IsShortQuestion
    {
        get => _isShortQuestion;
        private set => SetProperty(ref _isShortQuestion, value);
    }

    private bool _isEssayQuestion;
    public bool IsEssayQuestion
    {
        get => _isEssayQuestion;
        private set => SetProperty(ref _isEssayQuestion, value);
    }

    private string _studentAnswer = string.Empty;
    public string StudentAnswer
    {
        get => _studentAnswer;
        set
        {
            // SubmitCommand is re-queried because it needs a non-blank answer.
            SetProperty(ref _studentAnswer, value);
            SubmitCommand?.RaiseCanExecuteChanged();
        }
    }

    // 단답 30초 / 서술형 60초 카운트다운.
    private const int ShortTimeLimitSec = 30;
    /// <summary>
    /// Items whose type is not "SHORT" get the 60-second limit.
    /// </summary>
    private const int EssayTimeLimitSec = 60;
    /// <summary>
    /// Length of the time-up notice, during which the commands are blocked.
    /// </summary>
    private const int TimeUpOverlayMs = 1000;

    private DispatcherTimer? _countdownTimer;
    /// <summary>
    /// Wall-clock time the item appeared, used only to compute the time spent; AnsweredAt in the
    /// log uses AppClock instead.
    /// </summary>
    private DateTime _itemShownAt;

    private int _remainingSec;
    /// <summary>
    /// The setter also notifies IsTimeUrgent (true for 1 to 5 seconds left) and RemainingText,
    /// which shows 30 as "0:30" and 60 as "1:00" and never goes below "0:00".
    /// </summary>
    public int RemainingSec
    {
        get => _remainingSec;
        private set
        {
            SetProperty(ref _remainingSec, value);
            OnPropertyChanged(nameof(IsTimeUrgent));
            OnPropertyChanged(nameof(RemainingText));
        }
    }
    /// <summary>5초 이하면 경고색(빨강)으로 전환.</summary>
    public bool IsTimeUrgent => _remainingSec <= 5 && _remainingSec > 0;
    /// <summary>타이머 표시 텍스트 (m:ss).</summary>
    public string RemainingText => TimeSpan.FromSeconds(Math.Max(0, _remainingSec)).ToString(@"m\:ss");

    private bool _isTimeUpOverlay = false;
    public bool IsTimeUpOverlay
    {
        get => _isTimeUpOverlay;
        private set => SetProperty(ref _isTimeUpOverlay, value);
    }

    // ── 액션 ─────────────────────────────────────
    private bool _isBusy = false;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Both commands are re-queried because each is disabled while busy.
            SetProperty(ref _isBusy, value);
            SubmitCommand?.RaiseCanExecuteChanged();
            SkipCommand?.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SubmitCommand { get; }
    public RelayCommand SkipCommand { get; }
    public Action? OnExitRequested { get; set; }
    public RelayCommand ExitCommand { get; }

    public LevelTestGrammarViewModel(LevelTestSessionService sessionService, DataDatabaseService dataDb)
    {
        _sessionService = sessionService;
        _dataDb = dataDb;

        // Submit needs a non-blank answer; Skip only needs the view model to be idle, so it
        // submits an empty answer.
        SubmitCommand = new RelayCommand(
            async () => await SubmitAsync(),
            () => !IsBusy && !string.IsNullOrWhiteSpace(StudentAnswer));

        SkipCommand = new RelayCommand(async () => await SkipAsync(), () => !IsBusy);
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    // 넘어가기 — 타이머 중단 후 현재 문항을 미답변으로 제출, 진행 정책은 SubmitAsync 와 동일(1문항 → 배치 판정).
    private async Task SkipAsync()
    {
        // The timer is stopped first so a tick cannot start a timeout submit while this one is
        // grading.
        StopCountdown();
        StudentAnswer = string.Empty;
        await SubmitInternalAsync(isAutoSubmit: false);
    }

    // ── 초기화 ────────────────────────────────────
    public void Initialize(LevelTestSession session)
    {
        _session = session;
        // The start band depends on the word final level, the grade and the grammar study period;
        // the floor band depends only on the grade.
        _currentBand = LevelTestSessionService.MapGrammarStartBand(session.WordFinalLevel, session.Grade, session.GrammarPeriod);
        _floorBand = LevelTestSessionService.GrammarFloorBand(session.Grade);
        _currentBandLevel = LevelTestSessionService.BandEntrance(_currentBand);
        _arrival = LevelTestArrival.Start;
        ResetBandCounters();
    }

    public async Task InitializeAsync()
    {
        if (_session is null) return;
        // Only meaningful after Initialize; without a session nothing loads.
        await LoadCurrentBandAsync();
    }

    private void ResetBandCounters()
    {
        _currentItemIndex = 0;
        _bandCorrectCount = 0;
        _bandWrongCount = 0;
    }

    /// <summary>
    /// 현재 밴드의 1·2 배치를 합쳐 완료/이월 판정 전에 1문항씩 제시한다.
    /// </summary>
    private async Task LoadCurrentBandAsync()
    {
        IsBusy = true;
        try
        {
            // Recomputed because ProcessBandDecisionAsync may have changed _currentBand before
            // calling this.
            _currentBandLevel = LevelTestSessionService.BandEntrance(_currentBand);
            var batch1 = await _sessionService.LoadGrammarBatchAsync(_currentBandLevel, 1);
            var batch2 = await _sessionService.LoadGrammarBatchAsync(_currentBandLevel, 2);
            _bandItems = new List<Selmelin.WPF.Common.Models.Content.LevelTest.LevelTestGrammarItem>(batch1.Count + batch2.Count);
            _bandItems.AddRange(batch1);
            _bandItems.AddRange(batch2);

            ResetBandCounters();

            // An empty band is judged at once with zero counts and the set marked exhausted, so
            // the decision can still move to another band or confirm a level.
            if (_bandItems.Count == 0)
            {
                // 이 밴드에 문항이 없으면 판정만 수행한다.
                var decision = await _sessionService.DecideGrammarBandAsync(
                    _currentBand, _bandCorrectCount, _bandWrongCount, isSetExhausted: true, _arrival, _floorBand);
                await ProcessBandDecisionAsync(decision);
                return;
            }

            ShowCurrentItem();
        }
        finally { IsBusy = false; }
    }

    // ── 문항 표시 ─────────────────────────────────
    private void ShowCurrentItem()
    {
        // Past the end of the band nothing changes on screen.
        if (_currentItemIndex >= _bandItems.Count) return;

        var item = _bandItems[_currentItemIndex];
        Direction = item.Direction;
        QuestionText = item.QuestionText;
        StudentAnswer = string.Empty;

        // Only the exact type "SHORT" counts as a short question, with the 30-second limit; every
        // other type is shown as essay with 60 seconds.
        var isShort = item.QuestionType == "SHORT";
        IsShortQuestion = isShort;
        IsEssayQuestion = !isShort;

        // 문제별 제한 시간 시작.
        var limit = isShort ? ShortTimeLimitSec : EssayTimeLimitSec;
        _itemShownAt = DateTime.Now;
        StartCountdown(limit);
    }

    // 남은 시간 카운트다운 유틸.
    private void StartCountdown(int limitSec)
    {
        // Any previous timer is removed first so only one countdown ticks. DispatcherTimer ticks
        // on the UI thread, so the bound properties are updated there.
        StopCountdown();
        RemainingSec = limitSec;
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += OnCountdownTick;
        _countdownTimer.Start();
    }

    private void StopCountdown()
    {
        // Unsubscribing and dropping the timer lets StartCountdown and repeated stops run safely
        // in any order.
        if (_countdownTimer is not null)
        {
            _countdownTimer.Stop();
            _countdownTimer.Tick -= OnCountdownTick;
            _countdownTimer = null;
        }
    }

    private async void OnCountdownTick(object? sender, EventArgs e)
    {
        // A 30-second limit reaches zero on the 30th tick; the timer is stopped before the timeout
        // work so it cannot tick again.
        RemainingSec -= 1;
        if (RemainingSec <= 0)
        {
            StopCountdown();
            await HandleTimeUpAsync();
        }
    }

    /// <summary>시간 초과 — 상단 알림 표시 후 해당 문항을 자동 제출한다.</summary>
    private async Task HandleTimeUpAsync()
    {
        // The notice shows for TimeUpOverlayMs with IsBusy set so Submit and Skip are blocked.
        // Whatever the student typed is then submitted as-is, not cleared.
        IsTimeUpOverlay = true;
        IsBusy = true;
        await Task.Delay(TimeUpOverlayMs);
        IsBusy = false;
        IsTimeUpOverlay = false;
        await SubmitInternalAsync(isAutoSubmit: true);
    }

    // ── 제출 처리 ─────────────────────────────────

    private async Task SubmitAsync()
    {
        StopCountdown();
        await SubmitInternalAsync(isAutoSubmit: false);
    }

    // 수동 제출과 시간 초과 자동 제출이 공유.
    private async Task SubmitInternalAsync(bool isAutoSubmit)
    {
        // Does nothing without a session or when every item of the band was already answered.
        if (_session is null || _currentItemIndex >= _bandItems.Count) return;
        IsBusy = true;
        try
        {
            var item = _bandItems[_currentItemIndex];
            // Copied before the awaits so the graded, logged and stored answer is the same value.
            var answerSnapshot = StudentAnswer;
            // Rounded to whole seconds, e.g. 12.6 s becomes 13. A timed-out 30-second item logs
            // about 31, since the notice delay runs before this point.
            int timeSpentSec = (int)Math.Round((DateTime.Now - _itemShownAt).TotalSeconds);

            var isCorrect = await _sessionService.GradeGrammarAnswerAsync(item, answerSnapshot);

            // The in-memory log and the database row carry the same values.
            _session.Logs.Add(new LevelTestLogEntry
            {
                SubmissionId = _session.SubmissionId,
                Phase = "GRAMMAR",
                Level = _currentBandLevel,
                BatchNo = item.BatchNo,
                QuestionId = item.GrammarId,
                StudentAnswer = answerSnapshot,
                IsCorrect = isCorrect,
                TimeSpentSec = timeSpentSec,
                AnsweredAt = AppClock.Now.ToString("o")
            });

            await _dataDb.InsertLevelTestLogAsync(
                _session.SubmissionId, "GRAMMAR", _currentBandLevel,
                item.BatchNo, item.GrammarId, answerSnapshot, isCorrect, timeSpentSec);

            if (isCorrect) _bandCorrectCount++; else _bandWrongCount++;

            // The index moves before the decision, so a Continue shows the next item. For a
            // 10-item band, finalItemForBand becomes true right after the 10th answer.
            _currentItemIndex++;
            var finalItemForBand = _currentItemIndex >= _bandItems.Count;
            var decision = await _sessionService.DecideGrammarBandAsync(
                _currentBand, _bandCorrectCount, _bandWrongCount, finalItemForBand, _arrival, _floorBand);

            // Continue means keep going in the same band; the index was already advanced, so
            // the next item is shown.
            if (decision.Progress == LevelTestGrammarProgress.Continue)
            {
                ShowCurrentItem();
                return;
            }

            await ProcessBandDecisionAsync(decision);
        }
        finally { IsBusy = false; }
    }

    // ── 개발용 스킵 (LevelTestLearningViewModel 에서 호출됨) ────────────────

    /// <summary>풀이 도중 다음 문항으로 즉시 넘긴다. 진행 정책은 SubmitAsync 와 동일(1문항 → 배치 판정).</summary>
    public void DevSkipItem()
    {
        // Ignored while busy; the submit is started without waiting, with the answer cleared as
        // for a skip.
        if (IsBusy) return;
        StopCountdown();
        StudentAnswer = string.Empty;
        _ = SubmitInternalAsync(isAutoSubmit: true);
    }

    /// <summary>전체 구간 스킵 시 진행 중인 카운트다운을 멈춘다.</summary>
    public void DevStopTimer() => StopCountdown();

    /// <summary>
    /// A move to another band reloads it, which resets the counters; Confirm finishes the section;
    /// any other progress value does nothing here.
    /// </summary>
    private async Task ProcessBandDecisionAsync(LevelTestGrammarBandDecision decision)
    {
        switch (decision.Progress)
        {
            case LevelTestGrammarProgress.MoveUp:
            case LevelTestGrammarProgress.MoveDown:
                _currentBand = decision.NextBand;
                _arrival = decision.ArrivalForNext;
                await LoadCurrentBandAsync();
                break;

            case LevelTestGrammarProgress.Confirm:
                await CompleteGrammarCatAsync(decision.FinalLevel);
                break;
        }
    }

    // ── 문법 CAT 완료 ─────────────────────────────
    private async Task CompleteGrammarCatAsync(int finalLevel)
    {
        if (_session is null) return;
        // The countdown is stopped before the level is stored and the parent switches screens, so
        // no tick fires after this phase is left.
        StopCountdown();
        _session.GrammarFinalLevel = finalLevel;
        await _dataDb.UpdateLevelTestSubmissionGrammarFinalLevelAsync(_session.SubmissionId, finalLevel);
        OnGrammarCatCompleted?.Invoke();
    }
}
}

/*
 * Runs the word phase of the adaptive level test. Initialize must be called with the session
 * first; InitializeAsync then loads the first batch for the start level. Each submitted or skipped
 * answer is graded by the session service, recorded both in the session's log list and in the
 * local database, and counted. When the batch runs out or its outcome is already settled, the
 * service decides whether to move up, move down, add another batch, or confirm a final level.
 * Confirmation stores the word final level on the session and in the database, then fires
 * OnWordCatCompleted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.LevelTest.ViewModels.Phases;

/// <summary>
/// 단어 CAT 페이즈.
/// 회차별 단어 세트를 불러 채점하고, 회차 판정에 따라 레벨·회차를 전환하거나 최종 레벨을 확정한다.
/// </summary>
public class LevelTestWordViewModel : BaseViewModel
{
    private readonly LevelTestSessionService _sessionService;
    private readonly DataDatabaseService _dataDb;
    private LevelTestSession? _session;
    private int _currentLevel;
    private int _currentBatchNo;           // 현재 회차
    private LevelTestArrival _arrival;     // start / up / down 도착 유형
    /// <summary>
    /// Items of the batch being shown; _currentItemIndex points at the next unanswered item, and
    /// _currentBatchCorrectCount counts correct answers within this batch only.
    /// </summary>
    private List<LevelTestWordItem> _currentBatchItems = new();
    private int _currentItemIndex;
    private int _currentBatchCorrectCount;

    public Action? OnWordCatCompleted { get; set; }
    private string _currentWord = string.Empty;
    public string CurrentWord
    {
        get => _currentWord;
        private set => SetProperty(ref _currentWord, value);
    }

    private string _studentAnswer = string.Empty;
    public string StudentAnswer
    {
        get => _studentAnswer;
        set
        {
            SetProperty(ref _studentAnswer, value);
            // Re-evaluated on every keystroke, because Submit is enabled only for a non-blank
            // answer.
            SubmitCommand?.RaiseCanExecuteChanged();
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            SetProperty(ref _isBusy, value);
            SubmitCommand?.RaiseCanExecuteChanged();
            SkipCommand?.RaiseCanExecuteChanged();
        }
    }

    public RelayCommand SubmitCommand { get; }
    public RelayCommand SkipCommand { get; }
    public Action? OnExitRequested { get; set; }
    public RelayCommand ExitCommand { get; }

    public LevelTestWordViewModel(LevelTestSessionService sessionService, DataDatabaseService dataDb)
    {
        _sessionService = sessionService;
        _dataDb = dataDb;
        // Submit needs a non-whitespace answer and no grading in progress, while Skip needs only
        // the latter, which is how an empty answer still reaches grading.
        SubmitCommand = new RelayCommand(async () => await SubmitAsync(), () => !IsBusy && !string.IsNullOrWhiteSpace(StudentAnswer));
        SkipCommand = new RelayCommand(async () => await SkipAsync(), () => !IsBusy);
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    private async Task SkipAsync()
    {
        // 무응답 — 빈 답으로 제출
        StudentAnswer = string.Empty;
        // Calls SubmitAsync directly rather than through SubmitCommand, which bypasses the
        // non-blank check so the blank answer is graded and logged.
        await SubmitAsync();
    }

    public void Initialize(LevelTestSession session)
    {
        _session = session;
        _currentLevel = session.StartLevel;
        // Every attempt starts at batch 1 of the start level with Start arrival; the index and the
        // count are reset again whenever a batch loads.
        _currentBatchNo = 1;
        _arrival = LevelTestArrival.Start;
        _currentItemIndex = 0;
        _currentBatchCorrectCount = 0;
    }

    public async Task InitializeAsync()
    {
        if (_session == null) return;
        await LoadNextBatchAsync();
    }

    private async Task LoadNextBatchAsync()
    {
        IsBusy = true;
        try
        {
            _currentBatchItems = await _sessionService.LoadWordBatchAsync(_currentLevel, _currentBatchNo);
            // Resetting here means every batch, including one reached by moving up or down, is
            // counted from zero.
            _currentItemIndex = 0;
            _currentBatchCorrectCount = 0;
            ShowCurrentItem();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ShowCurrentItem()
    {
        // Guards against an index past the end, for example with an empty batch, in which case the
        // displayed word stays unchanged.
        if (_currentItemIndex >= _currentBatchItems.Count)
            return;

        LevelTestWordItem item = _currentBatchItems[_currentItemIndex];
        CurrentWord = item.Word;
        // Clearing the answer also disables Submit until the student types again.
        StudentAnswer = string.Empty;
    }

    private async Task SubmitAsync()
    {
        if (_session == null || _currentItemIndex >= _currentBatchItems.Count)
            return;

        IsBusy = true;
        try
        {
            LevelTestWordItem item = _currentBatchItems[_currentItemIndex];
            string answerSnapshot = StudentAnswer;  // 채점·로그에 쓸 답 — 실행 도중엔 화면 답이 바뀔 수 있어 시점 고정
            bool isCorrect = await _sessionService.GradeWordAnswerAsync(item, answerSnapshot);

            var logEntry = new LevelTestLogEntry
            {
                SubmissionId = _session.SubmissionId,
                Phase = "WORD",
                Level = _currentLevel,
                BatchNo = _currentBatchNo,
                QuestionId = item.WordId,
                StudentAnswer = answerSnapshot,
                IsCorrect = isCorrect,
                TimeSpentSec = null,
                AnsweredAt = AppClock.Now.ToString("o"),
            };
            _session.Logs.Add(logEntry);
            // The database row carries the same values as the in-memory entry; time spent is null
            // in both.
            await _dataDb.InsertLevelTestLogAsync(
                _session.SubmissionId, "WORD", _currentLevel, _currentBatchNo,
                item.WordId, answerSnapshot, isCorrect, null);

            if (isCorrect)
                _currentBatchCorrectCount++;

            _currentItemIndex++;

            // 회차 판정 — 예정 문항을 다 풀지 않아도 결과가 정해지면 회차 종료
            bool outcomeDetermined = LevelTestSessionService.IsBatchOutcomeDetermined(
                _currentBatchCorrectCount, _currentItemIndex, _currentBatchNo);

            // With a 10-item batch, the tenth submit makes the index 10, so the batch ends even if
            // the outcome check returned false.
            if (_currentItemIndex < _currentBatchItems.Count && !outcomeDetermined)
            {
                // 아직 판정 전 — 다음 문항.
                ShowCurrentItem();
                return;
            }

            // This runs while IsBusy is still true; the batch load inside it sets IsBusy false in
            // its own finally before this method's finally does the same.
            await ProcessBatchEndAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fire-and-forget skip for the developer panel; it is ignored while grading is in progress.
    /// </summary>
    public void DevSkipItem()
    {
        if (IsBusy) return;
        _ = SkipAsync();
    }

    /// <summary>개발자 패널 [패널 끄기] — 이 페이즈엔 할 일이 없다.</summary>
    public void DevStopTimer() { }

    private async Task ProcessBatchEndAsync()
    {
        LevelTestWordBatchDecision decision = await _sessionService.DecideWordBatchAsync(
            _currentLevel, _currentBatchCorrectCount, _currentBatchNo, _arrival);

        switch (decision.Decision)
        {
            case LevelTestDecision.MoveUp:
            case LevelTestDecision.MoveDown:
                // A level move takes the level, batch number and arrival type from the decision,
                // and the next batch loads immediately.
                _currentLevel = decision.NextLevel;
                _currentBatchNo = decision.NextBatchNo;
                _arrival = decision.ArrivalForNext;
                await LoadNextBatchAsync();
                break;

            case LevelTestDecision.AddTen:
                // Stays at the current level; only the batch number and arrival type change before
                // the next set loads.
                _currentBatchNo = decision.NextBatchNo;
                _arrival = decision.ArrivalForNext;
                await LoadNextBatchAsync();
                break;

            case LevelTestDecision.Confirm:
                // Ends the phase; no further batch is loaded.
                await CompleteWordCatAsync(decision.FinalLevel);
                break;
        }
    }

    private async Task CompleteWordCatAsync(int finalLevel)
    {
        if (_session == null) return;
        _session.WordFinalLevel = finalLevel;
        await _dataDb.UpdateLevelTestSubmissionWordFinalLevelAsync(_session.SubmissionId, finalLevel);
        // Invoked only after the final level is saved, so the listener sees it both on the session
        // and in the database.
        OnWordCatCompleted?.Invoke();
    }
}

/*
 * Runs a timed word exam over the session's ExamQueue, one item at a time. Each item starts a
 * countdown of 15 seconds when the timer is shown and 600 seconds otherwise. The answer is
 * submitted by SubmitCommand or automatically when the timer elapses. A submission is scored by
 * WordSessionService and stored on the item; round 1 is also logged, and any score under 100 goes
 * into WrongWords. The ○/△/✗ feedback shows for 500 ms, then the next item loads. After the last
 * item the timer is disposed and Completed fires.
 */
using Selmelin.Learning.Kit.Timers;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Academy.Services.Learning.Sessions;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.ViewModels.Base;
using SessionWordItem = Selmelin.WPF.Common.Models.Session.SessionWordItem;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;

/// <summary>
/// 단어 시험 ViewModel (ExamView 전용)
/// </summary>
public class WordExamViewModel : BaseViewModel
{
    /// <summary>
    /// Shared with the result screen, which reads ExamQueue, WrongWords and the scores written
    /// here.
    /// </summary>
    private readonly WordSession _session;
    private readonly WordSessionService _wordSessionService;
    private readonly ExamCountdownTimer _timer = new();
    /// <summary>
    /// Position in ExamQueue. It only moves forward, after a successful submission.
    /// </summary>
    private int _queueIndex;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly ISoundEffectPlayer _soundEffectPlayer;
    private readonly bool _showTimer;
    /// <summary>
    /// Set from scoring through the feedback delay, so a manual submit and a timer expiry cannot
    /// both submit the same item.
    /// </summary>
    private bool _isSubmitting;

    private SessionWordItem? _currentItem;
    private int _currentNumber;
    private double _progress;
    private ExamType _currentExamType;
    private int _remainingSeconds;
    private bool _isFeedbackVisible;
    private string _feedbackMark = "";
    /// <summary>
    /// These defaults match the ○ colours that ShowFeedback sets for a full score.
    /// </summary>
    private string _feedbackBackground = "#80A5D6A7";
    private string _feedbackForeground = "#2E7D32";
    private string _studentAnswer = "";
    private string _etymologyRow3 = "";

    public event Action? Completed;

    public RelayCommand SubmitCommand { get; }
    public RelayCommand PlayAudioCommand { get; }

    // === 프로퍼티 ===

    public SessionWordItem? CurrentItem
    {
        get => _currentItem;
        private set => SetProperty(ref _currentItem, value);
    }

    public int CurrentNumber
    {
        get => _currentNumber;
        private set => SetProperty(ref _currentNumber, value);
    }

    public int TotalCount => _session.ExamQueue.Count;

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// Also raises IsEnglishWrite and IsEtymology, which are derived from the exam type.
    /// </summary>
    public ExamType CurrentExamType
    {
        get => _currentExamType;
        private set
        {
            SetProperty(ref _currentExamType, value);
            OnPropertyChanged(nameof(IsEnglishWrite));
            OnPropertyChanged(nameof(IsEtymology));
        }
    }

    public bool IsEnglishWrite => CurrentExamType == ExamType.EnglishWrite;
    public bool IsEtymology => CurrentExamType == ExamType.Etymology;
    public bool IsTimerVisible => _showTimer;

    public int RemainingSeconds
    {
        get => _remainingSeconds;
        private set => SetProperty(ref _remainingSeconds, value);
    }

    public bool IsFeedbackVisible
    {
        get => _isFeedbackVisible;
        private set => SetProperty(ref _isFeedbackVisible, value);
    }

    public string FeedbackMark
    {
        get => _feedbackMark;
        private set => SetProperty(ref _feedbackMark, value);
    }

    public string FeedbackBackground
    {
        get => _feedbackBackground;
        private set => SetProperty(ref _feedbackBackground, value);
    }

    public string FeedbackForeground
    {
        get => _feedbackForeground;
        private set => SetProperty(ref _feedbackForeground, value);
    }

    public string StudentAnswer
    {
        get => _studentAnswer;
        // Public setter for two-way binding; LoadCurrentItem clears it for each item.
        set => SetProperty(ref _studentAnswer, value);
    }

    public string EtymologyRow3
    {
        get => _etymologyRow3;
        private set => SetProperty(ref _etymologyRow3, value);
    }

    public WordExamViewModel(WordSession session,
        WordSessionService wordSessionService,
        IAudioCache audioCache, IAudioPlayer audioPlayer,
        ISoundEffectPlayer soundEffectPlayer,
        bool showTimer = true)
    {
        _session = session;
        _wordSessionService = wordSessionService;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _soundEffectPlayer = soundEffectPlayer;
        _showTimer = showTimer;
        // Emptied at construction, so each round collects only its own wrong answers.
        _session.WrongWords.Clear();

        SubmitCommand = new RelayCommand(async () => await OnSubmitAsync());
        PlayAudioCommand = new RelayCommand(async () => await OnPlayAudioAsync());

        _timer.Tick += s => RemainingSeconds = s;
        // On timeout, whatever is in StudentAnswer is submitted, even an empty answer.
        _timer.Elapsed += () => OnSubmitAsync();

        // Loads index 0 at once, so ExamQueue must hold at least one item or the indexer throws.
        LoadCurrentItem();
    }

    private void LoadCurrentItem()
    {
        CurrentItem = _session.ExamQueue[_queueIndex];
        CurrentNumber = _queueIndex + 1;
        // The fraction finished before this item: with 10 items at index 3 it is 0.3. It reaches 1
        // only after the last submission.
        Progress = (double)_queueIndex / TotalCount;
        CurrentExamType = CurrentItem.AssignedExamType;
        StudentAnswer = "";
        // The blanked etymology row shows until ShowFeedback swaps in the filled row on a full
        // score.
        EtymologyRow3 = CurrentItem.Content.EtymologyBlank;
        _timer.Start(_showTimer ? 15 : 600); // ExamView: 15초, WordViewer: 10분
    }

    /// <summary>
    /// 100 or more gives ○, 60–99 gives △, and anything lower gives ✗. Only a full score plays the
    /// Correct sound, so 75 shows △ with the Incorrect sound.
    /// </summary>
    private void ShowFeedback(int score)
    {
        (FeedbackMark, FeedbackBackground, FeedbackForeground) = score switch
        {
            >= 100 => ("○", "#80A5D6A7", "#2E7D32"),
            >= 60 => ("△", "#80FFCC80", "#E65100"),
            _ => ("✗", "#80EF9A9A", "#C62828")
        };

        _soundEffectPlayer.Play(score >= 100 ? SoundEffect.Correct : SoundEffect.Incorrect);

        if (score >= 100 && CurrentItem?.AssignedExamType == ExamType.Etymology)
            EtymologyRow3 = CurrentItem.Content.EtymologyFilled;

        IsFeedbackVisible = true;
    }

    /// <summary>
    /// Loads through the cache with no cancellation and plays nothing if no bytes are cached.
    /// </summary>
    private async Task OnPlayAudioAsync()
    {
        if (CurrentItem == null) return;
        var url = CurrentItem.Content.AudioUrl;
        if (string.IsNullOrEmpty(url)) return;
        await _audioCache.PreloadAsync(url);
        var bytes = _audioCache.GetCachedBytes(url);
        if (bytes != null) await _audioPlayer.PlayAsync(bytes);
    }

    /// <summary>
    /// Stops the countdown first so it cannot fire while scoring is awaited.
    /// </summary>
    private async Task OnSubmitAsync()
    {
        if (CurrentItem == null || _isSubmitting) return;
        _isSubmitting = true;
        _timer.Stop();

        int score;
        try
        {
            score = await _wordSessionService.ScoreAsync(CurrentItem, StudentAnswer);
        }
        catch
        {
            // On a scoring failure the guard is released and the timer restarted before
            // rethrowing, so the same item can be submitted again.
            _isSubmitting = false;
            _timer.Start(_showTimer ? 15 : 600);
            throw;
        }
        CurrentItem.ScoreStep2 = score;
        CurrentItem.StudentAnswerStep2 = StudentAnswer;

        // 1차 ExamView: ScoreFirstRound 저장 + 로그 추가
        if (_session.ExamRound == 1)
        {
            CurrentItem.ScoreFirstRound = score;
            _session.Logs.Add(new WordLogEntry
            {
                WordId = CurrentItem.Content.WordId,
                QuestionType = CurrentItem.AssignedExamType.ToString(),
                CorrectAnswer = CurrentItem.Content.Word,
                StudentAnswer = StudentAnswer,
                IsCorrect = score == 100,
                Score = score,
                IsNewWord = CurrentItem.IsNew,
                ExamStep = 2
            });
        }

        // A △ counts as wrong, so any score below 100 joins WrongWords.
        if (score < 100)
            _session.WrongWords.Add(CurrentItem);

        ShowFeedback(score);
        // During this pause _isSubmitting is still true, so further submissions are ignored.
        await Task.Delay(500);
        IsFeedbackVisible = false;

        _queueIndex++;

        // Released before the next item loads, so that item's timer and the submit command can
        // work again.
        _isSubmitting = false;
        if (_queueIndex < TotalCount)
            LoadCurrentItem();
        else
        {
            Progress = 1;
            _timer.Dispose();
            Completed?.Invoke();
        }
    }
}

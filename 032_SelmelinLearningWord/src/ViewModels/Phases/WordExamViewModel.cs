/*
 * Runs a word exam over the session's exam queue, one item at a time. Each item gets a countdown
 * and is scored through the session service when the student submits or the countdown runs out.
 * The score is logged on the first round only, and a mark is shown for half a second before the
 * next item loads. The timer's Tick updates RemainingSeconds, and its Elapsed event enters the
 * same submit path as the command. A flag keeps an item from being scored twice. Items scoring
 * below 100 collect in the session's wrong-word list, and Completed fires after the last item.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Timers;
using Selmelin.Learning.Word.Services;
using Selmelin.Shared.Logging;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Word.ViewModels.Phases
{
    // 단어 시험 화면 ViewModel
    public class WordExamViewModel : BaseViewModel
    {
        private readonly WordSession _session;
        private readonly WordSessionService _wordSessionService;
        /// <summary>
        /// Owned by this view model; it is restarted per item by LoadCurrentItem and disposed both
        /// on completion and in Dispose.
        /// </summary>
        private readonly ExamCountdownTimer _timer = new();

        /// <summary>
        /// Position in ExamQueue of the item on screen; it only advances in OnSubmitAsync, after
        /// the feedback delay.
        /// </summary>
        private int _queueIndex;

        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffectPlayer;
        private readonly bool _showTimer;
        /// <summary>
        /// Stays true for the whole submit, including scoring and the 500 ms feedback pause, so a
        /// second click or a timer expiry in that window returns early.
        /// </summary>
        private bool _isSubmitting;

        // 채점 완료 이벤트
        public event Action? Completed;

        // 제출 명령
        public RelayCommand SubmitCommand { get; }

        // 음원 재생 명령
        public RelayCommand PlayAudioCommand { get; }

        // 현재 단어 항목 속성
        private SessionWordItem? _currentItem;
        public SessionWordItem? CurrentItem
        {
            get => _currentItem;
            private set => SetProperty(ref _currentItem, value);
        }

        // 현재 번호 속성
        private int _currentNumber;
        public int CurrentNumber
        {
            get => _currentNumber;
            private set => SetProperty(ref _currentNumber, value);
        }

        /// <summary>
        /// Read live from the queue; LoadCurrentItem uses it for the progress ratio.
        /// </summary>
        public int TotalCount => _session.ExamQueue.Count;

        private double _progress;
        public double Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        // 현재 시험 타입 속성 - 변경 시 IsEnglishWrite, IsEtymology 도 갱신
        private ExamType _currentExamType;
        public ExamType CurrentExamType
        {
            get => _currentExamType;
            private set
            {
                // The two flag properties are derived from this value, so they are re-raised by
                // hand or bound views would keep stale visibility.
                SetProperty(ref _currentExamType, value);
                OnPropertyChanged(nameof(IsEnglishWrite));
                OnPropertyChanged(nameof(IsEtymology));
            }
        }

        // 영어 쓰기 여부
        public bool IsEnglishWrite => CurrentExamType == ExamType.EnglishWrite;

        // 어원 빈칸 여부
        public bool IsEtymology => CurrentExamType == ExamType.EtymologyWrite;

        public bool IsTimerVisible => _showTimer;

        private int _remainingSeconds;
        public int RemainingSeconds
        {
            get => _remainingSeconds;
            private set => SetProperty(ref _remainingSeconds, value);
        }

        // 피드백 표시 여부
        private bool _isFeedbackVisible;
        public bool IsFeedbackVisible
        {
            get => _isFeedbackVisible;
            private set => SetProperty(ref _isFeedbackVisible, value);
        }

        private string _feedbackMark = "";
        public string FeedbackMark
        {
            get => _feedbackMark;
            private set => SetProperty(ref _feedbackMark, value);
        }

        private string _feedbackBackground = "#80A5D6A7";
        public string FeedbackBackground
        {
            get => _feedbackBackground;
            private set => SetProperty(ref _feedbackBackground, value);
        }

        private string _feedbackForeground = "#2E7D32";
        public string FeedbackForeground
        {
            get => _feedbackForeground;
            private set => SetProperty(ref _feedbackForeground, value);
        }

        // 학생 답변 속성
        private string _studentAnswer = "";
        public string StudentAnswer
        {
            get => _studentAnswer;
            set => SetProperty(ref _studentAnswer, value);
        }

        // 어원 3행 텍스트
        private string _etymologyRow3 = "";
        public string EtymologyRow3
        {
            get => _etymologyRow3;
            private set => SetProperty(ref _etymologyRow3, value);
        }

        // 생성자
        public WordExamViewModel(WordSession session,
                                 WordSessionService wordSessionService,
                                 IAudioCache audioCache,
                                 IAudioPlayer audioPlayer,
                                 ISoundEffectPlayer soundEffectPlayer,
                                 bool showTimer = true)
        {
            _session = session;
            _wordSessionService = wordSessionService;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffectPlayer = soundEffectPlayer;
            _showTimer = showTimer;

            // Emptied on every construction, so each pass, retests included, holds only its own
            // misses.
            _session.WrongWords.Clear();

            SubmitCommand = new RelayCommand(async () => await OnSubmitAsync());
            PlayAudioCommand = new RelayCommand(async () => await OnPlayAudioAsync());

            _timer.Tick += s => RemainingSeconds = s;
            // The returned task is not awaited here; the _isSubmitting guard keeps this from
            // racing a click already in progress.
            _timer.Elapsed += () => OnSubmitAsync();

            // Requires a non-empty ExamQueue, since index 0 is read at once.
            LoadCurrentItem();
        }

        // 현재 항목 로드
        private void LoadCurrentItem()
        {
            CurrentItem = _session.ExamQueue[_queueIndex];
            CurrentNumber = _queueIndex + 1;
            // Progress counts finished items: the third of 10 has index 2 and gives 0.2. The value
            // 1.0 is only set after the last submit.
            Progress = (double)_queueIndex / TotalCount;

            CurrentExamType = CurrentItem.AssignedExamType;
            StudentAnswer = "";

            EtymologyRow3 = CurrentItem.Content.EtymologyBlank;

            // 15 seconds per item when the countdown is shown, 600 when it is hidden.
            _timer.Start(_showTimer ? 15 : 600);
        }

        // 채점 피드백 표시
        private void ShowFeedback(int score)
        {
            // 점수 100 = ○, 60~99 = △, 0~59 = ✗ (명세대로 60점 이상이 △)
            (FeedbackMark, FeedbackBackground, FeedbackForeground) = score switch
            {
                >= 100 => ("○", "#80A5D6A7", "#2E7D32"),
                >= 60 => ("△", "#80FFCC80", "#E65100"),
                _ => ("✗", "#80EF9A9A", "#C62828")
            };

            // 어원 시험 채점 결과 확정에서 두문자어 강세 강조
            _soundEffectPlayer.Play(score >= 100 ? SoundEffect.Correct : SoundEffect.Wrong);

            // Only a full score reveals the filled etymology row; a partial or wrong answer keeps
            // the blank version loaded with the item.
            if (score >= 100 && CurrentItem?.AssignedExamType == ExamType.EtymologyWrite)
            {
                // EtymologyFilled = [설명 + " - " + 단어] + \n + [해당영역만 굵은 글씨] + \n + [어원(파생어)]
                EtymologyRow3 = CurrentItem.Content.EtymologyFilled;
            }

            IsFeedbackVisible = true;
        }

        // 음원 재생
        private async Task OnPlayAudioAsync()
        {
            // A null item means nothing is loaded, so the command has nothing to play.
            if (CurrentItem == null) return;

            var audioUrl = CurrentItem.Content.AudioUrl;
            if (string.IsNullOrEmpty(audioUrl))
            {
                AppLog.Warn(LogPolicy.NoAudio("단어 시험", $"word_id={CurrentItem.Content.WordId} 음원 주소 빈칸"));
                return;
            }

            // The bytes are preloaded into the cache and then read back; if the cache still has
            // none, nothing plays and no error is raised.
            await _audioCache.PreloadAsync(audioUrl);
            var bytes = _audioCache.GetCachedBytes(audioUrl);
            if (bytes != null)
                await _audioPlayer.PlayAsync(bytes);
        }

        // 제출 처리
        private async Task OnSubmitAsync()
        {
            if (CurrentItem == null) return;
            if (_isSubmitting) return;
            _isSubmitting = true;

            // Stopped before awaiting the score so the countdown cannot expire and re-enter submit
            // mid-scoring.
            _timer.Stop();

            var score = await _wordSessionService.ScoreAsync(CurrentItem, StudentAnswer);

            // ScoreStep2 and the step-2 answer are overwritten every round, while ScoreFirstRound
            // keeps the round-1 value.
            CurrentItem.ScoreStep2 = score;
            CurrentItem.StudentAnswerStep2 = StudentAnswer;

            // Only round one writes a log entry, and IsCorrect there requires exactly 100.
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
            // 재시험도 WrongWords에 추가
            if (score < 100)
                _session.WrongWords.Add(CurrentItem);

            ShowFeedback(score);
            // Keeps the mark visible for half a second while the flag still blocks further
            // submits.
            await Task.Delay(500);
            IsFeedbackVisible = false;

            _queueIndex++;

            // Cleared before LoadCurrentItem restarts the timer, so the next item's expiry can
            // submit again.
            _isSubmitting = false;
            if (_queueIndex < TotalCount)
            {
                LoadCurrentItem();
            }
            else
            {
                Progress = 1.0;
                // The timer is disposed here so no tick runs after the last item; Dispose later
                // disposes it again.
                _timer.Dispose();
                Completed?.Invoke();
            }
        }

        // 리소스 해제
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the timer first stops ticks and expiry from driving submits after the
                // screen is left.
                _timer.Dispose();
                // UI 이탈 시 진행 중 음원 정지 — 다른 화면 진입점
                try { _audioPlayer.Stop(); }
                catch (Exception ex) { AppLog.Warn("[WordExamViewModel] Dispose 실패 — 넘어감", ex); }
            }
            base.Dispose(disposing);
        }
    }
}

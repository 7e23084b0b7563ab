/*
 * Runs the recall step: it shows each word's meaning and asks the learner to type the English
 * spelling from memory twice correctly before moving on. RunFlowAsync resets per-word state and
 * polls the correct-answer counter, which SubmitAsync raises. Wrong answers step up a hint built
 * from the word's etymology or syllable split. Correct answers replay the pronunciation.
 * InitializeAsync must be called to start the flow, and StopCommand or Dispose cancels it through
 * _flowCts.
 */
using System.Windows.Input; 
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Shared.Logging;

namespace Selmelin.Learning.Word.ViewModels.Phases
{
    /// <summary>
    /// 단어 세션 — step 3 (기억) 페이즈.
    /// 한글 의미 → 기억해서 입력 2회. 틀리면 힌트를 단계적으로 표시.
    /// </summary>
    public class WordStep1_3RecallViewModel : BaseViewModel
    {
        private readonly List<SessionWordItem> _words;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;
        private CancellationTokenSource? _flowCts;

        /// <summary>
        /// Set once from the constructor argument.
        /// </summary>
        public string PhaseTitle { get; }
        /// <summary>
        /// An init-only value defaulting to 3; nothing in this class reads it.
        /// </summary>
        public int ProgressStep { get; init; } = 3;

        private int _currentIndex;
        /// <summary>
        /// The setter also refreshes the meaning and hint, since both derive from the current word.
        /// </summary>
        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                SetProperty(ref _currentIndex, value);
                OnPropertyChanged(nameof(CurrentWord));
                OnPropertyChanged(nameof(ProgressDisplay));
                OnPropertyChanged(nameof(CurrentMeaningDisplay));
                OnPropertyChanged(nameof(CurrentHintDisplay));
            }
        }
        public int TotalCount => _words.Count;
        /// <summary>
        /// Clamped like the write step: with 4 words, index 3 shows "4 / 4".
        /// </summary>
        public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";
        public SessionWordItem? CurrentWord =>
            _currentIndex < _words.Count ? _words[_currentIndex] : null;
        public string CurrentMeaningDisplay => CurrentWord?.Content.Meaning ?? "";

        private int _currentWordCorrectCount;
        /// <summary>
        /// Ranges over 0 to 2. It resets at the start of each word and after a correct answer that
        /// still needs another, and wrong answers raise it up to 2.
        /// </summary>
        private int _currentHintStage; // 0 = 숨김, 1~2 = 힌트 단계
        private const int CorrectTarget = 2;

        /// <summary>
        /// Computed on read, so every change to _currentHintStage must be followed by notifications
        /// for this and HasHint.
        /// </summary>
        public string CurrentHintDisplay => BuildHintDisplay(_currentHintStage);
        public bool HasHint => _currentHintStage > 0;
        public string CorrectCountDisplay => $"{_currentWordCorrectCount} / {CorrectTarget}";

        private string _userInput = "";
        public string UserInput
        {
            get => _userInput;
            set => SetProperty(ref _userInput, value);
        }

        private string _statusMessage = "준비 중...";
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        private bool _isWrong;
        public bool IsWrong
        {
            get => _isWrong;
            private set => SetProperty(ref _isWrong, value);
        }

        private bool _canInput = true;
        public bool CanInput
        {
            get => _canInput;
            private set => SetProperty(ref _canInput, value);
        }

        public ICommand SubmitCommand { get; }
        public RelayCommand StopCommand { get; }
        public event Action? Completed;

        public WordStep1_3RecallViewModel(
            List<SessionWordItem> words,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects,
            string phaseTitle = "안 보고 쓰기")
        {
            PhaseTitle = phaseTitle;
            // Only the word list is null-checked.
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;
            SubmitCommand = new RelayCommand(async () => await SubmitAsync());
            StopCommand = new RelayCommand(() =>
            {
                StopFlow();
                return Task.CompletedTask;
            });
        }

        public Task InitializeAsync()
        {
            // An empty list raises Completed synchronously; otherwise the flow starts without
            // being awaited.
            if (_words.Count == 0)
            {
                Completed?.Invoke();
                return Task.CompletedTask;
            }
            _flowCts = new CancellationTokenSource();
            _ = RunFlowAsync(_flowCts.Token);
            return Task.CompletedTask;
        }

        private async Task RunFlowAsync(CancellationToken ct)
        {
            try
            {
                while (CurrentIndex < _words.Count && !ct.IsCancellationRequested)
                {
                    _currentWordCorrectCount = 0;
                    _currentHintStage = 0;
                    OnPropertyChanged(nameof(CorrectCountDisplay));
                    OnPropertyChanged(nameof(CurrentHintDisplay));
                    OnPropertyChanged(nameof(HasHint));

                    StatusMessage = "한글 뜻을 보고 영어 스펠링을 입력하세요";
                    // Polls every 100 ms until two correct answers. The counter rises before the
                    // replay audio finishes, so the loop can move on while that audio is still
                    // playing.
                    while (_currentWordCorrectCount < CorrectTarget && !ct.IsCancellationRequested)
                        await Task.Delay(100, ct);
                    if (ct.IsCancellationRequested) break;

                    // The last word raises Completed and returns, leaving CurrentIndex on it.
                    if (CurrentIndex >= _words.Count - 1)
                    {
                        StatusMessage = "Step 1-3 완료";
                        Completed?.Invoke();
                        return;
                    }

                    StatusMessage = "다음 단어로...";
                    await Task.Delay(500, ct);
                    CurrentIndex++;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Other failures are logged and end the flow without raising Completed.
                AppLog.Warn("[WordStep1_3Recall] 자동 흐름 오류", ex);
            }
        }

        private async Task SubmitAsync()
        {
            // Unlike the write step, a submit made while audio blocks input is discarded, not
            // deferred.
            if (!CanInput) return;
            if (CurrentWord == null) return;
            var input = (UserInput ?? "").Trim();
            if (string.IsNullOrEmpty(input)) return;

            var answer = CurrentWord.Content.Word.Trim();
            // Trimmed, ordinal and case-insensitive, so " Bridge" matches "bridge".
            if (string.Equals(input, answer, StringComparison.OrdinalIgnoreCase))
            {
                _currentWordCorrectCount++;
                OnPropertyChanged(nameof(CorrectCountDisplay));
                IsWrong = false;
                UserInput = "";
                // The pronunciation is replayed after 200 ms on every correct answer, including
                // the final one. Cancellation is ignored, and ObjectDisposedException, which
                // reading the token of a disposed source can raise, is logged.
                try
                {
                    var token = _flowCts?.Token ?? CancellationToken.None;
                    await Task.Delay(200, token);
                    await PlayCurrentWordAudioAsync(token);
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException ex) { AppLog.Warn("[WordStep1_3RecallViewModel] SubmitAsync 실패 — 넘어감", ex); }

                // The hint is cleared only when another answer is needed; on the final one the
                // flow loop's per-word reset clears it.
                if (_currentWordCorrectCount < CorrectTarget)
                {
                    // 다음 회차를 위해 힌트 초기화
                    _currentHintStage = 0;
                    OnPropertyChanged(nameof(CurrentHintDisplay));
                    OnPropertyChanged(nameof(HasHint));
                    StatusMessage = "한 번 더 입력하세요";
                }
            }
            else
            {
                IsWrong = true;
                UserInput = "";
                // The first wrong answer shows the partial hint (stage 1), the second the full
                // split (stage 2), and later ones stay at 2.
                if (_currentHintStage < 2) _currentHintStage++;
                OnPropertyChanged(nameof(CurrentHintDisplay));
                OnPropertyChanged(nameof(HasHint));
                _soundEffects.Play(SoundEffect.Incorrect);
                StatusMessage = "틀렸어요. 힌트를 참고해서 다시 입력해주세요";
            }
        }

        /// <summary>
        /// Buildup words hint from the etymology split and all others from the syllable split, each
        /// falling back to the plain word when empty.
        /// </summary>
        private string BuildHintDisplay(int hintStage)
        {
            if (hintStage == 0 || CurrentWord == null) return "";
            var content = CurrentWord.Content;
            var full = content.LearningType == WordLearningType.Buildup
                ? (string.IsNullOrEmpty(content.EtymologySplit) ? content.Word : content.EtymologySplit)
                : (string.IsNullOrEmpty(content.SyllableSplit) ? content.Word : content.SyllableSplit);

            if (hintStage >= 2) return full; // 전체 표시
            return BuildPartialHint(full); // 1단계: 첫 음절만
        }

        /// <summary>
        /// Splits on " . " and keeps only the first piece, masking the rest with underscores of
        /// equal length: "ba . na . na" becomes "ba . __ . __". Text without the separator keeps
        /// its first character, so "cat" becomes "c__", and text of one character or less is
        /// returned as is.
        /// </summary>
        private static string BuildPartialHint(string split)
        {
            var syllables = split.Split(new[] { " . " }, StringSplitOptions.None);
            if (syllables.Length <= 1)
            {
                // 단일 음절: 첫 글자만 보이기
                return split.Length <= 1 ? split : $"{split[0]}{new string('_', split.Length - 1)}";
            }
            var partial = new string[syllables.Length];
            partial[0] = syllables[0];
            for (int i = 1; i < syllables.Length; i++)
                partial[i] = new string('_', syllables[i].Length);
            return string.Join(" . ", partial);
        }

        private async Task PlayCurrentWordAudioAsync(CancellationToken ct = default)
        {
            var url = CurrentWord?.Content.AudioUrl;
            // An empty URL is logged and returns before CanInput is touched, so input stays open.
            if (string.IsNullOrEmpty(url))
            {
                var step = "단어 1-3단계";
                AppLog.Warn(LogPolicy.NoAudio(step, $"word_id={CurrentWord?.Content.WordId} 음원 주소 빈칸"));
                return;
            }
            try
            {
                // Input is blocked for loading and playback. The finally block reopens it even
                // when the bytes are missing or the token is cancelled.
                CanInput = false;
                await _audioCache.PreloadAsync(url, ct);
                var bytes = _audioCache.GetCachedBytes(url);
                if (bytes == null) return;
                await _audioPlayer.PlayAsync(bytes, ct);
            }
            finally
            {
                CanInput = true;
            }
        }

        private void StopFlow()
        {
            // Cancels the flow and stops audio without raising Completed; a failure in Stop is
            // logged.
            _flowCts?.Cancel();
            try { _audioPlayer.Stop(); }
            catch (Exception ex) { AppLog.Warn("[WordStep1_3RecallViewModel] StopFlow 실패 — 넘어감", ex); }
            StatusMessage = "정지됨";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel runs before Dispose so pending delays end with cancellation.
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); }
                catch (Exception ex) { AppLog.Warn("[WordStep1_3RecallViewModel] Dispose 실패 — 넘어감", ex); }
            }
            base.Dispose(disposing);
        }
    }
}

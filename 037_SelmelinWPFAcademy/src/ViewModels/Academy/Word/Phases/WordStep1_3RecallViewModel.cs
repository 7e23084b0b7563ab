/*
 * Runs a recall step: it shows the current word's meaning and waits until the learner types the
 * English spelling correctly twice, then moves to the next word. RunFlowAsync is started without
 * awaiting by InitializeAsync; it resets the per-word state and polls _currentWordCorrectCount,
 * which SubmitAsync raises from command calls together with _currentHintStage. Wrong answers raise
 * the hint stage, and BuildHintDisplay turns that stage into a partly masked or a full split of
 * the word. Audio plays only after a correct answer, and submits that arrive during playback are
 * dropped rather than queued. StopFlow and Dispose cancel the shared token source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases
{
    /// <summary>
    /// Phase 1 - Step 1-3: 한글 뜻 보고 영어 단어 회상.
    /// 각 단어당 한글 뜻 표시, 영어 스펠링 입력.
    /// 틀리면 힌트(음절/어원 분리) 표시, 한 단어당 2회 정답 시 다음 단어로 이동.
    /// </summary>
    public class WordStep1_3RecallViewModel : BaseViewModel
    {
        /// <summary>
        /// The flow's inner wait ends once this many correct answers are counted for the current
        /// word.
        /// </summary>
        private const int RequiredCorrectCount = 2;

        public event Action? Completed;

        private readonly List<SessionWordItem> _words;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;

        private CancellationTokenSource? _flowCts;

        /// <summary>
        /// Set once in the constructor; the default title is used when the caller passes none.
        /// </summary>
        public string PhaseTitle { get; }

        // ===== 프로퍼티 =====

        private int _currentIndex;
        public int CurrentIndex
        {
            get => _currentIndex;
            // HasHint and CorrectCountDisplay are not notified here; the flow loop raises them
            // when it resets state at the start of each word.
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
        public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";

        public SessionWordItem? CurrentWord => _currentIndex < _words.Count ? _words[_currentIndex] : null;

        // 힌트: HintStage 기반으로 계산
        public string CurrentMeaningDisplay => CurrentWord?.Content.Meaning ?? "";
        /// <summary>
        /// The hint stage has no setter of its own, so every change to _currentHintStage must be
        /// followed by notifications for this property and HasHint, as SubmitAsync and RunFlowAsync
        /// do.
        /// </summary>
        public string CurrentHintDisplay => BuildHintDisplay(_currentHintStage);
        public bool HasHint => _currentHintStage > 0;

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

        public string CorrectCountDisplay => $"{_currentWordCorrectCount} / {RequiredCorrectCount}";

        private int _currentWordCorrectCount;
        /// <summary>
        /// Stays between 0 and 2: 0 means no hint, 1 a partial hint and 2 the full split;
        /// SubmitAsync stops raising it at 2.
        /// </summary>
        private int _currentHintStage;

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

        // ===== 커맨드 =====

        public ICommand SubmitCommand { get; }
        public RelayCommand StopCommand { get; }

        public WordStep1_3RecallViewModel(
            List<SessionWordItem> words,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects,
            string phaseTitle = "안 보고 쓰기")
        {
            PhaseTitle = phaseTitle;
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;

            SubmitCommand = new RelayCommand(SubmitAsync);

            StopCommand = new RelayCommand(() =>
            {
                StopFlow();
                return Task.CompletedTask;
            });
        }

        // ===== 흐름 제어 =====

        public Task InitializeAsync()
        {
            if (_words.Count == 0)
            {
                Completed?.Invoke();
                return Task.CompletedTask;
            }

            _flowCts = new CancellationTokenSource();
            // The task is discarded; RunFlowAsync swallows its own exceptions, so failures end the
            // flow silently.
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
                    // Both counters are reset for each word, so a hint earned on one word never
                    // carries over to the next.
                    _currentHintStage = 0;
                    OnPropertyChanged(nameof(CorrectCountDisplay));
                    OnPropertyChanged(nameof(CurrentHintDisplay));
                    OnPropertyChanged(nameof(HasHint));

                    StatusMessage = "한글 뜻을 보고 영어 스펠링을 입력하세요";

                    // Polls every 100 ms for SubmitAsync to reach the required count; cancellation
                    // throws from the delay and is caught below.
                    while (_currentWordCorrectCount < RequiredCorrectCount && !ct.IsCancellationRequested)
                        await Task.Delay(100, ct);
                    if (ct.IsCancellationRequested) break;

                    // Checked before the increment, so Completed fires while CurrentIndex still
                    // points at the last word.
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
            catch (Exception) { }
        }

        private async Task SubmitAsync()
        {
            // Unlike dictation, nothing is queued here: a submit during playback is ignored and
            // the typed text stays in the box.
            if (!CanInput) return;
            if (CurrentWord == null) return;

            var input = (UserInput ?? "").Trim();
            if (string.IsNullOrEmpty(input)) return;

            var answer = CurrentWord.Content.Word.Trim();
            // Trimmed, case-insensitive comparison, so " Cat" matches "cat".
            bool isCorrect = string.Equals(input, answer, StringComparison.OrdinalIgnoreCase);

            if (isCorrect)
            {
                _currentWordCorrectCount++;
                OnPropertyChanged(nameof(CorrectCountDisplay));
                IsWrong = false;
                UserInput = "";

                try
                {
                    // Without a started flow the token is None, so the pause and the playback
                    // still run; cancelled or disposed token errors are swallowed, so the count
                    // already added still stands.
                    var token = _flowCts?.Token ?? CancellationToken.None;
                    await Task.Delay(200, token);
                    await PlayCurrentWordAudioAsync(token);
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }

                // The hint is cleared only after a non-final correct answer; after the final one,
                // the flow loop resets it for the next word.
                if (_currentWordCorrectCount < RequiredCorrectCount)
                {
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
                // The first miss gives stage 1 and every later miss gives stage 2, the full split.
                if (_currentHintStage < 2)
                    _currentHintStage++; // 1단계: 일부 마스킹, 2단계: 전체 공개
                OnPropertyChanged(nameof(CurrentHintDisplay));
                OnPropertyChanged(nameof(HasHint));
                _soundEffects.Play(SoundEffect.Wrong);
                StatusMessage = "틀렸어요. 힌트를 참고해서 다시 입력해주세요";
            }
        }

        /// <summary>
        /// 힌트 생성
        /// 1단계 (hintStage=1): 첫 음절만 노출, 나머지는 언더바
        /// 2단계 (hintStage=2): 전체 공개
        /// </summary>
        /// <param name="hintStage">0 = 힌트 없음, 1 = 일부 마스킹, 2 = 전체 공개</param>
        private string BuildHintDisplay(int hintStage)
        {
            // Uses the etymology split for EtymologySplitAnim words and the syllable split
            // otherwise, and falls back to the plain word when that split is empty.
            if (hintStage == 0 || CurrentWord == null) return "";

            var item = CurrentWord.Content;
            var split = item.LearningType == WordLearningType.EtymologySplitAnim
                ? (!string.IsNullOrEmpty(item.EtymologySplit) ? item.EtymologySplit : item.Word)
                : (!string.IsNullOrEmpty(item.SyllableSplit) ? item.SyllableSplit : item.Word);

            // 2단계: 전체 공개
            if (hintStage >= 2)
                return split;

            // 1단계: 음절 분리 구조를 유지하되 숨은 글자는 언더바로 표시
            // 예: "syll . a . ble" → "syll . _ . ___"
            return BuildPartialHint(split);
        }

        /// <summary>
        /// "syll . a . ble" → 첫 음절만 노출, 나머지는 언더바
        /// " . " 구분자는 유지
        /// </summary>
        private static string BuildPartialHint(string split)
        {
            // Splits only on the exact " . " separator, so "ba . na . na" becomes "ba . __ . __".
            var parts = split.Split(new[] { " . " }, StringSplitOptions.None);
            // Without a separator, only the first letter is shown, so "cat" gives "c__"; an empty
            // string or a single letter is returned unchanged.
            if (parts.Length <= 1)
            {
                // 구분 없는 단어 → 첫 글자만 노출
                return split.Length <= 1 ? split : $"{split[0]}{new string('_', split.Length - 1)}";
            }

            var result = new string[parts.Length];
            result[0] = parts[0]; // 첫 음절 노출
            // Each hidden part becomes underscores of the same length, so the hint still shows how
            // many letters each part has.
            for (int i = 1; i < parts.Length; i++)
                result[i] = new string('_', parts[i].Length); // 나머지 언더바

            return string.Join(" . ", result);
        }

        private async Task PlayCurrentWordAudioAsync(CancellationToken ct = default)
        {
            var url = CurrentWord?.Content.AudioUrl;
            if (string.IsNullOrEmpty(url)) return;

            try
            {
                // Input is disabled while the audio loads and plays; it is re-enabled in the
                // finally block even when cancelled, and nothing pending is replayed.
                CanInput = false;
                await _audioCache.PreloadAsync(url, ct);
                // No playback happens when the cache has no bytes for the URL.
                var bytes = _audioCache.GetCachedBytes(url);
                if (bytes != null)
                    await _audioPlayer.PlayAsync(bytes, ct);
            }
            finally
            {
                CanInput = true;
            }
        }

        private void StopFlow()
        {
            _flowCts?.Cancel();
            // Errors from stopping the player are swallowed so the status still updates.
            try { _audioPlayer.Stop(); } catch { }
            StatusMessage = "정지됨";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelled before it is disposed so the running flow ends through its token.
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}

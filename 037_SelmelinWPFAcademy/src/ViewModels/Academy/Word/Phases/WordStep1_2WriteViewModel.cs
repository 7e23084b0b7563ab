/*
 * Runs a dictation step: for each word it resolves signed media URLs, plays the word's audio, then
 * waits until the learner has typed the spelling correctly three times before moving to the next
 * index. RunFlowAsync owns that loop and is started without awaiting by InitializeAsync, using a
 * token from _flowCts. SubmitAsync and PlayCurrentWordAudioAsync run from command calls and share
 * _currentWordCorrectCount, CanInput and _pendingSubmit with the loop. A submit that arrives while
 * audio is loading or playing is held and processed in the playback's finally block. StopFlow and
 * Dispose cancel the same token source and stop the player.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases
{
    /// <summary>
    /// Phase 1 - Step 1-2: 받아쓰기 (Dictation).
    /// 단어/파닉스/어원 단어 모두 지원.
    /// 한 단어당 3회 정답 시 다음 단어로 이동.
    /// </summary>
    public class WordStep1_2WriteViewModel : BaseViewModel
    {
        /// <summary>
        /// The flow's inner wait ends once _currentWordCorrectCount reaches this value, and
        /// CorrectCountDisplay uses it as the denominator.
        /// </summary>
        private const int RequiredCorrectCount = 3;

        /// <summary>
        /// Raised after the last word is answered, or at once from InitializeAsync when the list is
        /// empty; a stop, a cancellation or an error in the flow does not raise it.
        /// </summary>
        public event Action? Completed;
        /// <summary>
        /// Raised from PlayCurrentWordAudioAsync only for VideoCloudClip words, and only once the
        /// audio bytes are found in the cache, just before playback starts.
        /// </summary>
        public event Action? ReplayVideoRequested;             // VideoCloudClip에서 구독
        /// <summary>
        /// Raised only after at least one correct answer, so the automatic playback at the start of
        /// each word never triggers it.
        /// </summary>
        public event Action? ReplayEtymologyAnimationRequested; // EtymologySplitAnim에서 구독

        private readonly List<SessionWordItem> _words;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;
        private readonly CdnService _cdnService;

        /// <summary>
        /// Created by InitializeAsync and cancelled by StopFlow and Dispose; its token also cancels
        /// the replay after a correct answer, while ReplayCommand plays with no token.
        /// </summary>
        private CancellationTokenSource? _flowCts;
        private int _currentWordCorrectCount;
        /// <summary>
        /// Set when Enter arrives while CanInput is false; repeated presses during one playback
        /// collapse into a single deferred submit.
        /// </summary>
        private bool _pendingSubmit;

        // ===== 프로퍼티 =====

        private int _currentIndex;
        public int CurrentIndex
        {
            get => _currentIndex;
            // The derived properties all read _currentIndex, so each one is notified here;
            // SetProperty alone notifies only CurrentIndex.
            private set
            {
                SetProperty(ref _currentIndex, value);
                OnPropertyChanged(nameof(CurrentWord));
                OnPropertyChanged(nameof(ProgressDisplay));
                OnPropertyChanged(nameof(LearningType));
                OnPropertyChanged(nameof(CurrentSyllableDisplay));
                OnPropertyChanged(nameof(CurrentEtymologyDisplay));
            }
        }

        public int TotalCount => _words.Count;
        /// <summary>
        /// Clamped so the display never runs past the total; with an empty list it reads "0 / 0"
        /// because Math.Min(1, 0) is 0.
        /// </summary>
        public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";

        /// <summary>
        /// Becomes null once the index reaches the count, so every reader below must handle a
        /// missing word.
        /// </summary>
        public SessionWordItem? CurrentWord => _currentIndex < _words.Count ? _words[_currentIndex] : null;
        public WordLearningType LearningType => CurrentWord?.Content.LearningType ?? WordLearningType.Word;
        /// <summary>
        /// Falls back to the plain word when no syllable split is set, and to an empty string when
        /// there is no current word.
        /// </summary>
        public string CurrentSyllableDisplay => string.IsNullOrEmpty(CurrentWord?.Content.SyllableSplit) ? CurrentWord?.Content.Word ?? "" : CurrentWord.Content.SyllableSplit;
        public string CurrentEtymologyDisplay => string.IsNullOrEmpty(CurrentWord?.Content.EtymologySplit) ? CurrentWord?.Content.Word ?? "" : CurrentWord.Content.EtymologySplit;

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

        // 이미지 URL 프로퍼티
        private string? _currentImageUrl;
        public string? CurrentImageUrl
        {
            get => _currentImageUrl;
            private set => SetProperty(ref _currentImageUrl, value);
        }

        private string? _currentVideoUrl;
        public string? CurrentVideoUrl
        {
            get => _currentVideoUrl;
            private set => SetProperty(ref _currentVideoUrl, value);
        }

        /// <summary>
        /// Both URLs are cleared first so the previous word's media does not linger; only a
        /// PhonicsAnim image or a VideoCloudClip video gets a signed URL, so at most one is set and
        /// other types leave both null.
        /// </summary>
        private async Task PrepareMediaUrlAsync()
        {
            CurrentImageUrl = null;
            CurrentVideoUrl = null;

            var item = CurrentWord?.Content;
            if (item == null) return;

            if (item.LearningType == WordLearningType.PhonicsAnim && !string.IsNullOrEmpty(item.ImageUrl))
                CurrentImageUrl = await _cdnService.GetSignedUrlAsync(item.ImageUrl);
            else if (item.LearningType == WordLearningType.VideoCloudClip && !string.IsNullOrEmpty(item.VideoUrl))
                CurrentVideoUrl = await _cdnService.GetSignedUrlAsync(item.VideoUrl);
        }

        // ===== 커맨드 =====

        public ICommand SubmitCommand { get; }
        public RelayCommand ReplayCommand { get; }
        public RelayCommand StopCommand { get; }

        public WordStep1_2WriteViewModel(
            List<SessionWordItem> words,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects,
            CdnService cdnService)
        {
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;
            _cdnService = cdnService;

            SubmitCommand = new RelayCommand(SubmitAsync);

            // Passes no token, so a manual replay is not cancelled through _flowCts; StopFlow
            // still halts it through _audioPlayer.Stop.
            ReplayCommand = new RelayCommand(async () =>
                await PlayCurrentWordAudioAsync());

            StopCommand = new RelayCommand(() =>
            {
                StopFlow();
                return Task.CompletedTask;
            });
        }

        // ===== 흐름 제어 =====

        public Task InitializeAsync()
        {
            // With no words, no flow starts and _flowCts stays null, which later null checks rely
            // on.
            if (_words.Count == 0)
            {
                Completed?.Invoke();
                return Task.CompletedTask;
            }

            _flowCts = new CancellationTokenSource();
            // The task is discarded because RunFlowAsync catches its own exceptions and reports
            // them through StatusMessage.
            _ = RunFlowAsync(_flowCts.Token);
            return Task.CompletedTask;
        }

        private async Task RunFlowAsync(CancellationToken ct)
        {
            try
            {
                while (CurrentIndex < _words.Count && !ct.IsCancellationRequested)
                {
                    // Reset for each word so the count in CorrectCountDisplay starts again from 0.
                    _currentWordCorrectCount = 0;
                    OnPropertyChanged(nameof(CorrectCountDisplay));

                    await PrepareMediaUrlAsync();
                    // The audio plays before the prompt is shown; CanInput is false throughout, so
                    // early submits are deferred rather than checked.
                    await PlayCurrentWordAudioAsync(ct);
                    if (ct.IsCancellationRequested) break;

                    StatusMessage = "스펠링을 입력하고 Enter 를 누르세요";

                    // Polls every 100 ms instead of waiting on a signal, because
                    // ProcessSubmitAsync raises the counter from command calls; a cancelled delay
                    // throws and the catch below ends the flow.
                    while (_currentWordCorrectCount < RequiredCorrectCount && !ct.IsCancellationRequested)
                        await Task.Delay(100, ct);
                    if (ct.IsCancellationRequested) break;

                    // Checked before the increment, so with 5 words Completed fires while
                    // CurrentIndex is still 4 and the index never reaches 5.
                    if (CurrentIndex >= _words.Count - 1)
                    {
                        StatusMessage = "Step 1-2 완료";
                        Completed?.Invoke();
                        return;
                    }

                    StatusMessage = "다음 단어로...";
                    await Task.Delay(500, ct);
                    // Advancing the index notifies the word, progress and split displays for the
                    // next pass of the loop.
                    CurrentIndex++;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure ends the flow with the message shown, and Completed is not
                // raised.
                StatusMessage = $"오류가 발생했습니다: {ex.Message}";
            }
        }

        private async Task SubmitAsync()
        {
            if (!CanInput) { _pendingSubmit = true; return; }
            await ProcessSubmitAsync();
        }

        private async Task ProcessSubmitAsync()
        {
            if (CurrentWord == null) return;
            // Both sides are trimmed and compared ignoring case, so " Apple " matches "apple";
            // blank input returns without counting as wrong.
            var input = (UserInput ?? "").Trim();
            if (string.IsNullOrEmpty(input)) return;

            var answer = CurrentWord.Content.Word.Trim();
            bool isCorrect = string.Equals(input, answer, StringComparison.OrdinalIgnoreCase);

            if (isCorrect)
            {
                _currentWordCorrectCount++;
                OnPropertyChanged(nameof(CorrectCountDisplay));
                IsWrong = false;
                UserInput = "";

                // No replay after the third correct answer, since the flow loop then moves on; the
                // null-safe comparison is false when no flow was started, so nothing replays then.
                if (_currentWordCorrectCount < RequiredCorrectCount)
                {
                    if (_flowCts?.IsCancellationRequested == false)
                    {
                        await Task.Delay(300);
                        await PlayCurrentWordAudioAsync(_flowCts?.Token ?? default);
                    }
                }
            }
            else
            {
                // A wrong answer keeps the correct count already reached; it only clears the input
                // and plays the error sound.
                IsWrong = true;
                UserInput = "";
                _soundEffects.Play(SoundEffect.Wrong);
                StatusMessage = "틀렸어요. 다시 입력해주세요";
            }
        }

        private async Task PlayCurrentWordAudioAsync(CancellationToken ct = default)
        {
            var url = CurrentWord?.Content.AudioUrl;
            if (string.IsNullOrEmpty(url)) return;

            try
            {
                // Input is disabled before the preload, so submits made while loading or playing
                // are deferred as well.
                CanInput = false;
                await _audioCache.PreloadAsync(url, ct);
                // When the cache returns no bytes, nothing plays and neither replay event is
                // raised, but the finally block still re-enables input.
                var bytes = _audioCache.GetCachedBytes(url);
                if (bytes != null)
                {
                    // 영상/어원 애니 재생과 병렬로 요청 — No-Op이면 아무 일도 안 함
                    if (CurrentWord?.Content.LearningType == WordLearningType.VideoCloudClip)
                        ReplayVideoRequested?.Invoke();

                    // 어원 단어는 첫 정답 이후부터 재생 요청
                    if (CurrentWord?.Content.LearningType == WordLearningType.EtymologySplitAnim &&
                        _currentWordCorrectCount > 0)
                        ReplayEtymologyAnimationRequested?.Invoke();

                    await _audioPlayer.PlayAsync(bytes, ct);
                }
            }
            finally
            {
                CanInput = true;
                // The flag is cleared before processing because ProcessSubmitAsync can start
                // another playback after a correct answer, which reaches this finally block again.
                if (_pendingSubmit)
                {
                    _pendingSubmit = false;
                    await ProcessSubmitAsync();
                }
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
                // Cancelled before it is disposed, so the running flow sees the cancellation
                // through its own token.
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}

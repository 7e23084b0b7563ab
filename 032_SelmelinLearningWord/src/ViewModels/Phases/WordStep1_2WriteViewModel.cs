/*
 * Runs the spelling-writing step: it walks the word list one word at a time and, for each word,
 * has the learner type the spelling correctly three times. RunFlowAsync is the driver. For each
 * word it resets the correct-answer counter, prepares signed media URLs, waits for the build
 * playback on Buildup words, plays the pronunciation, then polls the counter until it reaches the
 * target. SubmitCommand feeds ProcessSubmitAsync, which raises that shared counter; a submit made
 * while input is blocked is held in _pendingSubmit and replayed once playback ends.
 * InitializeAsync must be called to start the flow, and StopCommand or Dispose cancels it through
 * the shared _flowCts.
 */
using System.Windows.Input; 
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Shared.Logging;

namespace Selmelin.Learning.Word.ViewModels.Phases
{
    /// <summary>
    /// 단어 세션 — step 2 (쓰기) 페이즈.
    /// 단어 확인 → 발음 재생 → 3회 입력 반복.
    /// </summary>
    public class WordStep1_2WriteViewModel : BaseViewModel, IWordBuildHost
    {
        /// <summary>
        /// Read by index through _currentIndex; this class never adds to or removes from the list,
        /// so TotalCount stays fixed.
        /// </summary>
        private readonly List<SessionWordItem> _words;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;
        private readonly ICdnService _cdnService;
        /// <summary>
        /// Created in InitializeAsync. Its token is shared by the flow loop and by the audio replay
        /// after a correct answer, so cancelling it in StopFlow or Dispose halts both.
        /// </summary>
        private CancellationTokenSource? _flowCts;

        private int _currentIndex;
        /// <summary>
        /// The setter raises change notifications for every computed property derived from the
        /// index, because those properties have no setters of their own. Only RunFlowAsync advances
        /// the index.
        /// </summary>
        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                SetProperty(ref _currentIndex, value);
                OnPropertyChanged(nameof(CurrentWord));
                OnPropertyChanged(nameof(ProgressDisplay));
                OnPropertyChanged(nameof(LearningType));
                OnPropertyChanged(nameof(CurrentSyllableDisplay));
            }
        }
        public int TotalCount => _words.Count;
        /// <summary>
        /// Math.Min clamps the shown position: with 5 words, index 4 shows "5 / 5", and an index of
        /// 5 would still show "5 / 5".
        /// </summary>
        public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";
        public SessionWordItem? CurrentWord =>
            _currentIndex < _words.Count ? _words[_currentIndex] : null;

        /// <summary>
        /// Falls back to NormalLearning when there is no current word.
        /// </summary>
        public WordLearningType LearningType => CurrentWord?.Content.LearningType
                                               ?? WordLearningType.NormalLearning;

        /// <summary>
        /// Uses the syllable split when present, else the plain word, else "" when there is no
        /// current word.
        /// </summary>
        public string CurrentSyllableDisplay =>
            string.IsNullOrEmpty(CurrentWord?.Content.SyllableSplit)
                ? CurrentWord?.Content.Word ?? ""
                : CurrentWord.Content.SyllableSplit;
        /// <summary>
        /// Written by ProcessSubmitAsync and polled by RunFlowAsync; reset to 0 at the start of
        /// each word.
        /// </summary>
        private int _currentWordCorrectCount;
        /// <summary>
        /// Holds at most one deferred submit, so several Enter presses during playback collapse
        /// into a single check of whatever UserInput holds when playback ends.
        /// </summary>
        private bool _pendingSubmit;
        private const int CorrectTarget = 3;

        public string CorrectCountDisplay => $"{_currentWordCorrectCount} / {CorrectTarget}";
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
        /// Both URLs are cleared first so the previous word's media does not linger. Only an Image
        /// word with an image URL gets a signed image URL, and only a Spelling word with a video
        /// URL gets a signed video URL. Every other word keeps both null.
        /// </summary>
        private async Task PrepareMediaUrlAsync()
        {
            CurrentImageUrl = null;
            CurrentVideoUrl = null;
            var content = CurrentWord?.Content;
            if (content == null) return;
            if (content.LearningType == WordLearningType.Image && !string.IsNullOrEmpty(content.ImageUrl))
                CurrentImageUrl = await _cdnService.GetSignedUrlAsync(content.ImageUrl);
            else if (content.LearningType == WordLearningType.Spelling && !string.IsNullOrEmpty(content.VideoUrl))
                CurrentVideoUrl = await _cdnService.GetSignedUrlAsync(content.VideoUrl);
        }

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
        public RelayCommand ReplayCommand { get; }
        public RelayCommand StopCommand { get; }
        public event Action? Completed;
        public event Action? ReplayVideoRequested;

        public WordStep1_2WriteViewModel(
            List<SessionWordItem> words,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects,
            ICdnService cdnService)
        {
            // Only the word list is null-checked; the services are stored as given.
            _words = words ?? throw new ArgumentNullException(nameof(words));
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;
            _cdnService = cdnService;
            SubmitCommand = new RelayCommand(async () => await SubmitAsync());
            ReplayCommand = new RelayCommand(
                async () => await PlayCurrentWordAudioAsync());
            StopCommand = new RelayCommand(() =>
            {
                StopFlow();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// An empty list raises Completed synchronously and creates no token source. Otherwise the
        /// flow starts without being awaited and this returns at once; RunFlowAsync handles its own
        /// exceptions.
        /// </summary>
        public Task InitializeAsync()
        {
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
                // Each pass handles one word: reset, media, build wait, audio, three correct
                // inputs, then advance or finish.
                while (CurrentIndex < _words.Count && !ct.IsCancellationRequested)
                {
                    _currentWordCorrectCount = 0;
                    OnPropertyChanged(nameof(CorrectCountDisplay));
                    // 만들기 핸들을 먼저 등록한 뒤 이미지를 띄워 준비 중 조작을 막는다.
                    _buildTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    await PrepareMediaUrlAsync();
                    // Because _buildTcs was set before the media await, a build completion
                    // arriving during PrepareMediaUrlAsync already completes that source, and
                    // WaitForBuildAsync reuses it and returns at once.
                    await WaitForBuildAsync(ct);
                    if (ct.IsCancellationRequested) break;

                    // After this the finally block in PlayCurrentWordAudioAsync has set CanInput
                    // back to true, so typing opens here.
                    await PlayCurrentWordAudioAsync(ct);
                    if (ct.IsCancellationRequested) break;

                    StatusMessage = "스펠링을 입력하고 Enter 를 누르세요";
                    // Polls every 100 ms. Task.Delay with the token throws
                    // OperationCanceledException on stop, and the catch below absorbs it.
                    while (_currentWordCorrectCount < CorrectTarget && !ct.IsCancellationRequested)
                        await Task.Delay(100, ct);
                    if (ct.IsCancellationRequested) break;

                    // On the last word it raises Completed and returns without incrementing, so
                    // CurrentIndex stays on the last word; with 5 words this fires at index 4.
                    if (CurrentIndex >= _words.Count - 1)
                    {
                        StatusMessage = "Step 1-2 완료";
                        Completed?.Invoke();
                        return;
                    }

                    StatusMessage = "다음 단어로...";
                    // A 500 ms pause before the index advances; the setter then refreshes the
                    // bound displays.
                    await Task.Delay(500, ct);
                    CurrentIndex++;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure is logged and ends the flow without raising Completed.
                AppLog.Warn("[WordStep1_2Write] 자동 흐름 오류", ex);
            }
        }

        /// <summary>
        /// While input is blocked by audio loading, playback or a build wait, the submit is
        /// remembered rather than dropped, and PlayCurrentWordAudioAsync replays it in its finally
        /// block.
        /// </summary>
        private async Task SubmitAsync()
        {
            if (!CanInput)
            {
                _pendingSubmit = true;
                return;
            }
            await ProcessSubmitAsync();
        }

        private async Task ProcessSubmitAsync()
        {
            // A missing word or blank input returns without changing the counter or playing a
            // sound.
            if (CurrentWord == null) return;
            var input = (UserInput ?? "").Trim();
            if (string.IsNullOrEmpty(input)) return;

            var answer = CurrentWord.Content.Word.Trim();
            // Both sides are trimmed and compared ordinally ignoring case, so "Apple " matches
            // "apple".
            if (string.Equals(input, answer, StringComparison.OrdinalIgnoreCase))
            {
                _currentWordCorrectCount++;
                OnPropertyChanged(nameof(CorrectCountDisplay));
                IsWrong = false;
                UserInput = "";
                // The word is replayed only while more answers are needed, so the third correct
                // answer lets the polling loop advance without an extra playback.
                if (_currentWordCorrectCount < CorrectTarget)
                {
                    // A null _flowCts gives null, which is not equal to false, so nothing replays
                    // before the flow starts or after a stop.
                    if (_flowCts?.IsCancellationRequested == false)
                    {
                        await Task.Delay(300);
                        await PlayCurrentWordAudioAsync(_flowCts?.Token ?? CancellationToken.None);
                    }
                }
            }
            else
            {
                IsWrong = true;
                UserInput = "";
                // A wrong answer leaves the counter unchanged; only the flag, the input box and
                // the status change.
                _soundEffects.Play(SoundEffect.Incorrect);
                StatusMessage = "틀렸어요. 다시 입력해주세요";
            }
        }

        /// <summary>
        /// CanInput is false for the whole of loading and playback and is restored in finally, even
        /// on cancellation. An empty audio URL plays nothing and also restores CanInput, so a word
        /// held by its build step takes input.
        /// </summary>
        private async Task PlayCurrentWordAudioAsync(CancellationToken ct = default)
        {
            var audioUrl = CurrentWord?.Content.AudioUrl;
            try
            {
                if (string.IsNullOrEmpty(audioUrl))
                {
                    var step = "단어 1-2단계";
                    AppLog.Warn(LogPolicy.NoAudio(step, $"word_id={CurrentWord?.Content.WordId} 음원 주소 빈칸"));
                    return;
                }
                CanInput = false;
                await _audioCache.PreloadAsync(audioUrl, ct);
                var bytes = _audioCache.GetCachedBytes(audioUrl);
                if (bytes != null)
                {
                    // Spelling(타입 2) 단어는 음원 재생 중 동영상을 반복재생한다.
                    if (CurrentWord?.Content.LearningType == WordLearningType.Spelling)
                        ReplayVideoRequested?.Invoke();
                    await _audioPlayer.PlayAsync(bytes, ct);
                }
            }
            finally
            {
                CanInput = true;
                // The deferred submit runs only after CanInput is true again. If it is correct and
                // still short of the target, ProcessSubmitAsync starts another playback from
                // inside this finally.
                if (_pendingSubmit)
                {
                    _pendingSubmit = false;
                    await ProcessSubmitAsync();
                }
            }
        }

        /// <summary>
        /// Cancels the flow and stops audio without raising Completed. A failure in Stop is logged
        /// so the status still changes.
        /// </summary>
        private void StopFlow()
        {
            _flowCts?.Cancel();
            try { _audioPlayer.Stop(); }
            catch (Exception ex) { AppLog.Warn("[WordStep1_2WriteViewModel] StopFlow 실패 — 넘어감", ex); }
            StatusMessage = "정지됨";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel runs before Dispose so any awaiting delay or build wait ends with
                // cancellation and not a disposed token source.
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); }
                catch (Exception ex) { AppLog.Warn("[WordStep1_2WriteViewModel] Dispose 실패 — 넘어감", ex); }
            }
            base.Dispose(disposing);
        }

        // ── IWordBuildHost ──
        public bool BuildAutoMode => false;
        /// <summary>
        /// TrySetResult ignores repeat calls. When no build wait is set up, _buildTcs is null and
        /// the call does nothing.
        /// </summary>
        public void OnBuildPlaybackCompleted() => _buildTcs?.TrySetResult();
        private TaskCompletionSource? _buildTcs;
        private async Task WaitForBuildAsync(CancellationToken ct)
        {
            var content = CurrentWord?.Content;
            // Words that are not Buildup, or have no build, clear _buildTcs and return at once, so
            // a later completion callback has no effect.
            if (content == null || content.LearningType != WordLearningType.Buildup || !content.HasBuild)
            {
                _buildTcs = null;
                return;
            }
            // Reuses the source RunFlowAsync created before the media await, and creates one only
            // if none exists.
            var tcs = _buildTcs ?? (_buildTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
            CanInput = false; // 부착 동안 풀지 않는다
            StatusMessage = "부품을 붙여 단어를 만들어요";
            // On cancellation the source is set canceled, so the await throws
            // TaskCanceledException, which RunFlowAsync catches as OperationCanceledException. The
            // registration is disposed when the method exits.
            using var reg = ct.Register(() => tcs.TrySetCanceled());
            await tcs.Task;
            _buildTcs = null;
            // 여기서 풀지 않는다 — 다음 word의 이미지 준비(PrepareMediaUrlAsync) 동안
            // 화면이 바뀌니, CanInput 해제는 이미지 준비와 음원 로드가 끝난 PlayCurrentWordAudioAsync로 넘긴다.
        }
    }
}

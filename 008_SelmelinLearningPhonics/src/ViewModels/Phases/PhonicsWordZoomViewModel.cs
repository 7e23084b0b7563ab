/*
 * Plays one phonics word-zoom step. SetStepAsync sets the texts, loads the step's words and starts
 * a background preload of each distinct word sound. OnViewLoaded then shows the first word, or
 * completes at once when the step has no words. StartCommand runs the auto-play loop: for each
 * word it shows the word, waits, asks the view to animate the red letters through
 * ZoomRedRequested, and plays the word sound under an 8-second cap. After the last word,
 * OnCompleted is invoked. One CancellationTokenSource is shared by the preload and the auto-play,
 * and Dispose cancels it, which stops both. SetStepAsync is expected to finish before the view
 * loads or Start is pressed; otherwise the word list is still empty.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    /// <summary>
    /// 파닉스 단어 줌 단계. 단어를 하나씩 보여 주고 빨간 글자를 키운 뒤 단어 음원을 재생한다.
    /// </summary>
    public class PhonicsWordZoomViewModel : BaseViewModel
    {
        /// <summary>
        /// Delays in milliseconds: before the first word, between showing a word and zooming, and
        /// between words.
        /// </summary>
        private const int StartDelayMs = 300;
        private const int PauseBeforeZoomMs = 500;
        private const int PauseBetweenWordsMs = 1000;

        private readonly ContentDatabaseService _contentDb;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly LogService _log;
        /// <summary>
        /// Shared by the background preload and the auto-play loop; cancelled and disposed only in
        /// Dispose.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private List<PhonicsData> _words = new List<PhonicsData>();
        /// <summary>
        /// Makes OnViewLoaded act once, even if the view raises its load more than once.
        /// </summary>
        private bool _viewReady;

        private string _direction = "";
        private string _progressText = "";
        private int _progressNo;
        private int _progressTotal;
        private string _counterText = "";
        private bool _isStartVisible = true;
        private List<PhonicsWordSegment> _wordSegments = new List<PhonicsWordSegment>();

        public Action? OnCompleted { get; set; }
        public Action? OnExitRequested { get; set; }

        /// <summary>빨간 글자 줌 애니메이션을 뷰에 요청한다.</summary>
        public Func<Task>? ZoomRedRequested { get; set; }

        public RelayCommand ExitCommand { get; }
        public RelayCommand StartCommand { get; }

        public string Direction
        {
            get => _direction;
            set => SetProperty(ref _direction, value);
        }

        public string ProgressText
        {
            get => _progressText;
            set => SetProperty(ref _progressText, value);
        }

        public int ProgressNo
        {
            get => _progressNo;
            set => SetProperty(ref _progressNo, value);
        }

        public int ProgressTotal
        {
            get => _progressTotal;
            set => SetProperty(ref _progressTotal, value);
        }

        public string CounterText
        {
            get => _counterText;
            set => SetProperty(ref _counterText, value);
        }

        public bool IsStartVisible
        {
            get => _isStartVisible;
            set => SetProperty(ref _isStartVisible, value);
        }

        public List<PhonicsWordSegment> WordSegments
        {
            get => _wordSegments;
            set => SetProperty(ref _wordSegments, value);
        }

        public PhonicsWordZoomViewModel(ContentDatabaseService contentDb, IAudioCache audioCache, IAudioPlayer audioPlayer, LogService log)
        {
            _contentDb = contentDb;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _log = log;

            ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke(), null);
            // The task returned by RunAutoPlayAsync is not awaited here; that method catches its
            // own exceptions.
            StartCommand = new RelayCommand(() => RunAutoPlayAsync(), null);
        }

        public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
        {
            // A step without direction text falls back to a default instruction.
            Direction = string.IsNullOrWhiteSpace(step.Direction) ? "단어를 듣고 따라하세요." : step.Direction;
            ProgressText = $"{stepNo} / {totalSteps}";
            ProgressNo = stepNo;
            ProgressTotal = totalSteps;

            var data = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
            _words = data.ToList();
            // The counter reads 0 of N until auto-play advances it.
            CounterText = $"0 / {_words.Count}";

            // 단어 음원을 백그라운드로 미리 받아 둔다.
            var ct = _cts.Token;
            // Distinct means a word repeated in the step is preloaded only once, compared
            // case-sensitively.
            var preloadWords = _words.Select(w => w.Word).Distinct().ToList();
            // The preload is fire-and-forget; PlayWordSoundAsync preloads each word again before
            // playing, so playback does not rely on this finishing.
            _ = Task.Run(async () =>
            {
                foreach (var word in preloadWords)
                {
                    if (ct.IsCancellationRequested) return;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(word), ct);
                }
            }, ct);
        }

        public void OnViewLoaded()
        {
            if (_viewReady) return;
            _viewReady = true;

            // An empty step completes right away, without waiting for the Start button.
            if (_words.Count == 0)
            {
                OnCompleted?.Invoke();
                return;
            }
            ShowWord(0);
        }

        private async Task RunAutoPlayAsync()
        {
            // IsStartVisible also guards re-entry: a second Start while playing returns at once.
            if (!IsStartVisible) return;
            IsStartVisible = false;

            var ct = _cts.Token;
            try
            {
                await Task.Delay(StartDelayMs, ct);

                for (int i = 0; i < _words.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    ShowWord(i);
                    CounterText = $"{i + 1} / {_words.Count}";

                    await Task.Delay(PauseBeforeZoomMs, ct);
                    // Without a view handler, the zoom animation is skipped and the sound plays
                    // straight after the pause.
                    if (ZoomRedRequested is not null)
                    {
                        await ZoomRedRequested();
                    }

                    await PlayWordSoundAsync(_words[i].Word, ct);

                    // No pause follows the last word, so OnCompleted comes right after its sound.
                    if (i < _words.Count - 1)
                    {
                        await Task.Delay(PauseBetweenWordsMs, ct);
                    }
                }

                _log.Info($"[PhonicsWordZoom] 스텝 완료 — 단어 {_words.Count}개");
                // Reached only when every word has been played; cancellation or an error skips
                // OnCompleted.
                OnCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log.Error("[PhonicsWordZoom] 자동 진행 오류", ex);
            }
        }

        private void ShowWord(int index)
        {
            var data = _words[index];
            WordSegments = BuildSegments(data.Word, data.WordRed);
        }

        /// <summary>단어를 빨간 글자(강조)와 나머지 조각으로 나눈다.</summary>
        private static List<PhonicsWordSegment> BuildSegments(string word, string red)
        {
            var segments = new List<PhonicsWordSegment>();
            if (string.IsNullOrWhiteSpace(red))
            {
                segments.Add(new PhonicsWordSegment { Text = word });
                return segments;
            }

            var emphasis = red.Trim();
            int pos = 0;
            while (pos < word.Length)
            {
                // The search is case-insensitive and repeats, so every occurrence is emphasised.
                // For example, "banana" with red "an" yields b | an | an | a, and "cake" with red
                // "a" yields c | a | ke.
                int hit = word.IndexOf(emphasis, pos, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    segments.Add(new PhonicsWordSegment { Text = word.Substring(pos) });
                    break;
                }
                if (hit > pos)
                {
                    segments.Add(new PhonicsWordSegment { Text = word.Substring(pos, hit - pos) });
                }
                segments.Add(new PhonicsWordSegment
                {
                    Text = word.Substring(hit, emphasis.Length),
                    Tone = ToneOfEmphasis(emphasis, hit)
                });
                pos = hit + emphasis.Length;
            }
            return segments;
        }

        // 끝의 e(매직 e)는 빼고 색조를 정한다.
        private static PhonicsSegmentTone ToneOfEmphasis(string red, int indexInWord)
        {
            // A trailing e is dropped only for the tone lookup, and only when the emphasis is
            // longer than one letter. For example, "ike" is toned as "ik", while the shown text
            // keeps the e and a lone "e" stays "e".
            var core = red.Length > 1 && red.EndsWith("e", StringComparison.OrdinalIgnoreCase)
                ? red.Substring(0, red.Length - 1)
                : red;
            return PhonicsWordSegment.ToneOf(core, indexInWord);
        }

        private async Task PlayWordSoundAsync(string word, CancellationToken ct)
        {
            var path = PhonicsMediaPaths.WordSound(word);
            try
            {
                // Preloading again here waits for this word's sound even when the background
                // preload has not reached it yet.
                await _audioCache.PreloadAsync(path, ct);
                var bytes = _audioCache.GetCachedBytes(path);
                // A word with no cached sound is logged and skipped, and auto-play moves on to the
                // next word.
                if (bytes is null)
                {
                    _log.Info("[PhonicsWordZoom] 음원 없음 — " + path + " (건너뜀)");
                    return;
                }

                var playTask = _audioPlayer.PlayAsync(bytes, ct);
                // Caps playback at 8 seconds. If the player has not finished by then, it is
                // stopped and play moves on.
                var finished = await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct));
                if (finished != playTask)
                {
                    _log.Info("[PhonicsWordZoom] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: " + path);
                    _audioPlayer.Stop();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the auto-play loop ends. Other failures are only
                // warned about, and the next word still plays.
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[PhonicsWordZoomViewModel] 재생 실패 — " + path, ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling before disposing stops the preload and the auto-play loop; Stop then
                // halts any sound still playing.
                _cts.Cancel();
                _cts.Dispose();
                _audioPlayer.Stop();
            }
            base.Dispose(disposing);
        }
    }
}

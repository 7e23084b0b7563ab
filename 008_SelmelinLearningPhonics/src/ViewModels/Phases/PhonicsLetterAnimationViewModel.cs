/*
 * Drives the phonics spelling animation for one step. SetStepAsync loads the step's words, sets
 * the header texts and starts background preloading of spelling sounds and, when pictures apply,
 * picture downloads. OnViewLoaded shows the first word, or reports completion at once for an empty
 * step. StartCommand then plays every word in order: RunWordAnimationAsync asks the view, through
 * the callback delegates, to reset, blink groups, fill and zoom, timed to onsets found in the
 * spelling sound or at fixed gaps when none match. SetStepAsync must run before the view loads,
 * and one cancellation source, cancelled in Dispose, stops preloading, downloads and autoplay
 * together.
 */
using System.IO;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    /// <summary>
    /// 음운 철자 애니메이션의 ViewModel.
    /// 단어가 주어지면 단어의 스펠링이 소리에 맞추어 하나씩 진해진다.
    /// 스텝 하나는 그 스텝의 단어 전부이고, 전부 보여 준 다음에만 넘어간다.
    /// </summary>
    public class PhonicsLetterAnimationViewModel : BaseViewModel
    {
        /// <summary>
        /// RunAutoPlayAsync waits StartDelayMs once before the first word, PauseBeforeSoundMs
        /// between showing a word and animating it, and PauseBetweenWordsMs between words but not
        /// after the last.
        /// </summary>
        private const int StartDelayMs = 300;
        private const int PauseBeforeSoundMs = 500;
        private const int PauseBetweenWordsMs = 1000;

        // 스펠링 마디가 어긋나거나 음원이 없으면 마디마다 이 간격으로 깜박인다.
        private const int FallbackBlinkGapMs = 800;

        /// <summary>
        /// Shared by every instance and used only by LoadImageAsync to download word pictures.
        /// </summary>
        private static readonly HttpClient Http = new();

        private readonly ContentDatabaseService _contentDb;
        private readonly ICdnService _cdnService;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly LogService _log;
        /// <summary>
        /// Its token is handed to sound preloading, picture downloads and the autoplay loop, so
        /// cancelling it in Dispose stops all of them.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Words of the current step in the order the database returns them; indexes here match
        /// _imageLoads and the counter text.
        /// </summary>
        private List<PhonicsData> _words = new();
        /// <summary>
        /// Parallel to _words: entry i is the picture download for word i, and entries stay null
        /// when the step shows no pictures.
        /// </summary>
        private Task<ImageSource?>[] _imageLoads = Array.Empty<Task<ImageSource?>>();
        /// <summary>
        /// Makes OnViewLoaded act only once, so a second load neither restarts the first word nor
        /// raises OnCompleted twice.
        /// </summary>
        private bool _viewReady;

        private string _direction = "";
        private string _progressText = "";
        private int _progressNo;
        private int _progressTotal;
        private string _counterText = "";
        private bool _isStartVisible = true;
        private bool _hasPicture;
        private ImageSource? _currentImage;
        private string _meaningText = "";
        private List<PhonicsAnimationGroup> _groups = new();

        /// <summary>단어를 다 보여 주면 알린다.</summary>
        public Action? OnCompleted { get; set; }
        public Action? OnExitRequested { get; set; }
        /// <summary>단어가 바뀌면 화면의 표시를 되돌리도록 요청한다.</summary>
        public Action? ResetRequested { get; set; }
        /// <summary>마디 반짝임 요청 — 인덱스는 스펠링 마디 순서.</summary>
        public Action<int>? BlinkGroupRequested { get; set; }
        /// <summary>단어 자리를 채우고 끝나면 알린다 — 인자는 채우는 시간(초).</summary>
        public Func<double, Task>? FillWordRequested { get; set; }
        /// <summary>단어를 커졌다 작아지게 하고 끝나면 알린다.</summary>
        public Func<Task>? ZoomWordRequested { get; set; }

        public RelayCommand ExitCommand { get; }
        public RelayCommand StartCommand { get; }

        public PhonicsLetterAnimationViewModel(
            ContentDatabaseService contentDb,
            ICdnService cdnService,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            LogService log)
        {
            _contentDb = contentDb;
            _cdnService = cdnService;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _log = log;

            ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
            // The task is discarded; RunAutoPlayAsync catches its own failures, and its
            // IsStartVisible check turns later presses into no-ops.
            StartCommand = new RelayCommand(() => RunAutoPlayAsync());
        }

        /// <summary>
        /// Sets HasPicture before the picture loop below reads it, and replaces _words and
        /// _imageLoads, so any earlier step's words and downloads are dropped from view.
        /// </summary>
        public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
        {
            Direction = string.IsNullOrWhiteSpace(step.Direction)
                ? "발음을 따라하세요."
                : step.Direction;
            ProgressText = $"{stepNo} / {totalSteps}";
            ProgressNo = stepNo;
            ProgressTotal = totalSteps;

            // 학습 유형의 끝 숫자가 1·3·5 이면 그림과 뜻을 보여 준다.
            var studyType = step.StudyType;
            // Only the last character counts: a study type ending in "3" shows pictures, one
            // ending in "2" does not, and an empty study type never does.
            HasPicture = studyType.Length > 0 && (studyType[^1] is '1' or '3' or '5');

            var stepWords = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
            _words = stepWords.ToList();
            CounterText = $"0 / {_words.Count}";

            var ct = _cts.Token;

            // 스펠링 음원을 미리 받아 둔다.
            var soundPaths = _words
                .Select(w => PhonicsMediaPaths.SpellingSound(SpellingNameOf(w)))
                .Distinct()
                .ToList();
            // Fire-and-forget; Distinct means a sound shared by two words is requested once, and
            // the loop stops between paths after cancellation. RunWordAnimationAsync preloads its
            // own path again, so playback does not wait on this loop.
            _ = Task.Run(async () =>
            {
                foreach (var path in soundPaths)
                {
                    if (ct.IsCancellationRequested) return;
                    await _audioCache.PreloadAsync(path, ct);
                }
            }, ct);

            // Signed URLs are awaited one word after another, but each download only starts, so
            // SetStepAsync returns once every URL is known, not when the images arrive.
            _imageLoads = new Task<ImageSource?>[_words.Count];
            if (HasPicture)
            {
                for (int i = 0; i < _words.Count; i++)
                {
                    var url = await _cdnService.GetSignedUrlAsync(
                        PhonicsMediaPaths.WordPicture(_words[i].Word));
                    _imageLoads[i] = LoadImageAsync(url, ct);
                }
            }
        }

        public void OnViewLoaded()
        {
            if (_viewReady) return;
            _viewReady = true;

            // A step with no words completes straight away, without waiting for the start button.
            if (_words.Count == 0)
            {
                OnCompleted?.Invoke();
                return;
            }

            // 첫 단어만 보여 준다. 진행은 시작 버튼이 이 스텝의 단어 전체에 대해 한다.
            _ = ShowWordAsync(0);
        }

        private async Task RunAutoPlayAsync()
        {
            // Hiding the start button doubles as the re-entry guard, so the step plays through at
            // most once.
            if (!IsStartVisible) return;
            IsStartVisible = false;

            var ct = _cts.Token;
            try
            {
                await Task.Delay(StartDelayMs, ct);
                for (int i = 0; i < _words.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    await ShowWordAsync(i);
                    // Counts words shown so far, e.g. "2 / 5" while the second of five words
                    // animates.
                    CounterText = $"{i + 1} / {_words.Count}";

                    await Task.Delay(PauseBeforeSoundMs, ct);
                    await RunWordAnimationAsync(_words[i], ct);

                    // With no pause after the last word, OnCompleted follows its animation
                    // directly.
                    if (i < _words.Count - 1)
                        await Task.Delay(PauseBetweenWordsMs, ct);
                }

                _log.Info($"[PhonicsLetterAnimation] 스텝 완료 — 단어 {_words.Count}개");
                OnCompleted?.Invoke();
            }
            catch (OperationCanceledException) { /* 화면 벗어남 — 조용히 */ }
            catch (Exception ex)
            {
                _log.Error("[PhonicsLetterAnimation] 자동 진행 오류", ex);
            }
        }

        /// <summary>
        /// Binds the new groups and meaning, clears the old picture, awaits this word's download,
        /// and only then raises ResetRequested so the view resets against the new groups.
        /// </summary>
        private async Task ShowWordAsync(int index)
        {
            var word = _words[index];

            Groups = BuildGroups(SpellingNameOf(word));
            // Without pictures the meaning is always blank; setting MeaningText also refreshes
            // IsMeaningVisible.
            MeaningText = _hasPicture ? word.Meaning ?? "" : "";

            CurrentImage = null;
            // The length check and null check cover steps without pictures, whose entries were
            // never filled.
            if (_hasPicture && index < _imageLoads.Length && _imageLoads[index] != null)
            {
                try
                {
                    // LoadImageAsync returns null instead of throwing on failure, so a missing
                    // picture simply leaves CurrentImage null.
                    CurrentImage = await _imageLoads[index]!;
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"[PhonicsLetterAnimationViewModel] 그림 표시 실패 — {word.Word}", ex);
                }
            }

            ResetRequested?.Invoke();
        }

        /// <summary>
        /// 단어 하나의 애니메이션: 스펠링 음원의 마디 시작에 맞추어 철자를 차례로 깜박이고,
        /// 이어서 단어 자리를 채우고 단어를 키웠다 줄인다. 마디가 맞지 않거나 음원이 없으면
        /// 정해진 간격으로 깜박이고 단어 발음을 대신 들려준다.
        /// </summary>
        private async Task RunWordAnimationAsync(PhonicsData word, CancellationToken ct)
        {
            // Reads the groups bound by ShowWordAsync, so it must follow ShowWordAsync for the
            // same word; an empty spelling name gives no groups and nothing is animated.
            var groups = Groups;
            if (groups.Count == 0) return;

            // Blinks reach only spoken groups: "c-a-k-e" has 4 groups but 3 spoken, so the final
            // "e" never blinks.
            var spoken = SpokenCount(groups);
            var soundPath = PhonicsMediaPaths.SpellingSound(SpellingNameOf(word));
            await _audioCache.PreloadAsync(soundPath, ct);
            var bytes = _audioCache.GetCachedBytes(soundPath);

            // 채우는 시간은 기본적으로 철자 하나에 0.4초다.
            var fillSec = groups.Count * 0.4;

            // Record whether fill and zoom were already started during playback, so the closing
            // steps below do not start them a second time.
            Task? fillTask = null;
            Task? zoomTask = null;

            // Onset detection runs on the thread pool; map ends up null when the sound is missing,
            // when no onsets are found, or when MapSpelling cannot match the bursts to the spoken
            // groups.
            var onset = bytes != null
                ? await Task.Run(() => PhonicsSoundOnsetDetector.Detect(bytes), ct)
                : null;
            var map = onset != null ? PhonicsSoundOnsetDetector.MapSpelling(onset, spoken) : null;

            // 마디가 어긋나거나 음원이 없으면 철자를 정해진 간격으로 깜박이고,
            // 단어 자리를 채운 뒤 단어 발음을 들려준다.
            if (map == null)
            {
                _log.Info(bytes != null
                    ? $"[PhonicsLetterAnimation] 스펠링 마디 안 맞음 — {soundPath}: " +
                      $"덩어리 {onset?.Bursts.Count ?? 0} / 낱소리 {spoken} (단어 발음으로 대신 읽어 준다)"
                    : $"[PhonicsLetterAnimation] 스펠링 음원 없음 — {soundPath} (단어 발음으로 대신 읽어 준다)");
                // Fixed pacing: three spoken groups blink 800 ms apart, about 2.4 s before the
                // fill starts.
                for (int i = 0; i < spoken; i++)
                {
                    BlinkGroupRequested?.Invoke(i);
                    await Task.Delay(FallbackBlinkGapMs, ct);
                }

                // The fill is awaited before the word sound, so the word is read only after its
                // slot has filled.
                fillTask = FillWordRequested?.Invoke(fillSec);
                if (fillTask != null) await fillTask;

                var wordPath = PhonicsMediaPaths.WordSound(word.Word);
                await _audioCache.PreloadAsync(wordPath, ct);
                var wordBytes = _audioCache.GetCachedBytes(wordPath);
                if (wordBytes != null)
                {
                    // Zoom starts together with the word sound and is awaited at the end of the
                    // method, not here.
                    zoomTask = ZoomWordRequested?.Invoke();
                    await _audioPlayer.PlayAsync(wordBytes, ct);
                }
                else
                {
                    _log.Info($"[PhonicsLetterAnimation] 단어 발음도 없음 — {wordPath} (소리 없이 진행)");
                }
            }
            else
            {
                // 철자 시작 시각들 뒤에 채우기 시작과 단어 시작 시각을 붙인다.
                var slots = new List<double>(map.LetterOnsetsSec) { map.StretchStartSec, map.WordStartSec };
                // 채우는 시간은 늘여 읽는 구간의 길이(최소 0.5초)다.
                fillSec = Math.Max(0.5, map.StretchEndSec - map.StretchStartSec);

                await PhonicsSoundOnsetDetector.PlayWithOnsetsAsync(
                    _audioPlayer, bytes!, slots, onset?.DurationSec ?? 10.0,
                    i =>
                    {
                        if (i < spoken) BlinkGroupRequested?.Invoke(i);
                        else if (i == spoken) fillTask = FillWordRequested?.Invoke(fillSec);
                        else zoomTask = ZoomWordRequested?.Invoke();
                    }, ct);
            }

            // 재생 중에 채우기가 시작되지 않았으면 여기서 채운다.
            fillTask ??= FillWordRequested?.Invoke(fillSec);
            // Awaiting fill and zoom keeps the method from returning until the view reports its
            // animations done, so autoplay's pause between words follows the whole word.
            if (fillTask != null) await fillTask;

            // 키우기도 마찬가지다.
            zoomTask ??= ZoomWordRequested?.Invoke();
            if (zoomTask != null) await zoomTask;
        }

        /// <summary>
        /// 스펠링 이름 — 따로 적힌 <see cref="PhonicsData.WordChoice"/>가 있으면 그것을,
        /// 없으면 단어에서 만든 스펠링 파일 이름을 쓴다.
        /// </summary>
        private static string SpellingNameOf(PhonicsData word)
        {
            // A WordChoice that is only whitespace is ignored, so the name falls back to the one
            // built from the word.
            if (!string.IsNullOrWhiteSpace(word.WordChoice))
                return word.WordChoice.Trim();
            return PhonicsSoundOnsetDetector.SpellingFileName(word.Word);
        }

        /// <summary>
        /// 스펠링 이름을 하이픈으로 나눈 마디. 모음 여부는 단어 안 위치와 함께 판정한다.
        /// </summary>
        private static List<PhonicsAnimationGroup> BuildGroups(string spellingName)
        {
            // RemoveEmptyEntries drops empty parts from doubled, leading or trailing hyphens, so
            // "c--at" gives the groups "c" and "at".
            var parts = spellingName.Split('-', StringSplitOptions.RemoveEmptyEntries);
            var groups = new List<PhonicsAnimationGroup>(parts.Length);
            int index = 0;
            foreach (var text in parts)
            {
                groups.Add(new PhonicsAnimationGroup
                {
                    Text = text,
                    IsVowel = PhonicsWordSegment.ToneOf(text, index) == PhonicsSegmentTone.Vowel,
                });
                // index is the group's character offset in the spelling without hyphens, so in
                // "y-e-s" the "y" sits at 0 and is a consonant, while in "m-y" it sits at 1 and is
                // a vowel.
                index += text.Length;
            }
            return groups;
        }

        /// <summary>
        /// 소리 내는 마디 수 — 마지막 마디가 묵음 e 이면 뺀다.
        /// </summary>
        private static int SpokenCount(List<PhonicsAnimationGroup> groups)
        {
            var n = groups.Count;
            // The n > 1 check keeps a spelling made only of "e" at one spoken group, while "b-e"
            // counts 1.
            if (n > 1 && groups[^1].Text.Equals("e", StringComparison.OrdinalIgnoreCase))
                n--;
            return n;
        }

        /// <summary>
        /// Any failure, cancellation included, is logged and yields null, so a missing picture
        /// never stops the word.
        /// </summary>
        private static async Task<ImageSource?> LoadImageAsync(string url, CancellationToken ct)
        {
            try
            {
                var data = await Http.GetByteArrayAsync(url, ct);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the memory stream is no longer
                // needed afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                // Freezing lets the image, built on whichever thread ran this download, be bound
                // on the UI thread.
                image.Freeze();
                // 그림 둘레의 투명 여백을 잘라 낸다.
                return PhonicsPictureTrimmer.Trim(image);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[PhonicsLetterAnimationViewModel] 그림 미리받기 실패 — {url}", ex);
                return null;
            }
        }

        // ========== 바인딩 속성 ==========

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

        public bool HasPicture
        {
            get => _hasPicture;
            set => SetProperty(ref _hasPicture, value);
        }

        public ImageSource? CurrentImage
        {
            get => _currentImage;
            set => SetProperty(ref _currentImage, value);
        }

        public string MeaningText
        {
            get => _meaningText;
            set
            {
                SetProperty(ref _meaningText, value);
                OnPropertyChanged(nameof(IsMeaningVisible));
            }
        }

        /// <summary>
        /// Only the MeaningText setter raises this property's change; ShowWordAsync sets
        /// MeaningText after HasPicture has been set, so the view picks up both.
        /// </summary>
        public bool IsMeaningVisible => HasPicture && !string.IsNullOrWhiteSpace(MeaningText);

        public List<PhonicsAnimationGroup> Groups
        {
            get => _groups;
            set => SetProperty(ref _groups, value);
        }

        /// <summary>
        /// Cancelling first ends autoplay, preloading and downloads, and stopping the player cuts
        /// off a sound already playing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts.Cancel();
                _cts.Dispose();
                _audioPlayer.Stop();
            }
            base.Dispose(disposing);
        }
    }
}

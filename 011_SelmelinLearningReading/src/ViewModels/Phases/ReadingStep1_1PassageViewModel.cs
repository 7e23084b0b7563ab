/*
 * Runs the first reading step. The passage is split into tokens, and the words that match the
 * unit's word list become targets. Tapping a target starts a three-round cycle of audio, meaning
 * and mic capture. ProceedCommand then starts a typed meaning test over all targets in shuffled
 * order, graded by the scorer. Words answered wrong are relearned and then retested on their own
 * until a round has no misses; the first test round's share of correct answers becomes
 * FirstRoundScore before OnNextRequested is raised. _activeWord, _busy and _cycleCts together keep
 * only one word's learn cycle live at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Scoring;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    public class ReadingStep1_1PassageViewModel : BaseViewModel
    {
        private readonly List<ReadingSentence> _sentences;
        private readonly List<ReadingWordItem> _words;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly IAudioRecorder _recorder;
        private readonly IWordMeaningScorer _scorer;

        /// <summary>
        /// The word whose learn cycle is running; each async step checks it again after an await
        /// and stops if another word has taken over.
        /// </summary>
        private PassageWord?         _activeWord;
        /// <summary>
        /// Blocks taps on other words from the moment a word activates until FinishWord clears it.
        /// </summary>
        private bool                 _busy;
        /// <summary>
        /// Replaced on every activation and every round advance, so a round still waiting on an
        /// older token sees it cancelled and returns.
        /// </summary>
        private CancellationTokenSource? _cycleCts;
        private int                  _learnedCount;

        /// <summary>
        /// Counted in BuildPassage, and used as the denominator for both the progress text and the
        /// score.
        /// </summary>
        public int TargetTotal { get; private set; }

        public ObservableCollection<PassageSentence> Sentences { get; } = new();

        public int LearnedCount
        {
            get => _learnedCount;
            private set { SetProperty(ref _learnedCount, value); OnPropertyChanged(nameof(ProgressDisplay)); OnPropertyChanged(nameof(CanProceed)); }
        }

        public string ProgressDisplay => $"{_learnedCount} / {TargetTotal}";

        /// <summary>
        /// False when there are no targets, even though EnterTestMode handles that case by moving
        /// straight on.
        /// </summary>
        public bool CanProceed => TargetTotal > 0 && _learnedCount >= TargetTotal;

        public RelayCommand ProceedCommand { get; }
        public Action? OnNextRequested { get; set; }

        public int FirstRoundScore { get; private set; }

        public bool IsTestMode { get => _isTestMode; private set => SetProperty(ref _isTestMode, value); }
        public RelayCommand SubmitAnswerCommand { get; }
        /// <summary>
        /// Words of the current test round in shuffled order; _testIndex points into it.
        /// </summary>
        private readonly List<PassageWord> _testQueue = new();
        private bool _firstRound = true;
        private int _testIndex;
        private PassageWord? _testWord;
        /// <summary>
        /// Collects misses during a round; EndTestRound uses it to choose between finishing and
        /// relearning.
        /// </summary>
        private readonly List<PassageWord> _wrongThisRound = new();
        private int _firstRoundCorrect;
        private bool _scored;
        private bool _reLearnActive;
        /// <summary>
        /// Wrong words still waiting for their relearn cycle, taken from the front one at a time.
        /// </summary>
        private readonly List<PassageWord> _reLearnQueue = new();
        /// <summary>
        /// Exactly the misses of the last round; only these are retested after relearning.
        /// </summary>
        private readonly List<PassageWord> _reTestTargets = new();
        /// <summary>
        /// Static, so every instance shares one generator for shuffling.
        /// </summary>
        private static readonly Random _rng = new();
        private bool _isTestMode;
        private bool _grading;

        public ReadingStep1_1PassageViewModel(List<ReadingSentence> sentences, List<ReadingWordItem> words, IAudioCache audioCache, IAudioPlayer audioPlayer, IAudioRecorder recorder, IWordMeaningScorer scorer)
        {
            _sentences   = sentences;
            _words       = words;
            _audioCache  = audioCache;
            _audioPlayer = audioPlayer;
            _recorder    = recorder;
            _scorer      = scorer;

            ProceedCommand       = new RelayCommand(EnterTestMode);
            // Wrapped in a lambda so the handler's Task is returned to the command.
            SubmitAnswerCommand  = new RelayCommand(() => SubmitAnswerAsync());
        }

        public Task InitializeAsync()
        {
            BuildPassage();
            return Task.CompletedTask;
        }

        private void BuildPassage()
        {
            Sentences.Clear();
            TargetTotal = 0;

            // Keyed by (SentenceId, WordIndex); items missing either value are skipped, and two
            // items with the same pair make ToDictionary throw.
            var wordLookup = _words
                .Where(w => w.SentenceId.HasValue && w.WordIndex.HasValue)
                .ToDictionary(w => (w.SentenceId!.Value, w.WordIndex!.Value), w => w);

            foreach (var s in _sentences.OrderBy(x => x.QueNo))
            {
                var ps = new PassageSentence { SentenceId = s.SentenceId };
                // Only spaces separate tokens, so punctuation stays attached; for example, "Hi,
                // you!" gives "Hi," at index 0 and "you!" at index 1, because the empty entry from
                // the double space is dropped.
                var tokens = (s.EngText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < tokens.Length; i++)
                {
                    var word = new PassageWord { Text = tokens[i], WordIndex = i };

                    // Both the position and the text must match; for example, token "Apple,"
                    // normalizes to "apple" and matches an item word of " Apple".
                    if (wordLookup.TryGetValue((s.SentenceId, i), out var wi) &&
                        NormalizeToken(tokens[i]) == wi.Word.Trim().ToLowerInvariant())
                    {
                        word.IsTarget      = true;
                        word.WordItem      = wi;
                        word.MeaningLabel  = wi.Meaning;
                        // Each lambda captures this word, so every target's commands act on
                        // itself.
                        word.SelectCommand = new RelayCommand(() => OnWordClicked(word));
                        word.MicTapCommand = new RelayCommand(() => AdvanceRound(word));
                        word.SubmitCommand = new RelayCommand(() => SubmitAnswerAsync());
                        // A DECOMPOSE item whose text parses to no parts stays an ordinary target
                        // without the split view.
                        if (string.Equals(wi.WordType, "DECOMPOSE", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = ParseDecomp(wi.Decomp);
                            if (parts.Count > 0)
                            {
                                foreach (var p in parts) word.DecompParts.Add(p);
                                word.IsDecompose = true;
                            }
                        }
                        TargetTotal++;
                    }
                    ps.Words.Add(word);
                }
                Sentences.Add(ps);
            }

            // TargetTotal has no notifying setter, so the properties derived from it are raised
            // here.
            OnPropertyChanged(nameof(ProgressDisplay));
            OnPropertyChanged(nameof(CanProceed));
        }

        private void OnWordClicked(PassageWord word)
        {
            if (_busy || !word.IsTarget || word.IsLearned) return;
            // Every learn cycle is three rounds; StepReLearn uses the same count.
            ActivateWord(word, totalRounds: 3);
        }

        private void ActivateWord(PassageWord word, int totalRounds)
        {
            _busy       = true;
            _activeWord = word;
            // Cancels any earlier cycle so its pending await cannot continue on a stale word.
            _cycleCts?.Cancel();
            _cycleCts   = new CancellationTokenSource();

            word.IsActive     = true;
            word.TotalRounds  = totalRounds;
            word.CurrentRound = 1;
            word.BuildRepDots();
            // Started without being awaited; ActivateWord returns at once while the round runs.
            RunRoundAsync(word, _cycleCts.Token);
        }

        private async Task RunRoundAsync(PassageWord word, CancellationToken ct)
        {
            // Decomposed words show their split parts instead of the meaning, and the merge flags
            // are reset so the animation can replay.
            if (word.IsDecompose)
            {
                word.ShowMeaning = false;
                word.ShowMerged  = false;
                word.IsMerging   = false;
                word.IsSplit     = true;
            }
            else
            {
                word.ShowMeaning = true;
            }
            word.ShowMic     = false;
            word.IsBlinking  = false;

            // Playback takes no token, so cancellation is checked only after it returns.
            await PlayWordAudioAsync(word);
            if (ct.IsCancellationRequested || _activeWord != word) return;

            word.ShowMic    = true;
            word.IsBlinking = true;

            bool spoke = await WaitForSpeechAsync(word, ct);
            if (ct.IsCancellationRequested || _activeWord != word) return;

            // Merge animation: the merging state is held for 500 ms, then the merged word is shown
            // for 1300 ms, and each delay aborts on cancellation.
            if (word.IsDecompose)
            {
                word.IsMerging = true;
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { return; }
                if (ct.IsCancellationRequested || _activeWord != word) return;

                word.ShowMerged = true;
                try { await Task.Delay(1300, ct); } catch (OperationCanceledException) { return; }
                if (ct.IsCancellationRequested || _activeWord != word) return;
            }

            // When no speech was heard the word stays blinking with the mic shown, and a tap on it
            // through MicTapCommand advances instead.
            if (spoke) AdvanceRound(word);
        }

        private async Task<bool> WaitForSpeechAsync(PassageWord word, CancellationToken ct)
        {
            // Counts takes that were too quiet; the fourth quiet take gives up and returns false.
            int silentRetries = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each take is bounded by the maxSeconds and silenceMs limits, and the token
                    // can cut it short when the round is replaced.
                    var result = await _recorder.RecordAsync(maxSeconds: 5, silenceMs: 400, ct: ct);
                    if (ct.IsCancellationRequested) return false;
                    if (result.MicPermissionDenied) return false;

                    float peak = ComputePeakRms(result.WavData);
                    // Threshold as a fraction of full scale; a block RMS of about 328 sample
                    // units, 328 / 32768, just reaches 0.010.
                    if (peak < 0.010f)
                    {
                        silentRetries++;
                        if (silentRetries >= 4) return false;
                        continue;
                    }
                    return true;
                }
                catch (OperationCanceledException) { return false; }
                catch (Exception) { return false; }
            }
            return false;
        }

        /// <summary>
        /// Treats every two bytes after a 44-byte header as one signed 16-bit little-endian sample
        /// and returns the highest RMS over blocks of 1600 samples, scaled to 0..1. Example: 44 +
        /// 6400 bytes gives 3200 samples in two blocks; if one block is silent and the other holds
        /// a steady 3277, the result is about 0.1.
        /// </summary>
        private static float ComputePeakRms(byte[] wav)
        {
            if (wav == null || wav.Length <= 44) return 0f;
            // Integer division drops an odd trailing byte.
            int sampleCount = (wav.Length - 44) / 2;
            if (sampleCount == 0) return 0f;

            const int blockSize = 1600;
            float peak = 0f;
            for (int i = 0; i < sampleCount; i += blockSize)
            {
                int len = Math.Min(blockSize, sampleCount - i);
                long sumSq = 0;
                for (int j = 0; j < len; j++)
                {
                    int p = 44 + (i + j) * 2;
                    // The cast to short restores the sign of the two's-complement sample.
                    short s = (short)(wav[p] | (wav[p + 1] << 8));
                    sumSq += (long)s * s;
                }
                float rms = (float)(Math.Sqrt(sumSq / (double)len) / 32768.0);
                if (rms > peak) peak = rms;
            }
            return peak;
        }

        /// <summary>
        /// Loads the clip into the cache and plays the cached bytes; any failure is swallowed so
        /// that a missing clip only skips the audio and the round goes on.
        /// </summary>
        private async Task PlayWordAudioAsync(PassageWord word)
        {
            var url = word.WordItem?.AudioUrl;
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                await _audioCache.PreloadAsync(url, CancellationToken.None);
                var bytes = _audioCache.GetCachedBytes(url);
                if (bytes != null)
                    await _audioPlayer.PlayAsync(bytes, CancellationToken.None);
            }
            catch (Exception) { }
        }

        private void AdvanceRound(PassageWord word)
        {
            // Ignores taps or callbacks for a word that is no longer active.
            if (word != _activeWord) return;
            // The new token cancels the running round, including any recording in progress, before
            // the next round or the finish.
            _cycleCts?.Cancel();
            _cycleCts = new CancellationTokenSource();
            word.IsBlinking = false;
            word.ShowMic    = false;

            // With three rounds the word moves 1 to 2 to 3, and advancing from round 3 finishes
            // it.
            if (word.CurrentRound < word.TotalRounds)
            {
                word.CurrentRound++;
                word.BuildRepDots();
                word.ShowMerged = false;
                word.IsMerging  = false;
                RunRoundAsync(word, _cycleCts.Token);
            }
            else
            {
                FinishWord(word);
            }
        }

        private void FinishWord(PassageWord word)
        {
            word.IsActive      = false;
            word.ShowMeaning   = false;
            word.ShowMic       = false;
            word.IsBlinking    = false;
            word.IsSplit       = false;
            word.IsMerging     = false;
            word.ShowMerged    = false;
            word.IsLearned     = true;
            _activeWord        = null;
            _busy              = false;

            // Recounted from all tokens rather than incremented, so words reset during relearning
            // are counted correctly.
            LearnedCount = Sentences.SelectMany(s => s.Words).Count(w => w.IsTarget && w.IsLearned);
            // While relearning, each finished word pulls in the next queued one.
            if (_reLearnActive) StepReLearn();
        }

        private void EnterTestMode()
        {
            // Every target is tested, whether or not it is currently marked learned.
            var targets = Sentences.SelectMany(s => s.Words).Where(w => w.IsTarget).ToList();
            // With no targets the test is skipped, and FirstRoundScore stays at its default of 0.
            if (targets.Count == 0) { OnNextRequested?.Invoke(); return; }

            _firstRound = true;
            _firstRoundCorrect = 0;
            _scored = false;
            foreach (var t in targets) { t.Result = TestResult.None; t.TestNo = 0; }

            IsTestMode = true;
            StartTestRound(targets, firstRound: true);
        }

        private void StartTestRound(List<PassageWord> words, bool firstRound)
        {
            _firstRound = firstRound;
            _testQueue.Clear();
            _testQueue.AddRange(Shuffle(words));
            _testIndex = 0;
            _wrongThisRound.Clear();
            ShowTestWord();
        }

        private void ShowTestWord()
        {
            // Callers pass only non-empty word lists and AdvanceTest checks the bound, so the
            // index is always in range here.
            _testWord = _testQueue[_testIndex];
            _testWord.TestNo = _testIndex + 1;
            _testWord.InputAnswer = "";
            _testWord.Mark = TestMark.None;
            _testWord.ShowAnswer = false;
            _testWord.InputEnabled = true;
            _testWord.IsTestActive = true;
        }

        private async Task SubmitAnswerAsync()
        {
            var word = _testWord;
            // Blocks a second submit while one is grading or after the input is locked.
            if (word == null || _grading || !word.InputEnabled) return;
            if (string.IsNullOrWhiteSpace(word.InputAnswer)) return;

            _grading = true;
            word.InputEnabled = false;
            word.IsGrading = true;
            bool correct;
            try { correct = await GradeWordAsync(word); }
            catch (Exception)
            {
                // A grade that cannot be obtained leaves the word open so it can be submitted again.
                _grading = false;
                word.InputEnabled = true;
                return;
            }
            finally { word.IsGrading = false; }

            if (correct)
            {
                word.Mark = TestMark.Right;
                word.Result = TestResult.Correct;
                // Only first-round answers count toward the score; correct retest answers do not.
                if (_firstRound) _firstRoundCorrect++;
            }
            else
            {
                word.Mark = TestMark.Wrong;
                word.Result = TestResult.Wrong;
                word.ShowAnswer = true;
                _wrongThisRound.Add(word);
            }

            // Feedback stays on screen longer after a wrong answer so the shown answer can be
            // read.
            await Task.Delay(correct ? 750 : 1400);
            word.IsTestActive = false;
            word.Mark = TestMark.None;
            word.ShowAnswer = false;
            _grading = false;
            AdvanceTest();
        }

        private async Task<bool> GradeWordAsync(PassageWord word)
        {
            var result = await _scorer.ScoreMeaningAsync(
                word.WordItem!.WordId,
                word.WordItem.Word,
                word.MeaningLabel,
                word.InputAnswer, null, null);
            return result.IsCorrect;
        }

        private void AdvanceTest()
        {
            _testIndex++;
            if (_testIndex >= _testQueue.Count) EndTestRound();
            else ShowTestWord();
        }

        private void EndTestRound()
        {
            if (_firstRound && !_scored) _scored = true;
            _testWord = null;
            if (_wrongThisRound.Count == 0)
            {
                CompleteStep1();
            }
            else
            {
                // Copied because StartTestRound clears _wrongThisRound before the retest begins.
                BeginReLearn(new List<PassageWord>(_wrongThisRound));
            }
        }

        private void BeginReLearn(List<PassageWord> wrong)
        {
            // Example: with 5 targets and 2 misses, those 2 are relearned one by one and then only
            // those 2 are retested.
            _reTestTargets.Clear();
            _reTestTargets.AddRange(wrong);
            _reLearnQueue.Clear();
            _reLearnQueue.AddRange(wrong);
            _reLearnActive = true;
            IsTestMode = false;
            StepReLearn();
        }

        private void StepReLearn()
        {
            if (_reLearnQueue.Count > 0)
            {
                var w = _reLearnQueue[0];
                _reLearnQueue.RemoveAt(0);
                // Clearing IsLearned lowers LearnedCount, so CanProceed turns false while
                // relearning is under way.
                w.IsLearned = false;
                LearnedCount = Sentences.SelectMany(s => s.Words).Count(x => x.IsTarget && x.IsLearned);
                // Calls ActivateWord directly, so the _busy check in OnWordClicked does not apply;
                // FinishWord has cleared _busy by the time this runs.
                ActivateWord(w, totalRounds: 3);
            }
            else
            {
                _reLearnActive = false;
                IsTestMode = true;
                StartTestRound(new List<PassageWord>(_reTestTargets), firstRound: false);
            }
        }

        private void CompleteStep1()
        {
            // Example: 2 of 3 correct gives 66.67, rounded to 67; 7 of 8 gives 87.5, which
            // Math.Round's default to-even rounding makes 88.
            int score = TargetTotal > 0
                ? (int)Math.Round((double)_firstRoundCorrect / TargetTotal * 100.0)
                : 0;
            IsTestMode = false;
            FirstRoundScore = score;
            OnNextRequested?.Invoke();
        }

        /// <summary>
        /// Fisher–Yates shuffle on a copy, so the caller's list keeps its order.
        /// </summary>
        private static List<PassageWord> Shuffle(List<PassageWord> src)
        {
            var a = new List<PassageWord>(src);
            for (int i = a.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (a[j], a[i]) = (a[i], a[j]);
            }
            return a;
        }

        private static string NormalizeToken(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Strips leading and trailing non-word characters but keeps inner ones; "Don't."
            // becomes "don't".
            return Regex.Replace(raw, @"^[^\w]+|[^\w]+$", "").ToLowerInvariant();
        }

        /// <summary>
        /// Parses comma-separated "fragment-meaning" segments, splitting at the first dash so a
        /// meaning may contain more dashes. The first bracketed fragment becomes the Root; later
        /// bracketed ones lose their brackets and become Affix. Example:
        /// "un-not,[lock]-fasten,able-can" gives un (Affix, "not"), lock (Root, "fasten") and able
        /// (Affix, "can"). A segment with no dash has an empty meaning, and empty fragments are
        /// skipped.
        /// </summary>
        private static List<DecompPart> ParseDecomp(string? decomp)
        {
            var list = new List<DecompPart>();
            if (string.IsNullOrWhiteSpace(decomp)) return list;
            bool rootUsed = false;
            foreach (var seg in decomp.Split(','))
            {
                var trimmed = seg.Trim();
                if (trimmed.Length == 0) continue;
                var dash  = trimmed.IndexOf('-');
                var frag  = dash < 0 ? trimmed : trimmed[..dash].Trim();
                var mean  = dash >= 0 ? trimmed[(dash + 1)..].Trim() : "";
                bool isRoot = frag.Length >= 2 && frag[0] == '[' && frag[^1] == ']';
                if (isRoot)
                {
                    frag = frag[1..^1].Trim();
                    if (rootUsed) isRoot = false; else rootUsed = true;
                }
                if (frag.Length == 0) continue;
                list.Add(new DecompPart
                {
                    Fragment = frag,
                    Meaning  = mean,
                    Role     = isRoot ? DecompRole.Root : DecompRole.Affix
                });
            }
            return list;
        }
    }
}

/*
 * Runs a timed speaking drill over a list of writing patterns. For each pattern it records a
 * four-second clip, queues that audio for background transcription and grading, then reveals the
 * answer and plays a prefetched reference clip. InitializeAsync must be called first: it fills a
 * per-pattern audio cache, starts the grading worker that reads the unbounded channel, and
 * launches the drill loop without awaiting it. The drill loop and the worker both append to one
 * shared result list under a single lock. After the last pattern the loop completes the channel,
 * waits for the worker, saves the results and hands them, sorted by index, to OnNextRequested.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Selmelin.Learning.Writing.ViewModels.Phases;

public class WritingStep6_PatternViewModel : BaseViewModel
{
    private readonly IReadOnlyList<WritingPatternSpeaking> _patterns;
    private readonly WritingUnit _unit;
    private readonly int _studentId;
    private readonly long _resultId;
    private readonly DataDatabaseService _dataDb;
    private readonly StudentRecordApiClient _records;
    private readonly ICdnService _cdn;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly IAudioRecorder _recorder;
    private readonly IWhisperSpeakingScorer _whisper;
    /// <summary>
    /// Unbounded, so TryWrite from the drill loop succeeds until the writer is completed, and
    /// recording never waits for grading to catch up.
    /// </summary>
    private readonly Channel<WritingPatternSpeakingChunk> _gradingQueue = Channel.CreateUnbounded<WritingPatternSpeakingChunk>();
    /// <summary>
    /// Filled by both the drill loop (microphone-denied takes) and the grading worker, so every
    /// access holds _resultsLock. Entries arrive out of order and are sorted by Index whenever they
    /// are read.
    /// </summary>
    private readonly List<WritingPatternSpeakingResult> _results = new(10);
    private readonly object _resultsLock = new();
    /// <summary>
    /// Gets an entry only for patterns whose prefetch returned non-empty bytes. It is written
    /// before the drill starts and only read afterwards. A missing key makes the drill pause
    /// instead of playing audio.
    /// </summary>
    private readonly Dictionary<int, byte[]> _mp3CacheByPatternId = new();
    private Task? _gradingTask;

    private int _currentIndex;
    private double _timeRemainingRatio = 1.0;
    private bool _isRecording;
    private bool _isAnswerVisible;
    private bool _isProcessing;
    /// <summary>
    /// Length of each recording window, and the span over which TimeRemainingRatio falls from 1 to
    /// 0.
    /// </summary>
    private const int RecordSeconds = 4;
    /// <summary>
    /// Passed as silenceMs. At roughly 100 seconds it is far longer than the four-second recording.
    /// </summary>
    private const int SilenceMsDisabled = 99999;

    public WritingStep6_PatternViewModel(
        IReadOnlyList<WritingPatternSpeaking> patterns,
        WritingUnit unit,
        int studentId,
        long resultId,
        DataDatabaseService dataDb,
        ICdnService cdn,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        IAudioRecorder recorder,
        IWhisperSpeakingScorer whisper,
        StudentRecordApiClient records)
    {
        _records      = records;
        _patterns     = patterns ?? throw new ArgumentNullException(nameof(patterns));
        _unit         = unit     ?? throw new ArgumentNullException(nameof(unit));
        _studentId    = studentId;
        _resultId     = resultId;
        _dataDb       = dataDb;
        _cdn          = cdn;
        _audioCache   = audioCache;
        _audioPlayer  = audioPlayer;
        _recorder     = recorder;
        _whisper      = whisper;
    }

    /// <summary>
    /// Called when the drill finishes or fails, with results sorted by pattern index. With no
    /// patterns, InitializeAsync calls it at once with the empty list, so it must be set before
    /// that call.
    /// </summary>
    public Action<IReadOnlyList<WritingPatternSpeakingResult>>? OnNextRequested { get; set; }

    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            // Returns early when the index is unchanged, so the dependent properties are notified
            // only on a real change.
            if (_currentIndex == value) return;
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentPattern));
            OnPropertyChanged(nameof(SentenceKo));
            OnPropertyChanged(nameof(SentenceEn));
            OnPropertyChanged(nameof(ProgressLabel));
        }
    }

    /// <summary>
    /// Null when the index is out of range, for example with no patterns; the sentence properties
    /// then fall back to empty strings.
    /// </summary>
    public WritingPatternSpeaking? CurrentPattern =>
        _currentIndex >= 0 && _currentIndex < _patterns.Count ? _patterns[_currentIndex] : null;

    public string SentenceKo => CurrentPattern?.SentenceKo ?? "";
    public string SentenceEn => CurrentPattern?.SentenceEn ?? "";
    public string UnitTitle => _unit.UnitTitle ?? "";
    /// <summary>
    /// One-based position, e.g. index 2 of 10 patterns shows "3 / 10".
    /// </summary>
    public string ProgressLabel => _patterns.Count == 0 ? "0 / 0" : $"{_currentIndex + 1} / {_patterns.Count}";

    public double TimeRemainingRatio
    {
        get => _timeRemainingRatio;
        private set => SetProperty(ref _timeRemainingRatio, value);
    }

    public bool IsRecording
    {
        get => _isRecording;
        private set => SetProperty(ref _isRecording, value);
    }

    public bool IsAnswerVisible
    {
        get => _isAnswerVisible;
        private set => SetProperty(ref _isAnswerVisible, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        private set
        {
            if (_isProcessing == value) return;
            SetProperty(ref _isProcessing, value);
            OnPropertyChanged(nameof(IsDrillActive));
        }
    }

    /// <summary>
    /// Inverse of IsProcessing: false while the final grading and saving run after the last
    /// pattern.
    /// </summary>
    public bool IsDrillActive => !_isProcessing;

    public async Task InitializeAsync()
    {
        // With nothing to drill, skip the progress update, the worker and the loop, and pass on
        // the empty results.
        if (_patterns.Count == 0)
        {
            OnNextRequested?.Invoke(_results);
            return;
        }

        // Marks step 6 progress without awaiting it. Failures are only logged, so they cannot hold
        // up the drill.
        _ = Task.Run(async () =>
        {
            try { await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 6, 0); }
            catch (Exception ex) { AppLog.Warn("[ERROR] WritingStep6 진도 마킹 실패", ex); }
        });

        // Awaited before the drill starts, so the audio cache dictionary, which is not locked, is
        // complete before the loop reads it.
        await PrefetchMp3sAsync();
        await PrefetchMp3sAsync();

        // Started before the loop, so takes are graded while later patterns are still being
        // recorded.
        _gradingTask = Task.Run(GradingWorkerAsync);
        // Not awaited. InitializeAsync returns once the drill starts, and outcomes arrive only
        // through OnNextRequested.
        _ = RunDrillAsync();
    }

    private async Task PrefetchMp3sAsync()
    {
        // Fetches every clip concurrently. Each task yields its pattern id with bytes, or null on
        // an empty URL or any error, so one failure cannot fault the WhenAll.
        var tasks = _patterns
            .Where(p => !string.IsNullOrWhiteSpace(p.AudioClipUrl))
            .Select(async p =>
            {
                try
                {
                    var url = await _cdn.GetSignedUrlAsync(p.AudioClipUrl!);
                    if (!string.IsNullOrEmpty(url))
                    {
                        await _audioCache.PreloadAsync(url!, default);
                        var bytes = _audioCache.GetCachedBytes(url!);
                        return (p.PatternId, bytes);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"[Step6_Pattern] mp3 prefetch 실패 — pattern_id={p.PatternId}", ex);
                }
                return (p.PatternId, (byte[]?)null);
            })
            .ToList();

        var results = await Task.WhenAll(tasks);
        // The dictionary is written only after all tasks finish, so the lambdas never touch it
        // concurrently. With duplicate pattern ids the later entry wins.
        foreach (var (patternId, bytes) in results)
            if (bytes is { Length: > 0 })
                _mp3CacheByPatternId[patternId] = bytes;
    }

    private async Task RunDrillAsync()
    {
        try
        {
            for (var i = 0; i < _patterns.Count; i++)
            {
                CurrentIndex = i;
                var pattern = _patterns[i];
                IsAnswerVisible = false;

                IsRecording = true;
                TimeRemainingRatio = 1.0;

                // A fresh source per pattern, cancelled in the finally block so the ticker stops
                // even if recording throws.
                var tickCts = new CancellationTokenSource();
                var startTime = DateTime.UtcNow;

                // Every 50 ms the ticker recomputes the remaining fraction from the clock. After 1
                // s of a 4 s window it sets 1 - 1/4 = 0.75, and it stops once the ratio reaches 0.
                // Updates go to the UI thread through Dispatcher.Invoke.
                var tickTask = Task.Run(async () =>
                {
                    while (!tickCts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(50, tickCts.Token);
                        }
                        catch { break; }
                        var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                        var ratio = Math.Max(0.0, 1.0 - elapsed / RecordSeconds);
                        System.Windows.Application.Current.Dispatcher.Invoke(() => TimeRemainingRatio = ratio);
                        if (ratio <= 0.0) break;
                    }
                });

                RecordingResult? recordResult = null;
                try
                {
                    recordResult = await _recorder.RecordAsync(
                        RecordSeconds,
                        silenceMs:       SilenceMsDisabled,
                        ct:              default,
                        onLevelChanged:  null,
                        startGraceMs:    1000,
                        leadingSkipMs:   0);
                }
                finally
                {
                    tickCts.Cancel();
                    // Waiting for the ticker to end means no late dispatcher update can overwrite
                    // the zero ratio set below.
                    try { await tickTask; }
                    catch (Exception ex)
                    {
                        AppLog.Warn("[WritingStep6_PatternViewModel] RunDrillAsync 실패 — 넘어감", ex);
                    }
                }

                TimeRemainingRatio = 0.0;
                IsRecording = false;

                // RecordAsync's result is used here without a null check, so a null result throws
                // into the outer catch, which ends the drill and hands on the results gathered so far.
                if (recordResult!.MicPermissionDenied)
                {
                    // The warning appears only on the first pattern, so later denials do not
                    // repeat the dialog. Every denied take is still stored as incorrect with no
                    // recognized text and is never sent to grading.
                    if (i == 0)
                        MessageBox.Show("마이크에 접근할 수 없습니다. 마이크가 연결되어 있는지 확인해 주세요.", "Selmelin English", MessageBoxButton.OK, MessageBoxImage.Warning);
                    lock (_resultsLock)
                        _results.Add(new WritingPatternSpeakingResult(i, pattern.PatternId, null, false));
                }
                else
                {
                    // Null WAV data becomes an empty array, which the worker stores as incorrect
                    // without calling the transcriber.
                    var chunk = new WritingPatternSpeakingChunk(i, recordResult.WavData ?? Array.Empty<byte>(), pattern);
                    _gradingQueue.Writer.TryWrite(chunk);
                }

                IsAnswerVisible = true;
                // Playback is awaited, so the answer stays visible for the clip's length. Without
                // a clip the pause is 1000 ms, and after a playback failure it is 700 ms.
                if (_mp3CacheByPatternId.TryGetValue(pattern.PatternId, out var mp3Bytes))
                {
                    try { await _audioPlayer.PlayAsync(mp3Bytes); }
                    catch (Exception ex)
                    {
                        AppLog.Warn($"[Step6_Pattern] mp3 재생 실패 — pattern_id={pattern.PatternId}", ex);
                        await Task.Delay(700);
                    }
                }
                else
                {
                    await Task.Delay(1000);
                }
            }

            IsAnswerVisible = false;
            IsProcessing = true;
            // Completing the writer lets ReadAllAsync finish once queued chunks are drained, so
            // awaiting the worker returns only after every take is graded.
            _gradingQueue.Writer.Complete();
            if (_gradingTask is not null)
            {
                try { await _gradingTask; }
                catch (Exception ex) { AppLog.Warn("[Step6_Pattern] grading worker 예외", ex); }
            }
            // Runs only after the worker has finished, so the saved snapshot includes every graded
            // take.
            await SaveResultsAsync();
            List<WritingPatternSpeakingResult> snapshot;
            lock (_resultsLock)
            {
                var correctCount = _results.Count(r => r.IsCorrect);
                snapshot         = _results.OrderBy(r => r.Index).ToList();
            }
            IsProcessing = false;
            OnNextRequested?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            // On any failure the loop closes the channel with TryComplete, which does not throw if
            // it was already completed, and passes on the results so far. The worker is not
            // awaited here, so takes still being graded may be absent.
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[Step6_Pattern] RunDrillAsync 예외:", ex);
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[Step6_Pattern] 학습 흐름 예외 — 넘어감", ex);
            IsProcessing = false;
            _gradingQueue.Writer.TryComplete();
            List<WritingPatternSpeakingResult> partial;
            lock (_resultsLock)
                partial = _results.OrderBy(r => r.Index).ToList();
            OnNextRequested?.Invoke(partial);
        }
    }

    private async Task GradingWorkerAsync()
    {
        // Handles one chunk at a time until the writer is completed and the queue is empty, so
        // transcription calls never overlap.
        await foreach (var chunk in _gradingQueue.Reader.ReadAllAsync())
        {
            string? recognized = null;
            bool isCorrect     = false;
            try
            {
                if (chunk.AudioPcm.Length > 0)
                    recognized = await _whisper.TranscribeAsync(chunk.AudioPcm);
                isCorrect  = !string.IsNullOrEmpty(recognized) && Compare(recognized!, chunk.Pattern.SentenceEn);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[Step6_Pattern] Whisper 호출 실패 — index={chunk.Index}", ex);
                recognized = null;
                isCorrect  = false;
            }
            // Empty transcriptions are stored as null, so "nothing recognized" has a single
            // representation.
            if (string.IsNullOrEmpty(recognized)) recognized = null;

            lock (_resultsLock)
                _results.Add(new WritingPatternSpeakingResult(chunk.Index, chunk.Pattern.PatternId, recognized, isCorrect));
        }
    }
    private static bool Compare(string recognized, string expected) =>
        Normalize(recognized) == Normalize(expected);

    private static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var s = text.Trim().ToLowerInvariant();
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
        // Strips only trailing punctuation, including runs such as "Really?!" becoming "really".
        // Inner commas and apostrophes must match exactly.
        return s.TrimEnd('.', '!', '?', ',');
    }

    private async Task SaveResultsAsync()
    {
        try
        {
            List<WritingPatternSpeakingResult> snapshot;
            lock (_resultsLock)
                snapshot = _results.OrderBy(r => r.Index).ToList();

            // Log rows are written on every run, before the best-score check.
            await _dataDb.InsertWritingLogSpeakingAsync(_resultId, _studentId, snapshot);

            var correctCount = snapshot.Count(r => r.IsCorrect);
            // Ten points per correct take, whatever the pattern count: 7 correct gives 70.
            var scoreFirst   = correctCount * 10;

            // Uses the higher of the local speak score and the record service's score as the best.
            // The new score is written only if none exists or it is strictly higher, so equal or
            // lower scores keep the stored value.
            var (_, existingSpeak) = await _dataDb.GetWritingResultScoresAsync(_studentId, _unit.UnitId);
            var loc = await _records.GetUnitAsync(_studentId, "WRITING", null, _unit.UnitId);
            var locSpeak = loc.Item2.SpeakScore;
            if (locSpeak.HasValue && (!existingSpeak.HasValue || locSpeak.Value > existingSpeak.Value))
                existingSpeak = locSpeak.Value;
            if (!existingSpeak.HasValue || scoreFirst > existingSpeak.Value)
                await _dataDb.UpdateWritingSpeakScoreAsync(_resultId, scoreFirst, _patterns.Count, correctCount);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the drill still hands on its results.
            AppLog.Warn("[Step6_Pattern] SaveResultsAsync 실패", ex);
        }
    }
}

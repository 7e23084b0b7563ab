/*
 * Runs a timed speaking drill over a list of pattern sentences. For each one it records a few
 * seconds of audio, reveals the English answer and plays a prefetched clip. Meanwhile the recorded
 * audio goes through an unbounded channel to a background worker that transcribes and marks it.
 * InitializeAsync must run first: it prefetches clips into a dictionary keyed by pattern id,
 * starts the worker and then the drill loop. The drill and worker share the result list under a
 * lock; at the end the drill completes the channel, waits for the worker, stores the results and
 * passes them, sorted by index, to OnNextRequested.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

public class WritingStep6_PatternViewModel : BaseViewModel
{
    // ══════════════════════════════════════════════════════════════════════
    // Non-Blocking Pipeline
    //
    //   [Main Flow] 녹음(4초) → 정답 표시 + MP3 재생 → 다음 문장
    //   [Background] Channel → Whisper 채점 → 결과 축적
    //   완료 시: DB 저장 → OnNextRequested(결과 목록)
    // ══════════════════════════════════════════════════════════════════════

    private readonly IReadOnlyList<WritingPatternSpeaking> _patterns;
    private readonly WritingUnit _unit;
    private readonly int _studentId;
    private readonly long _resultId;
    private readonly DataDatabaseService _dataDb;
    private readonly CdnService _cdn;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly IAudioRecorder _recorder;
    private readonly IWhisperSpeakingScorer _whisper;

    /// <summary>
    /// Receives the results when the drill finishes or fails. With no patterns it is invoked on the
    /// empty list at once, so it should be set before InitializeAsync.
    /// </summary>
    public Action<IReadOnlyList<WritingPatternSpeakingResult>>? OnNextRequested { get; set; }

    /// <summary>
    /// Holds the grading worker so the drill can await it after completing the channel; stays null
    /// until InitializeAsync starts it.
    /// </summary>
    private Task? _gradingTask;

    /// <summary>
    /// Unbounded, so TryWrite from the drill never fails for capacity and recording never waits on
    /// grading.
    /// </summary>
    private readonly Channel<WritingPatternSpeakingChunk> _gradingQueue
        = Channel.CreateUnbounded<WritingPatternSpeakingChunk>();

    /// <summary>
    /// Filled from two threads, the drill for mic-denied items and the worker for graded ones, so
    /// every access goes through _resultsLock. Entries arrive out of order and are sorted by Index
    /// when read.
    /// </summary>
    private readonly List<WritingPatternSpeakingResult> _results = new(10);
    private readonly object _resultsLock = new();

    /// <summary>
    /// Only patterns whose clip downloaded with at least one byte get an entry; the drill falls
    /// back to a pause for the rest.
    /// </summary>
    private readonly Dictionary<int, byte[]> _mp3CacheByPatternId = new();

    private int _currentIndex = 0;
    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            // Skips the dependent notifications when the index is unchanged, such as setting 0 on
            // the first pattern.
            if (_currentIndex == value) return;
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentPattern));
            OnPropertyChanged(nameof(SentenceKo));
            OnPropertyChanged(nameof(SentenceEn));
            OnPropertyChanged(nameof(ProgressLabel));
        }
    }

    /// <summary>
    /// Null when the index is outside the list, which makes the sentence properties return empty
    /// strings.
    /// </summary>
    public WritingPatternSpeaking? CurrentPattern =>
        _currentIndex >= 0 && _currentIndex < _patterns.Count ? _patterns[_currentIndex] : null;

    public string SentenceKo => CurrentPattern?.SentenceKo ?? "";
    public string SentenceEn => CurrentPattern?.SentenceEn ?? "";
    public string UnitTitle => _unit.UnitTitle ?? "";

    /// <summary>
    /// Shows a one-based position; for example, index 2 of 10 patterns reads "3 / 10".
    /// </summary>
    public string ProgressLabel =>
        _patterns.Count > 0 ? $"{_currentIndex + 1} / {_patterns.Count}" : "0 / 0";

    /// <summary>
    /// Fraction of recording time left, from 1.0 at the start down to 0 when recording ends.
    /// </summary>
    private double _timeRemainingRatio = 1.0;
    public double TimeRemainingRatio
    {
        get => _timeRemainingRatio;
        private set => SetProperty(ref _timeRemainingRatio, value);
    }

    private bool _isRecording = false;
    public bool IsRecording { get => _isRecording; private set => SetProperty(ref _isRecording, value); }

    private bool _isAnswerVisible = false;
    public bool IsAnswerVisible { get => _isAnswerVisible; private set => SetProperty(ref _isAnswerVisible, value); }

    private bool _isProcessing = false;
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
    /// Inverse of IsProcessing, raised from its setter so the view can hide the drill while results
    /// are graded and saved.
    /// </summary>
    public bool IsDrillActive => !_isProcessing;

    public WritingStep6_PatternViewModel(
        IReadOnlyList<WritingPatternSpeaking> patterns,
        WritingUnit unit,
        int studentId,
        long resultId,
        DataDatabaseService dataDb,
        CdnService cdn,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        IAudioRecorder recorder,
        IWhisperSpeakingScorer whisper)
    {
        _patterns = patterns ?? throw new ArgumentNullException(nameof(patterns));
        _unit = unit ?? throw new ArgumentNullException(nameof(unit));
        _studentId = studentId;
        _resultId = resultId;
        _dataDb = dataDb;
        _cdn = cdn;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _recorder = recorder;
        _whisper = whisper;
    }

    public async Task InitializeAsync()
    {
        // With no patterns nothing is recorded, so the empty result list is handed on and no
        // worker is started.
        if (_patterns.Count == 0)
        {
            OnNextRequested?.Invoke(_results);
            return;
        }

        // The progress update runs detached and swallows errors, so a database failure cannot
        // delay or stop the drill.
        _ = Task.Run(async () =>
        {
            try { await _dataDb.UpdateWritingProgressAsync(_studentId, _unit.UnitId, 6, 0); }
            catch (Exception) { }
        });

        await PrefetchMp3sAsync();

        await PrefetchMp3sAsync();

        // The worker starts before the drill, so chunks are consumed as soon as the first
        // recording is queued.
        _gradingTask = Task.Run(GradingWorkerAsync);

        // Not awaited, so InitializeAsync returns once the drill is under way; the drill reports
        // its end through OnNextRequested.
        RunDrillAsync();
    }

    private async Task PrefetchMp3sAsync()
    {
        // Fetches clips in parallel. Each pattern with a clip URL gets a signed URL, preloads it
        // into the audio cache and reads back the cached bytes; any failure or empty signed URL
        // yields null, which is then dropped.
        var tasks = _patterns
            .Where(p => !string.IsNullOrWhiteSpace(p.AudioClipUrl))
            .Select(async p =>
            {
                try
                {
                    var signedUrl = await _cdn.GetSignedUrlAsync(p.AudioClipUrl!);
                    if (!string.IsNullOrEmpty(signedUrl))
                    {
                        await _audioCache.PreloadAsync(signedUrl);
                        var bytes = _audioCache.GetCachedBytes(signedUrl);
                        return (p.PatternId, bytes);
                    }
                }
                catch (Exception) { }
                return (p.PatternId, (byte[]?)null);
            })
            .ToList();

        var results = await Task.WhenAll(tasks);
        foreach (var (patternId, bytes) in results)
            if (bytes is { Length: > 0 })
                _mp3CacheByPatternId[patternId] = bytes;
    }

    // ══════════════════════════════════════════════════════════════════════
    // 학습 플로우
    // ══════════════════════════════════════════════════════════════════════

    private const int RecordSeconds = 4;
    private const int SilenceMsDisabled = 99999;

    private async Task RunDrillAsync()
    {
        // Set just before the final hand-off, so an exception thrown by the OnNextRequested
        // handler does not trigger a second hand-off from the catch block.
        bool handedOn = false;
        try
        {
            for (int i = 0; i < _patterns.Count; i++)
            {
                CurrentIndex = i;
                var pattern = _patterns[i];
                IsAnswerVisible = false;
                IsRecording = true;
                TimeRemainingRatio = 1.0;

                // Each sentence gets its own ticker that recomputes the ratio from wall-clock time
                // every 50 ms; for example, 1 second into a 4-second recording gives 1 - 1/4 =
                // 0.75. It goes through the UI dispatcher because it runs on a pool thread.
                var tickCts = new CancellationTokenSource();
                var startTime = DateTime.UtcNow;
                var ticker = Task.Run(async () =>
                {
                    while (!tickCts.Token.IsCancellationRequested)
                    {
                        var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                        var ratio = Math.Max(0, 1.0 - (elapsed / RecordSeconds));
                        Application.Current.Dispatcher.Invoke(() => TimeRemainingRatio = ratio);
                        if (ratio <= 0) break;
                        try { await Task.Delay(50, tickCts.Token); } catch { break; }
                    }
                });

                RecordingResult recResult;
                try
                {
                    recResult = await _recorder.RecordAsync(RecordSeconds, SilenceMsDisabled);
                }
                finally
                {
                    // The ticker is cancelled and awaited even if recording throws, so no ticker
                    // outlives its sentence.
                    tickCts.Cancel();
                    try { await ticker; } catch { }
                }

                // Forces the bar to empty in case the ticker was cancelled before reaching zero.
                TimeRemainingRatio = 0;
                IsRecording = false;

                // Without microphone access the item is stored ungraded and marked wrong. The
                // warning box shows only on the first sentence, so it is not repeated for every
                // item.
                if (recResult.MicPermissionDenied)
                {
                    if (i == 0)
                    {
                        MessageBox.Show(
                            "마이크에 접근할 수 없습니다. 마이크가 연결되어 있는지 확인해 주세요.",
                            "Selmelin English",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    lock (_resultsLock)
                        _results.Add(new WritingPatternSpeakingResult(i, pattern.PatternId, null, false));
                }
                else
                {
                    // Null audio becomes an empty array, which the worker records as unrecognized
                    // and incorrect without calling the transcriber.
                    var chunk = new WritingPatternSpeakingChunk(i, recResult.WavData ?? Array.Empty<byte>(), pattern);
                    _gradingQueue.Writer.TryWrite(chunk);
                }

                IsAnswerVisible = true;

                // The answer stays visible while the clip plays. A playback error waits 700 ms and
                // a missing clip waits 1000 ms, so the learner still has time to read it.
                if (_mp3CacheByPatternId.TryGetValue(pattern.PatternId, out var mp3Bytes))
                {
                    try
                    {
                        await _audioPlayer.PlayAsync(mp3Bytes);
                    }
                    catch (Exception ex)
                    {
                        _ = ex;
                        await Task.Delay(700);
                    }
                }
                else
                {
                    await Task.Delay(1000);
                }
            }

            IsAnswerVisible  = false;
            IsProcessing     = true;

            // Completing the writer ends the worker's ReadAllAsync loop once queued chunks are
            // drained, so awaiting the task waits for every grade.
            _gradingQueue.Writer.Complete();

            if (_gradingTask != null)
            {
                try { await _gradingTask; } catch (Exception) { }
            }

            await SaveResultsAsync();

            int correct;
            List<WritingPatternSpeakingResult> snapshot;
            lock (_resultsLock)
            {
                correct = _results.Count(r => r.IsCorrect);
                // Sorting by Index restores sentence order, since mic-denied items are added at
                // once while graded ones arrive later.
                snapshot = _results.OrderBy(r => r.Index).ToList();
            }

            IsProcessing = false;
            handedOn = true;
            OnNextRequested?.Invoke(snapshot);
        }
        catch (Exception)
        {
            // On failure before hand-off, the channel is closed so the worker can finish, and the
            // results gathered so far are passed on. The worker is not awaited here, so grades
            // still pending may be absent from the list.
            IsProcessing = false;
            if (!handedOn)
            {
                _gradingQueue.Writer.TryComplete();
                List<WritingPatternSpeakingResult> partial;
                lock (_resultsLock) { partial = _results.OrderBy(r => r.Index).ToList(); }
                OnNextRequested?.Invoke(partial);
            }
        }
    }

    /// <summary>
    /// Consumes chunks one at a time until the writer is completed. A failure on one chunk records
    /// it as unrecognized and wrong instead of stopping the loop.
    /// </summary>
    private async Task GradingWorkerAsync()
    {
        await foreach (var chunk in _gradingQueue.Reader.ReadAllAsync())
        {
            string? recognized = null;
            bool isCorrect = false;

            try
            {
                if (chunk.AudioPcm.Length > 0)
                {
                    recognized = await _whisper.TranscribeAsync(chunk.AudioPcm);
                }
                isCorrect = !string.IsNullOrEmpty(recognized) && Compare(recognized, chunk.Pattern.SentenceEn);
            }
            catch (Exception)
            {
                recognized = null;
                isCorrect = false;
            }

            // An empty transcription is stored as null, the same as a failed one.
            if (string.IsNullOrEmpty(recognized)) recognized = null;

            lock (_resultsLock)
                _results.Add(new WritingPatternSpeakingResult(
                    chunk.Index,
                    chunk.Pattern.PatternId,
                    recognized,
                    isCorrect));
        }
    }

    private static bool Compare(string recognized, string expected)
    {
        return Normalize(recognized) == Normalize(expected);
    }

    private static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var t = text.Trim().ToLower();
        t = Regex.Replace(t, @"\s+", " ");
        return t.TrimEnd('.', '!', '?', ',');
    }

    /// <summary>
    /// Logs every answer, then scores ten points per correct answer, so 7 correct gives 70. The
    /// stored speaking score is updated only when none exists or the new one is higher. Errors are
    /// logged, not rethrown, so the drill still hands on its results.
    /// </summary>
    private async Task SaveResultsAsync()
    {
        try
        {
            List<WritingPatternSpeakingResult> snapshot;
            lock (_resultsLock) { snapshot = _results.OrderBy(r => r.Index).ToList(); }

            await _dataDb.InsertWritingLogSpeakingAsync(_resultId, _studentId, snapshot);

            int correctCount = snapshot.Count(r => r.IsCorrect);
            int scoreFirst = correctCount * 10;
            var scores = await _dataDb.GetWritingResultScoresAsync(_studentId, _unit.UnitId);
            if (!scores.ScoreSpeak.HasValue || scoreFirst > scores.ScoreSpeak.Value)
                await _dataDb.UpdateWritingSpeakScoreAsync(_studentId, _unit.UnitId, scoreFirst, _patterns.Count, correctCount);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[Step6_Pattern] SaveResultsAsync 실패", ex);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases;

/// <summary>
/// Step 3 — 발음 평가. 한 번에 한 문장씩 5초 동안 녹음 → Whisper 전사 → 정답 판정.
/// 모든 문장을 다 끝내면 결과를 한 번에 넘긴다.
/// </summary>
public class SpeakingStep3_ExamViewModel : BaseViewModel
{
    private readonly IReadOnlyList<SpeakingSentence> _sentences;
    private readonly IAudioRecorder _recorder;
    private readonly IWhisperSpeakingScorer _whisper;

    private int _currentSentenceIndex;
    private double _timeRemainingRatio;
    private bool _isRecording;
    private bool _isCleanedUp;

    /// <summary>
    /// MaxSeconds also sets the countdown length, so the ratio reaches 0 after exactly this many
    /// seconds.
    /// </summary>
    private const int MaxSeconds = 5;
    private const int SilenceMs = 1000;

    /// <summary>모든 문장 평가 완료 시 호출 — 결과 리스트 전달</summary>
    public Action<IReadOnlyList<SpeakingExamResult>>? Completed { get; set; }

    // ── 공개 상태 ────────────────────────────────────────────────

    public int CurrentSentenceIndex
    {
        get => _currentSentenceIndex;
        private set
        {
            if (_currentSentenceIndex == value) return;
            SetProperty(ref _currentSentenceIndex, value);
            OnPropertyChanged(nameof(CurrentSentence));
            OnPropertyChanged(nameof(SituationQuestion));
            OnPropertyChanged(nameof(ProgressLabel));
        }
    }

    public SpeakingSentence? CurrentSentence =>
        _currentSentenceIndex >= 0 && _currentSentenceIndex < _sentences.Count
            ? _sentences[_currentSentenceIndex]
            : null;

    public string SituationQuestion => CurrentSentence?.SituationQuestion ?? "";
    public string ProgressLabel => _sentences.Count > 0
        ? $"{_currentSentenceIndex + 1} / {_sentences.Count}"
        : "0 / 0";

    /// <summary>카운트다운 차오름 비율 (1.0 = 5초 가득, 0.0 = 0초)</summary>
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

    private readonly List<SpeakingExamResult> _results = new();

    // ── 생성자 ──────────────────────────────────────────────────

    public SpeakingStep3_ExamViewModel(
        IReadOnlyList<SpeakingSentence> sentences,
        IAudioRecorder recorder,
        IWhisperSpeakingScorer whisper)
    {
        _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _whisper = whisper ?? throw new ArgumentNullException(nameof(whisper));

        TimeRemainingRatio = 1.0;
    }

    // ── 라이프사이클 ────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        // With no sentences, Completed receives the empty result list and nothing is recorded.
        if (_sentences.Count == 0)
        {
            Completed?.Invoke(_results);
            return;
        }

        // The field is written directly, and the setter's dependent properties are raised by hand,
        // because the index may already be 0.
        _currentSentenceIndex = 0;
        OnPropertyChanged(nameof(CurrentSentenceIndex));
        OnPropertyChanged(nameof(CurrentSentence));
        OnPropertyChanged(nameof(SituationQuestion));
        OnPropertyChanged(nameof(ProgressLabel));

        // 첫 문장 즉시 녹음 시작
        _ = CurrentSentence;
        await StartCurrentSentenceAsync();
    }

    /// <summary>
    /// 현재 문장 녹음 + Whisper 채점 → 다음 문장으로 진행
    /// </summary>
    private async Task StartCurrentSentenceAsync()
    {
        var current = CurrentSentence;
        if (current is null) return;

        IsRecording = true;
        TimeRemainingRatio = 1.0;

        // 카운트다운은 50ms 간격으로 계산해서 부드럽게
        var startTime = DateTime.UtcNow;
        var tickCts = new CancellationTokenSource();
        // The ticker runs on a pool thread, so every TimeRemainingRatio write goes through the UI
        // dispatcher.
        var tickTask = Task.Run(async () =>
        {
            while (!tickCts.Token.IsCancellationRequested)
            {
                var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                // Example: 2 seconds elapsed out of 5 gives 1 - 2/5 = 0.6. The value is clamped at
                // 0 so the bar cannot go negative.
                var ratio = Math.Max(0.0, 1.0 - (elapsed / MaxSeconds));
                Application.Current.Dispatcher.Invoke(() => TimeRemainingRatio = ratio);
                // The loop stops on its own at zero even if recording is still running.
                if (ratio <= 0.0) break;
                // When cancellation interrupts the delay, the loop exits without one more UI
                // update.
                try { await Task.Delay(50, tickCts.Token); } catch { return; }
            }
        });

        RecordingResult recording;
        try
        {
            // 무음 1초 or 5초 둘 중 먼저 오는 쪽이 종료
            recording = await _recorder.RecordAsync(maxSeconds: MaxSeconds, silenceMs: SilenceMs);
        }
        finally
        {
            // The finally block stops the ticker even if RecordAsync throws, so it cannot keep
            // writing the ratio.
            tickCts.Cancel();
            try { await tickTask; } catch { }
        }

        // This is set after the ticker has been awaited, so a late tick cannot overwrite the final
        // 0.
        TimeRemainingRatio = 0.0;
        IsRecording = false;

        if (_isCleanedUp) return;

        // 마이크 권한 거부 처리
        if (recording.MicPermissionDenied)
        {
            MessageBox.Show(
                "마이크에 접근할 수 없습니다. 마이크가 연결되어 있는지 확인해 주세요.",
                "Selmelin English",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // 마이크가 없어도 시험은 진행(불합격 처리되겠지만 흐름 유지)
            _results.Add(new SpeakingExamResult
            {
                Sentence = current,
                RecognizedText = "",
                MatchRatePercent = 0,
                IsCorrect = false,
            });
            // A denied microphone still adds a failing result, so every sentence keeps one entry
            // in order.
            await AdvanceToNextSentenceAsync();
            return;
        }

        // Whisper 전사
        string recognized = "";
        // Empty or missing audio skips transcription and is scored against an empty string, which
        // always fails.
        if (recording.WavData is not null && recording.WavData.Length > 0)
        {
            recognized = await _whisper.TranscribeAsync(recording.WavData);
        }

        var (matchRate, isCorrect) = JudgeWordMatch(recognized, current.SentenceEn);

        _results.Add(new SpeakingExamResult
        {
            Sentence = current,
            RecognizedText = recognized,
            MatchRatePercent = matchRate,
            IsCorrect = isCorrect,
        });

        await AdvanceToNextSentenceAsync();
    }

    /// <summary>
    /// 단어 매칭 정확도로 채점.
    ///
    /// 일치율 (0~100 %):
    /// - (인식 결과에 포함된 정답 단어 수 / 정답 단어 수) × 100 반올림
    ///
    /// 합격 기준:
    /// - 정답 단어 수 1개 → 일치율 100%
    /// - 정답 단어 수 2개 → 일치율 50% 이상
    /// - 정답 단어 수 3개 이상 → 일치율 60% 이상
    /// </summary>
    private static (int matchRate, bool isCorrect) JudgeWordMatch(string recognized, string answer)
    {
        var recWords = NormalizeAndSplit(recognized);
        var ansWords = NormalizeAndSplit(answer);

        // An answer with no words after normalising scores 0 and fails.
        if (ansWords.Length == 0)
            return (0, false);

        // 매칭 단어 수 (정답 단어 중 인식 결과에 포함된 것 수)
        var recWordSet = recWords.ToHashSet();
        // Matching is by set membership, so repeated answer words each count when the word appears
        // once in the recognised text. Word order is ignored.
        int matchedCount = ansWords.Count(w => recWordSet.Contains(w));

        // 일치율: 정답 단어 수 기준 비율 → 반올림
        int matchRate = (int)Math.Round((double)matchedCount / ansWords.Length * 100);

        // 합격 기준
        bool isCorrect = ansWords.Length switch
        {
            1 => matchRate >= 100,   // 단어 1개 정답: 정답 단어가 있어야 함
            2 => matchRate >= 50,    // 단어 2개 정답: 50% 이상
            _ => matchRate >= 60,    // 단어 3개 이상 정답: 60% 이상
        };

        return (matchRate, isCorrect);
    }

    /// <summary>
    /// 문자열을 정규화한 뒤 단어 단위로 분할.
    /// 대소문자 무시, 구두점 제거, 다중 공백 정리.
    /// </summary>
    private static string[] NormalizeAndSplit(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();

        // 구두점 제거 (공백 위치는 보존 — 단어 분리에 필요)
        var noPunct = System.Text.RegularExpressions.Regex.Replace(text, @"[.,!?'`""\(\)\[\];:]", "");
        var lower = noPunct.ToLowerInvariant();
        // Only spaces split words, so tabs or newlines in the transcription leave words joined
        // together.
        return lower.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    private async Task AdvanceToNextSentenceAsync()
    {
        if (_isCleanedUp) return;

        if (_currentSentenceIndex >= _sentences.Count - 1)
        {
            // 마지막 문장 완료 → 결과 전달
            Completed?.Invoke(_results);
            return;
        }

        CurrentSentenceIndex++;
        await StartCurrentSentenceAsync();
    }

    /// <summary>화면 퇴장 시 정리</summary>
    public Task CleanupAsync()
    {
        // A recording already in progress runs to its end, but nothing further is sent, recorded or completed.
        _isCleanedUp = true;
        IsRecording = false;
        TimeRemainingRatio = 0;
        return Task.CompletedTask;
    }
}

/// <summary>각 문장 평가 결과</summary>
public class SpeakingExamResult
{
    public SpeakingSentence Sentence { get; init; } = null!;
    public string RecognizedText { get; init; } = "";
    public int MatchRatePercent { get; init; }
    public bool IsCorrect { get; init; }
}

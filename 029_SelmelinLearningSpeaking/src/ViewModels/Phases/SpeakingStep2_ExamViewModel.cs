using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Speaking.ViewModels.Phases;

public class SpeakingExamResult
{
    public SpeakingSentence Sentence { get; init; } = null!;
    public int MatchRatePercent { get; init; }
    public bool IsCorrect { get; init; }
    public string RecognizedText { get; init; } = "";
    public byte[]? WavData { get; init; }

    // AI 판정 결과 — 판정하지 못했으면 Unjudged 판정이 실린다.
    public SpeechSentenceVerdict? Verdict { get; init; }

    /// <summary>판정 출처(<see cref="SpeechJudgeSource"/>) — 기록에 남긴다.</summary>
    public string? RecognitionPath => Verdict?.Source;

    // 채점 결과 (0=틀림/1=거의/2=정확). 2일 때만 IsCorrect.
    public int SelfGrade { get; init; } = 2;
}

public class SpeakingStep2_ExamViewModel : BaseViewModel
{
    private readonly IReadOnlyList<SpeakingSentence> _sentences;
    private readonly List<SpeakingExamResult> _results = new();
    private readonly IAudioRecorder _recorder;
    private readonly IMoviePhonemeScorer _scorer;
    private readonly ISpeechGrader _grader;
    private readonly ICdnService _cdn;
    /// <summary>
    /// This is replaced on every resume. Each await reads _cts.Token when it starts, so waits begun
    /// before a pause stay tied to the cancelled source.
    /// </summary>
    private CancellationTokenSource _cts = new();
    // 한 번 정지하면 되돌리지 않는다 — 뒤늦게 끝난 태스크가 다음 화면을 건드리는 것을 막는다
    private bool _stopped;

    // 이번 차시 새 표현의 sentenceId. null 또는 빈 집합이면 전부 복습.
    private readonly HashSet<int> _newIds;
    public Action<IReadOnlyList<SpeakingExamResult>>? Completed { get; set; }
    public Action? ExitRequested { get; set; }

    /// 개발용 — 지정한 단계로 바로 이동
    public Action<int>? DevJumpToStep { get; set; }

    /// Unit 소항목 라벨 — 화면은 "Unit n"만 붙인다(대표님 지침)
    public string UnitLabel { get; }

    private int _currentSentenceIndex;
    public int CurrentSentenceIndex
    {
        get => _currentSentenceIndex;
        private set
        {
            // Skipping equal values avoids extra notifications and a rebuild of the tick list.
            if (_currentSentenceIndex == value) return;
            SetProperty(ref _currentSentenceIndex, value);
            OnPropertyChanged(nameof(CurrentSentence));
            OnPropertyChanged(nameof(PromptKorean));
            OnPropertyChanged(nameof(AnswerEn));
            OnPropertyChanged(nameof(ProgressLabel));
            OnPropertyChanged(nameof(KindLabel));
            OnPropertyChanged(nameof(IsCurrentNew));
            RebuildTicks();
        }
    }

    /// <summary>이 문항이 이번 차시 새 표현인가 — KindLabel과 화면 신규 표시가 같은 기준으로 묶이게 한다</summary>
    public bool IsCurrentNew
        => _newIds.Contains(CurrentSentence?.SentenceId ?? -1);

    /// <summary>배지 문구 — 복습/신규. 기준은 이번 차시 새 표현 목록.</summary>
    public string KindLabel => IsCurrentNew ? "신규" : "복습";

    private string _examState = "idle";
    public string ExamState
    {
        get => _examState;
        private set => SetProperty(ref _examState, value);
    }

    public ObservableCollection<int> TickStates { get; } = new();

    private double _micLevel;
    public double MicLevel
    {
        get => _micLevel;
        private set => SetProperty(ref _micLevel, value);
    }

    private double _timerBarWidth = 760;
    public double TimerBarWidth
    {
        get => _timerBarWidth;
        private set => SetProperty(ref _timerBarWidth, value);
    }

    private string _secondsLeftLabel = "남은 시간 5.0초";
    public string SecondsLeftLabel
    {
        get => _secondsLeftLabel;
        private set => SetProperty(ref _secondsLeftLabel, value);
    }

    /// <summary>
    /// 현재 문항 — 범위를 벗어나면 null.
    /// </summary>
    public SpeakingSentence? CurrentSentence =>
        _currentSentenceIndex >= 0 && _currentSentenceIndex < _sentences.Count ? _sentences[_currentSentenceIndex] : null;
    public string PromptKorean => CurrentSentence?.SentenceKo ?? "";
    /// <summary>
    /// The index is zero-based. Index 2 of 10 shows "3 / 10".
    /// </summary>
    public string ProgressLabel => _sentences.Count > 0 ? $"{_currentSentenceIndex + 1} / {_sentences.Count}" : "0 / 0";

    private double _timeRemainingRatio;
    public double TimeRemainingRatio
    {
        get => _timeRemainingRatio;
        private set => SetProperty(ref _timeRemainingRatio, value);
    }

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set => SetProperty(ref _isRecording, value);
    }

    private bool _isAnswerRevealed;
    public bool IsAnswerRevealed
    {
        get => _isAnswerRevealed;
        private set => SetProperty(ref _isAnswerRevealed, value);
    }

    private bool _isGradeVisible;
    public bool IsGradeVisible
    {
        get => _isGradeVisible;
        private set => SetProperty(ref _isGradeVisible, value);
    }

    private bool _isNativePlaying;
    public bool IsNativePlaying
    {
        get => _isNativePlaying;
        private set
        {
            SetProperty(ref _isNativePlaying, value);
            OnPropertyChanged(nameof(NativeWaveLevel));
        }
    }

    private string? _nativeAudioUrl;
    public string? NativeAudioUrl
    {
        get => _nativeAudioUrl;
        private set => SetProperty(ref _nativeAudioUrl, value);
    }

    public string AnswerEn => CurrentSentence?.SentenceEn ?? "";

    // AI 채점 결과 — 결과를 저장할 때까지 보관한다.
    private int _pendingMatchRate;
    private SpeechSentenceVerdict? _pendingVerdict;
    private byte[]? _pendingWav;

    private const int MaxSeconds = 5;
    private const int SilenceMs = 1000;
    private const int NativeSafetyMs = 6000;
    private const int IdleMs = 1200;
    private const int AutoCorrectHoldMs = 700;

    public RelayCommand MarkCorrectCommand { get; }
    public RelayCommand MarkPartialCommand { get; }
    public RelayCommand MarkWrongCommand { get; }

    public double NativeWaveLevel => IsNativePlaying ? 0.5 : 0;

    // 자동 정답 표시 상태 — 켜진 동안 AutoCorrectText를 보여 주고, 잠시 뒤 정답으로 저장하고 다음 문항으로 넘어간다.
    private bool _isAutoCorrect;
    public bool IsAutoCorrect
    {
        get => _isAutoCorrect;
        private set => SetProperty(ref _isAutoCorrect, value);
    }

    private string _autoCorrectText = "정답이에요!";
    public string AutoCorrectText
    {
        get => _autoCorrectText;
        private set => SetProperty(ref _autoCorrectText, value);
    }

    public bool IsReviewMode { get; }

    // ── 정지(PAUSE) — 누르면 녹음·재생을 멈추고, 다시 누르면 현재 문항을 처음부터 다시 시작한다 ──
    private bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            SetProperty(ref _isPaused, value);
            OnPropertyChanged(nameof(PauseLabel));
        }
    }
    public string PauseLabel => IsPaused ? "▶ 계속" : "❙❙ 정지";

    // 개발용 정지 버튼/단계 이동 — SpeakingModule 설정을 따른다
    public bool IsDevPauseVisible => SpeakingModule.DevPause;
    public bool IsDevStepJumpVisible => SpeakingModule.DevStepJump;

    /// <summary>
    /// This covers a permanent stop from cleanup and a temporary pause alike. Every continuation
    /// checks it before touching state or moving on.
    /// </summary>
    private bool Halted => _stopped || IsPaused;

    public void TogglePause()
    {
        if (_stopped) return;   // 정지된 인스턴스는 다시 열지 않는다
        if (!IsPaused)
        {
            IsPaused = true;
            // Cancelling ends whichever wait is running: the idle delay, recording, scoring,
            // native playback or the auto-correct hold.
            try { _cts.Cancel(); } catch (Exception ex) { AppLog.Warn("[SpeakingStep2_ExamViewModel] TogglePause 실패 — 넘어감", ex); }
            // 화면의 마이크/원어민 표시도 멈춤으로 읽히게(취소된 뒤 여는 길도 있으니 여기서 바로 끈다)
            IsRecording = false;
            MicLevel = 0;
            IsNativePlaying = false;
            return;
        }
        IsPaused = false;
        // 멈춘 문항을 처음부터 다시 시작한다
        _cts = new CancellationTokenSource();
        _ = StartCurrentSentenceAsync();
    }

    public SpeakingStep2_ExamViewModel(
        IReadOnlyList<SpeakingSentence> sentences,
        IAudioRecorder recorder,
        IMoviePhonemeScorer scorer,
        ISpeechGrader grader,
        IReadOnlyCollection<int>? newSentenceIds = null,
        int unitNo = 0,
        bool isReviewMode = false,
        ICdnService? cdn = null)
    {
        _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _scorer = scorer ?? throw new ArgumentNullException(nameof(scorer));
        _grader = grader ?? throw new ArgumentNullException(nameof(grader));
        // A null list becomes an empty set, so every sentence is labelled as review.
        _newIds = newSentenceIds != null ? new HashSet<int>(newSentenceIds) : new HashSet<int>();
        // Unit 소항목 라벨 — 화면은 "Unit n"만 붙인다(대표님 지침). 넘어온 게 없으면 "Unit".
        UnitLabel = unitNo > 0 ? $"Unit {unitNo}" : "Unit";
        IsReviewMode = isReviewMode;
        _cdn = cdn;   // null이면 원어민 음원은 안 튼다

        MarkCorrectCommand = new RelayCommand(() => MarkAsync(selfGrade: 2));   // 문장을 일정하게·빠르게·자신 있게
        MarkPartialCommand = new RelayCommand(() => MarkAsync(selfGrade: 1));   // 단어 1개만 틀리거나 발화가 약간 끊김
        MarkWrongCommand = new RelayCommand(() => MarkAsync(selfGrade: 0));     // 단어 n개 오류/발화가 매우 끊김
        TimeRemainingRatio = 1;
        RebuildTicks();
    }

    // 진행 표시 — 현재=2, 지난=1, 다음=0
    private void RebuildTicks()
    {
        TickStates.Clear();
        for (int i = 0; i < _sentences.Count; i++)
            TickStates.Add(i == _currentSentenceIndex ? 2 : (i < _currentSentenceIndex ? 1 : 0));
    }

    public async Task InitializeAsync()
    {
        // With no sentences, an empty result list is reported at once and no recording starts.
        if (_sentences.Count == 0)
        {
            Completed?.Invoke(_results);
            return;
        }
        // 바인딩 초기값이 남지 않도록 첫 문항(인덱스 0) 관련 속성을 명시적으로 한 번 더 알린다.
        _currentSentenceIndex = 0;
        OnPropertyChanged(nameof(CurrentSentenceIndex));
        OnPropertyChanged(nameof(CurrentSentence));
        OnPropertyChanged(nameof(PromptKorean));
        OnPropertyChanged(nameof(AnswerEn));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(KindLabel));
        OnPropertyChanged(nameof(IsCurrentNew));
        RebuildTicks();
        await StartCurrentSentenceAsync();
    }

    private async Task StartCurrentSentenceAsync()
    {
        var current = CurrentSentence;
        // The idle state, timer reset and lower-layer hiding all happen only when a sentence
        // exists and nothing is halted.
        if (current == null || Halted) return;   // 문항이 없거나 멈춘 상태면 시작하지 않는다

        HideLowerLayers();

        ExamState = "idle";
        TimeRemainingRatio = 1;
        TimerBarWidth = 760;
        SecondsLeftLabel = $"남은 시간 {MaxSeconds:0.0}초";
        try
        {
            // This is a 1200 ms pause before the microphone opens, so the prompt is shown before
            // listening starts.
            await Task.Delay(IdleMs, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;   // 멈춤을 눌렀다
        }
        if (Halted) return;

        ExamState = "listening";
        IsRecording = true;

        TimeRemainingRatio = 1;
        var startTime = DateTime.UtcNow;
        var tickCts = new CancellationTokenSource();
        var tickTask = Task.Run(async () =>
        {
            while (!tickCts.Token.IsCancellationRequested)
            {
                var elapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                // With 2 s elapsed the ratio is 1 - 2/5 = 0.6, the bar is 456 of 760 and the label
                // reads 3.0 s. It is clamped so it never goes below 0.
                var ratio = Math.Max(0, 1.0 - (elapsed / MaxSeconds));

                // The loop runs on a pool thread, so bound properties are set through the UI
                // dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    TimeRemainingRatio = ratio;
                    TimerBarWidth = 760 * ratio;
                    SecondsLeftLabel = $"남은 시간 {ratio * MaxSeconds:0.0}초";
                });

                if (ratio <= 0) break;
                // A 50 ms step gives about 20 timer updates per second. Cancellation exits the
                // loop quietly.
                try { await Task.Delay(50, tickCts.Token); } catch { return; }
            }
        });

        RecordingResult recording;
        try
        {
            // The level callback updates the mic meter during recording. The time and silence
            // limits are passed through to the recorder.
            recording = await _recorder.RecordAsync(MaxSeconds, SilenceMs, _cts.Token, lvl => MicLevel = lvl);
        }
        catch (OperationCanceledException)
        {
            tickCts.Cancel();
            IsRecording = false;
            MicLevel = 0;
            return;
        }
        finally
        {
            // This runs on the cancel path as well, so the ticker is stopped and awaited before
            // any return.
            tickCts.Cancel();
            try { await tickTask; } catch (Exception ex) { AppLog.Warn("[SpeakingStep2_ExamViewModel] StartCurrentSentenceAsync 실패 — 넘어감", ex); }
        }
        TimeRemainingRatio = 0;

        IsRecording = false;
        MicLevel = 0;
        ExamState = "next";

        // 녹음 중에 멈춤을 눌렀다
        if (Halted) return;

        // 마이크가 막혀 있으면 결과를 남기지 않고 안내한 뒤 같은 문항을 다시 시작한다.
        if (recording.MicPermissionDenied)
        {
            AppLog.Warn($"[Step2_Exam] 마이크 거부 — 문항 멈춤, 회차 안 씀 — {recording.ErrorMessage}");
            SelmelinDialog.Show(SelmelinDialogKind.MicrophoneBlocked);
            if (Halted) return;   // 안내 중에 멈춤을 눌렀다 — 문항을 다시 열지 않는다
            // The same sentence is retried without adding a result, so the index and results stay
            // unchanged.
            await StartCurrentSentenceAsync();
            return;
        }

        // 녹음이 없으면 판정하지 않은 상태로 남긴다
        SpeechSentenceVerdict verdict = SpeechSentenceVerdict.Unjudged("NO_AUDIO");

        byte[]? wav = recording.WavData;
        // A null or empty recording skips scoring and keeps the NO_AUDIO verdict, which leads to
        // self-grading.
        if (wav != null && wav.Length > 0)
        {
            try
            {
                var refs = await _scorer.GetCandidatesAsync(current.SentenceId, _cts.Token);
                var variants = await _scorer.GetVariantsAsync(current.SentenceId, _cts.Token);
                verdict = await _grader.GradeSentenceAsync(
                        recording.WavData, current.SentenceEn, refs, Array.Empty<string>(), variants,
                        SpeechGradeMode.Classroom, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                // When paused during scoring nothing is stored. Resume restarts the sentence from
                // the beginning.
                return;
            }
            catch (Exception ex)
            {
                // 채점기가 깨져도 문항 진행은 멈추지 않는다 — 자가 채점으로 간다
                AppLog.Warn("[Step2_Exam] 채점기 실패(자가 채점으로)", ex);
                verdict = SpeechSentenceVerdict.Unjudged("ERROR");
            }
        }

        if (Halted) return;   // 채점 사이에 멈춤을 눌렀다

        // These values wait here until CommitAsync writes them into a result, whether by
        // self-grade or auto-correct.
        _pendingVerdict = verdict;
        _pendingRecognized = verdict?.Recognized ?? "";
        _pendingMatchRate = verdict?.Score ?? 0;
        _pendingWav = recording.WavData;

        await RevealAnswerAsync(current);
    }

    private string _pendingRecognized = "";

    private void HideLowerLayers()
    {
        IsAnswerRevealed = false;
        IsGradeVisible = false;
        IsAutoCorrect = false;
        IsNativePlaying = false;
        NativeAudioUrl = null;
    }

    // 원어민 음원 재생 끝 알림 — 화면의 재생 종료 때 호출된다
    private TaskCompletionSource<bool>? _nativeDone;
    public void NotifyNativeAudioEnded() => _nativeDone?.TrySetResult(true);

    // 정답 공개 → 원어민 음원 → 판정에 따라 자동 정답 또는 채점 토글
    private async Task RevealAnswerAsync(SpeakingSentence current)
    {
        ExamState = "reveal";
        OnPropertyChanged(nameof(AnswerEn));
        IsAnswerRevealed = true;

        // ① 원어민 영어 화면에 먼저 + 원어민 음원 — 원어민 음원이 끝나기를 기다린다
        _nativeDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_cdn != null && !string.IsNullOrWhiteSpace(current.VideoClipUrl))
        {
            try
            {
                NativeAudioUrl = await _cdn.GetSignedUrlAsync(current.VideoClipUrl);
                IsNativePlaying = !string.IsNullOrEmpty(NativeAudioUrl);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Step2_Exam] 원어민 발음 주소 실패", ex);
                NativeAudioUrl = null;   // 음원은 부수 단계 — 실패하면 안 튼다
            }
        }
        // 끝 알림을 받을 때까지(안전 상한 NativeSafetyMs). 음원이 안 돌면 바로 넘어간다. 멈춤을 누르면 상한을 안 기다리고 닫힌다
        if (IsNativePlaying)
        {
            // WhenAny never throws, even when the delay is cancelled by pause. So cancellation is
            // checked on the next line instead of caught.
            await Task.WhenAny(_nativeDone.Task, Task.Delay(NativeSafetyMs, _cts.Token));
            if (_cts.IsCancellationRequested) return;
        }
        if (Halted) return;
        IsNativePlaying = false;

        // ② 그 뒤 판정을 가른다 — 맞힌 것은 자동으로 넘어가고, 나머지는 채점 토글을 기다린다
        if (_pendingVerdict?.IsCorrect == true)
        {
            // 정답이에요 표지 — DevJudgeDetail이 켜졌을 때만 판정 근거를 덧붙인다.
            AutoCorrectText = "정답이에요!" + (SpeakingModule.DevJudgeDetail ? $" ({SpeechJudgeSource.ToLabel(_pendingVerdict.Source)})" : "");
            IsAutoCorrect = true;
            // The message is held for 700 ms before the result is saved as grade 2.
            try { await Task.Delay(AutoCorrectHoldMs, _cts.Token); } catch (OperationCanceledException) { return; }
            if (Halted) return;   // 표시 중에 멈춤을 눌렀다 — 다음 문항으로 넘어가지 않는다
            await CommitAsync(2);   // 자동으로 "정확(2)"
            return;
        }

        IsGradeVisible = true;   // 정답으로 판정되지 않은 것(점수 미달/판정 실패/오디오 없음) — 채점 토글만
    }

    private async Task MarkAsync(int selfGrade)
    {
        // CommitAsync hides the grade buttons first, so a second tap on the same sentence is
        // ignored.
        if (!IsGradeVisible || Halted) return;   // 멈춘 뒤 늦게 눌린 토글은 무시한다
        await CommitAsync(selfGrade);
    }

    // 결과 저장 → 다음 문항 (수동 판정과 자동 정답이 합류)
    private async Task CommitAsync(int selfGrade)
    {
        var current = CurrentSentence;
        if (current == null) return;
        // Hiding the buttons before saving prevents a second commit for this sentence.
        HideLowerLayers();

        // Only grade 2 counts as correct. A partial grade of 1 is stored with IsCorrect false.
        _results.Add(new SpeakingExamResult
        {
            Sentence = current,
            RecognizedText = _pendingRecognized,
            MatchRatePercent = _pendingMatchRate,
            IsCorrect = selfGrade == 2,
            SelfGrade = selfGrade,
            WavData = _pendingWav,
            Verdict = _pendingVerdict
        });
        // The pending values are cleared so the next sentence never inherits this one's recording
        // or verdict.
        _pendingRecognized = "";
        _pendingMatchRate = 0;
        _pendingWav = null;
        _pendingVerdict = null;

        await AdvanceToNextSentenceAsync();
    }

    private async Task AdvanceToNextSentenceAsync()
    {
        if (Halted) return;
        // For 10 sentences, indexes 0 to 8 advance and index 9 completes.
        if (_currentSentenceIndex < _sentences.Count - 1)
        {
            CurrentSentenceIndex++;
            await StartCurrentSentenceAsync();
            return;
        }
        // 마지막 문항 — 결과를 Completed로 넘긴다
        Completed?.Invoke(_results);
    }

    // 화면 교체 때 태스크·마이크를 남기지 않는다
    public Task CleanupAsync()
    {
        // This is never reset, and TogglePause refuses to resume afterwards. Late tasks see Halted
        // and stop.
        _stopped = true;   // 한 번 정지하면 이 인스턴스는 열지 않는다
        try { _cts.Cancel(); } catch (Exception ex) { AppLog.Warn("[SpeakingStep2_ExamViewModel] CleanupAsync 실패 — 넘어감", ex); }
        IsRecording = false;
        TimeRemainingRatio = 0;
        HideLowerLayers();
        return Task.CompletedTask;
    }
}

/*
 * Runs a timed recall-speaking drill over a list of review items, one item at a time. For each
 * item, a dispatcher timer counts down five seconds while the recorder captures the learner. When
 * time runs out, ShowAnswer stops recording and starts playback of the learner's clip followed by
 * the model audio, while it passes the clip to the supplied judge. A correct verdict grades the
 * item automatically; otherwise self-grade buttons appear, and Grade reports through the grading
 * callback before loading the next item or raising completion. Token counters and cancellation
 * sources let StopLearning or a later stage discard pending work.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Classroom;

/// <summary>떠올려 말하기 문제 1개 = 표현 1개.
/// <see cref="ExpressionId"/> = 채점된 표현 id(코디네이터가 반영한다).</summary>
public class ClassroomReviewItem
{
    /// <summary>표현 id(oh_expression.id) — 채점 반영에 쓴다.</summary>
    public int ExpressionId { get; init; }
    /// <summary>상황 안내 배지(예: "[친구와 대화] 공부했던 것이 떠오르는 상황").</summary>
    public string SituationContext { get; init; } = "";
    /// <summary>정답 배너에 보일 한국어 뜻.</summary>
    public string MeaningKo { get; init; } = "";
    /// <summary>영어 문장.</summary>
    public string SentenceEn { get; init; } = "";
    /// <summary>정답 안내 음성 — 모범 음성 URL.</summary>
    public string AudioUrl { get; init; }
    /// <summary>이번에 새로 내는 표현인지.</summary>
    public bool IsNew { get; init; }
}

/// <summary>루프 「떠올려 말하기」 연습:
/// 매 표현마다 5초 동안 말하기 → 자동 판정 → 필요하면 ✓/✕ 셀프채점.</summary>
public class ClassroomReviewViewModel : BaseViewModel
{
    /// <summary>
    /// Length of the speaking window; OnTimerTick measures elapsed wall-clock time against it.
    /// </summary>
    private const double SpeakSeconds = 5.0;
    /// <summary>
    /// Bar width at the start of each item; OnTimerTick scales it down in proportion to the time
    /// left.
    /// </summary>
    private const double TimerBarFullWidth = 649.0;  // 타이머 바 전체 폭
    /// <summary>
    /// LoadCurrent at the end reads _items[0], so the list must hold at least one item.
    /// </summary>
    public ClassroomReviewViewModel(
        IReadOnlyList<ClassroomReviewItem> items,
        IAudioRecorder recorder,
        IAudioPlayer player,
        Func<string, Task<byte[]>> loadAudioAsync,
        Func<ClassroomReviewItem, bool, byte[], Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict?, Task> onGradedAsync,
        Func<ClassroomReviewItem, byte[], CancellationToken, Task<Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict>> judgeAsync,
        Action onCompleted,
        string chipText = "떠올려 말하기",
        bool examStyle = false)
    {
        _items = items;
        _recorder = recorder;
        _player = player;
        _loadAudioAsync = loadAudioAsync;
        _onGradedAsync = onGradedAsync;
        _judgeAsync = judgeAsync;
        _onCompleted = onCompleted;
        ChipText = chipText;

        // The timer only starts in StartRound; a 100 ms tick keeps the countdown number and bar
        // moving smoothly.
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100),
        };
        _timer.Tick += (_, _) => OnTimerTick();

        // Both commands go through Grade, which ignores presses outside the answer stage, while
        // judging, or while another grade is still being reported.
        GradeOkCommand = new RelayCommand(() => Grade(true));
        GradeNoCommand = new RelayCommand(() => Grade(false));

        IsExamStyle = examStyle;
        // Fills in the first item but starts no recording; the round begins only when the view
        // calls OnViewLoaded.
        LoadCurrent();
    }

    public string ChipText { get; }

    // ---- 틀 테마 — 기본과 모의(exam) 색 ----
    // 떠올려 말하기 배너 칩 — 기본 "떠올려 말하기", 모의(exam)는 "혼자 말하기".
    public string SpeakStageName => IsExamStyle ? "혼자 말하기" : "떠올려 말하기";

    public bool IsExamStyle { get; }

    /// <summary>
    /// Each call builds a new brush and freezes it, so it can't be changed and WPF can share it
    /// across threads.
    /// </summary>
    private static System.Windows.Media.Brush B(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    public System.Windows.Media.Brush ThemeAccentBrush => IsExamStyle ? B("#E2762B") : B("#F2711C");
    /// <summary>강조색의 짙은 계열.</summary>
    public System.Windows.Media.Brush ThemeAccentDeepBrush => IsExamStyle ? B("#B8501F") : B("#C2410C");

    /// <summary>강조색의 옅은 계열.</summary>
    public System.Windows.Media.Brush ThemeAccentSoftBrush => IsExamStyle ? B("#FCEBD9") : B("#FDEBDD");
    /// <summary>칩 배경.</summary>
    public System.Windows.Media.Brush ChipBgBrush => IsExamStyle ? B("#B8501F") : B("#F2F0E4");

    public System.Windows.Media.Brush ChipFgBrush => IsExamStyle ? B("#FFF6EE") : B("#6B5B4B");

    // 동그란 디스플레이 그래디언트(위·아래)와 화면 배경.
    public System.Windows.Media.Brush CircleTopBrush => IsExamStyle ? B("#FCF1E4") : B("#FDEBDD");
    public System.Windows.Media.Brush CircleBottomBrush => IsExamStyle ? B("#F8F3EA") : B("#F2F0E4");
    public System.Windows.Media.Brush ThemeBgBrush => IsExamStyle ? B("#FEFAF3") : B("#FFFBF4");

    // ---- 진행 표시 ----
    public int TotalCount => _items.Count;
    /// <summary>현재 문제 번호(1..N).</summary>
    public string ProgressNoText => (_currentIndex + 1).ToString();
    public string ProgressTotalText => TotalCount.ToString();
    /// <summary>진행 캡슐 막대 — 앞(현재 포함)=켜짐, 뒤=꺼짐.</summary>
    public IReadOnlyList<bool> ProgressPills
        => Enumerable.Range(0, TotalCount).Select(i => i <= _currentIndex).ToList();

    private bool _isSpeaking = true;
    public bool IsSpeaking { get => _isSpeaking; set => SetProperty(ref _isSpeaking, value); }

    private bool _isAnswer;
    public bool IsAnswer { get => _isAnswer; set => SetProperty(ref _isAnswer, value); }

    // 자동 판정 중 — 판정이 끝날 때까지 채점을 막는다.
    private bool _isJudging;
    public bool IsJudging { get => _isJudging; set => SetProperty(ref _isJudging, value); }

    /// <summary>셀프 채점 버튼을 보일지 — 자동 판정이 정답이 아닐 때.</summary>
    private bool _isGradeVisible;
    public bool IsGradeVisible { get => _isGradeVisible; set => SetProperty(ref _isGradeVisible, value); }

    private bool _isAutoCorrect;
    /// <summary>자동 판정이 정답으로 나왔는지.</summary>
    public bool IsAutoCorrect { get => _isAutoCorrect; set => SetProperty(ref _isAutoCorrect, value); }

    /// <summary>정답카드 문구. 개발 보기 옵션이면 판정 출처 꼬리표가 붙는다.</summary>
    private string _autoCorrectText = "정답이에요!";
    public string AutoCorrectText { get => _autoCorrectText; set => SetProperty(ref _autoCorrectText, value); }

    // ---- 현재 문제 ----
    private string _situationContext = "";
    public string SituationContext { get => _situationContext; set => SetProperty(ref _situationContext, value); }

    private string _meaningKo = "";
    public string MeaningKo { get => _meaningKo; set => SetProperty(ref _meaningKo, value); }

    private string _sentenceEn = "";
    public string SentenceEn { get => _sentenceEn; set => SetProperty(ref _sentenceEn, value); }

    public string MeaningKoOneLine => MeaningKo.Replace("\n", " ");

    private int _secondsLeft = 5;
    public int SecondsLeft { get => _secondsLeft; set => SetProperty(ref _secondsLeft, value); }

    /// <summary>타이머 바 표시 폭 — 5초 동안 줄어든다.</summary>
    private double _timerBarWidth = TimerBarFullWidth;
    public double TimerBarWidth { get => _timerBarWidth; set => SetProperty(ref _timerBarWidth, value); }

    // 녹음 레벨(0~1).
    private double _micLevel;
    public double MicLevel { get => _micLevel; set => SetProperty(ref _micLevel, value); }

    public System.Windows.Input.ICommand GradeOkCommand { get; }
    public System.Windows.Input.ICommand GradeNoCommand { get; }

    /// <summary>
    /// Owned by one recording: StartRecording creates it, StopRecordingAsync cancels, disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _recordCts;
    private Task<RecordingResult>? _recordTask;
    private DateTime _speakStart;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    private readonly IReadOnlyList<ClassroomReviewItem> _items;
    private readonly IAudioRecorder _recorder;
    private readonly IAudioPlayer _player;
    private readonly Func<string, Task<byte[]>> _loadAudioAsync;
    private readonly Func<ClassroomReviewItem, bool, byte[], Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict?, Task> _onGradedAsync;
    private readonly Func<ClassroomReviewItem, byte[], CancellationToken, Task<Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict>> _judgeAsync;

    private readonly Action _onCompleted;
    private Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict? _lastVerdict;
    private CancellationTokenSource? _judgeCts;
    /// <summary>
    /// Bumped by each new playback sequence, by Grade and by StopLearning; PlayResultSequenceAsync
    /// compares its own copy after every await and stops once they differ.
    /// </summary>
    private int _playToken;
    private byte[] _lastWav = Array.Empty<byte>();

    /// <summary>
    /// Guards StartRound so OnViewLoaded and Grade can't start the same item twice; LoadCurrent and
    /// StopLearning clear it.
    /// </summary>
    private bool _roundStarted;
    /// <summary>수동 채점 — 두 버튼이 동시에 눌려도 한 번만 처리한다.</summary>
    private bool _grading;

    private int _currentIndex;

    /// <summary>
    /// Resets every per-item flag to the speaking stage but starts no timer or recording; callers
    /// follow with StartRound.
    /// </summary>
    private void LoadCurrent()
    {
        var cur = _items[_currentIndex];
        SituationContext = cur.SituationContext;
        MeaningKo = cur.MeaningKo;
        SentenceEn = cur.SentenceEn;
        OnPropertyChanged(nameof(MeaningKoOneLine));
        OnPropertyChanged(nameof(ProgressNoText));
        OnPropertyChanged(nameof(ProgressPills));

        IsAnswer = false;
        IsSpeaking = true;     // 말하기 단계부터
        IsJudging = false;
        IsGradeVisible = false;
        IsAutoCorrect = false;
        SecondsLeft = 5;
        TimerBarWidth = TimerBarFullWidth;   // 매 문제 가득 채운다

        _lastWav = Array.Empty<byte>();
        _lastVerdict = null;
        _roundStarted = false;
    }

    /// <summary>화면이 실제로 열린 뒤 호출해 첫 카운트다운과 녹음을 시작한다.</summary>
    public void OnViewLoaded() => StartRound();

    private void StartRound()
    {
        if (_roundStarted || !IsSpeaking) return;
        _roundStarted = true;
        _speakStart = DateTime.Now;
        _timer.Start();
        StartRecording();
    }

    private void StartRecording()
    {
        _recordCts = new CancellationTokenSource();
        // The silence limit is a full day in milliseconds, so only the 8-second cap or
        // cancellation ends recording. The level callback scales RMS by 8 and clamps: 0.05 becomes
        // 0.4, and anything from 0.125 up becomes 1.
        _recordTask = _recorder.RecordAsync(
            maxSeconds: 8,          // 최대 8초
            silenceMs:    24 * 60 * 60 * 1000, // 무음으로는 끝내지 않는다 — 멈출 때까지 녹음
            _recordCts.Token,
            onLevelChanged: rms => MicLevel = Math.Clamp(rms * 8.0, 0.0, 1.0), // 0~0.125 → 0~1
            startGraceMs: 1000,     // 앞 1초는 무음 판정을 하지 않는다
            leadingSkipMs: 0);     // 마이크 예열 없음
    }

    private async Task<byte[]> StopRecordingAsync()
    {
        // Taking and clearing the task first means a second call finds null and returns an empty
        // clip at once.
        var t = _recordTask;
        _recordTask = null;
        // Cancelling is what ends the recording early, since silence never does.
        try { _recordCts?.Cancel(); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] StopRecordingAsync 실패 — 넘어감", ex); }
        _recordCts?.Dispose();
        _recordCts = null;
        MicLevel = 0;
        if (t == null) return Array.Empty<byte>();
        // A recording that fails or yields no data counts as an empty clip, which ShowAnswer then
        // does not judge.
        try { return (await t)?.WavData ?? Array.Empty<byte>(); }
        catch { return Array.Empty<byte>(); }
    }

    private void OnTimerTick()
    {
        // Example: 1.3 s after the start, remaining is 3.7, so SecondsLeft shows 4 and the bar is
        // 649 × 0.74 ≈ 480 wide.
        var remaining = SpeakSeconds - (DateTime.Now - _speakStart).TotalSeconds;
        if (remaining <= 0)
        {
            ShowAnswer();
        }
        else
        {
            SecondsLeft = (int)Math.Ceiling(remaining);
            TimerBarWidth = TimerBarFullWidth * (remaining / SpeakSeconds);
        }
    }

    /// <summary>5초가 지나면 녹음을 멈추고, 정답 시퀀스를 재생하며 자동 판정을 한다.</summary>
    private async void ShowAnswer()
    {
        // The flags below are set before any await, so later ticks or repeat calls return here.
        if (!IsSpeaking) return;
        _timer.Stop();

        IsSpeaking = false;
        IsAnswer = true;
        IsJudging = true;   // 자동 판정 중엔 채점을 막는다

        _lastWav = await StopRecordingAsync();
        // Not awaited here: playback runs alongside judging and is awaited only on the
        // automatic-correct path.
        var playTask = PlayResultSequenceAsync(_lastWav);   // 내 소리 → 원어민 음성

        var item = _items[_currentIndex];
        // Each answer stage gets a fresh source so StopLearning can cancel the judging in
        // progress.
        _judgeCts?.Dispose();
        _judgeCts = new CancellationTokenSource();
        var token = _judgeCts.Token;
        Selmelin.Learning.Kit.Audio.Scoring.SpeechSentenceVerdict? verdict = null;
        try
        {
            // An empty clip skips the judge and leaves the verdict null, which leads to the
            // self-grade buttons.
            verdict = _lastWav.Length > 0 ? await _judgeAsync(item, _lastWav, token) : null;
        }
        catch (OperationCanceledException)
        {
            // 판정이 취소됨 — 결과를 버린다.
            return;
        }
        catch (Exception ex)
        {
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReview] 채점기 실패(자가 채점으로)", ex);
        }
        // Drops the result if StopLearning cancelled meanwhile or the drill already finished and
        // cleared IsAnswer.
        if (token.IsCancellationRequested || !IsAnswer) return;
        _lastVerdict = verdict;
        IsJudging = false;

        // IsJudging was cleared above, so the Grade(true) below gets through; it runs only after
        // playback finishes plus 400 ms.
        if (verdict?.IsCorrect == true)
        {
            AutoCorrectText = "정답이에요!" + (SpeakingModule.DevJudgeDetail
                ? $" ({Selmelin.Learning.Kit.Audio.Scoring.SpeechJudgeSource.ToLabel(verdict.Source)})"
                : ""); // 판정 출처 꼬리표 = 개발 보기 옵션
            IsAutoCorrect = true;
            try { await playTask; }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] ShowAnswer 실패 — 넘어감", ex); }
            if (token.IsCancellationRequested || !IsAnswer) return;
            await Task.Delay(400); // 정답을 잠깐 보여 준 뒤 맞힘으로 채점한다.
            if (token.IsCancellationRequested || !IsAnswer) return;
            Grade(true);
        }
        else
        {
            // A wrong verdict, a null one from an empty clip, or a judge failure all leave grading
            // to the learner.
            IsGradeVisible = true; // 틀림·판정 불가 — 셀프 채점 버튼을 보인다
        }
    }

    /// <summary>정답 시퀀스: 잠깐 쉬고 → 내 소리(말이 끝난 곳까지) → 잠깐 쉬고 → 원어민 음성.</summary>
    private async Task PlayResultSequenceAsync(byte[] ownWav)
    {
        // Pre-increment gives this sequence its own number; any later increment makes each check
        // below end it.
        var token = ++_playToken;
        await Task.Delay(500);
        if (token != _playToken || !IsAnswer) return;
        if (ownWav.Length > 0)
        {
            // Zero means no loud sample, so the learner's clip is skipped; an unreadable header
            // gives double.MaxValue, passed on as the segment end.
            var voiceEnd = FindVoiceEndSeconds(ownWav); // 말이 끝난 곳까지만 재생
            if (voiceEnd > 0)
            {
                try { await _player.PlaySegmentAsync(ownWav, 0, voiceEnd); }
                catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] PlayResultSequenceAsync 실패 — 넘어감", ex); }
            }
        }
        if (token != _playToken || !IsAnswer) return;
        await Task.Delay(200); // 내 소리 끝 → 원어민 음성 사이 간격
        if (token != _playToken || !IsAnswer) return;
        var item = _items[_currentIndex];
        var nv = await _loadAudioAsync(item.AudioUrl);
        if (token != _playToken || !IsAnswer || nv.Length == 0) return;
        try { await _player.PlayAsync(nv); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] PlayResultSequenceAsync 실패 — 넘어감", ex); }
    }

    /// <summary>16비트 PCM WAV에서 마지막으로 소리가 난 지점(초) + 0.3초.
    /// 읽을 수 없으면 전체 재생(double.MaxValue), 소리가 없으면 0.</summary>
    private static double FindVoiceEndSeconds(byte[] wav)
    {
        try
        {
            if (wav.Length < 44) return 0;
            // Defaults hold if no fmt chunk appears; pos 12 skips the RIFF tag, size and WAVE form
            // type to reach the first chunk.
            int chans = 1, rate = 16000, bits = 16, pos = 12, ds = -1, dl = 0;
            while (pos + 8 <= wav.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
                var size = BitConverter.ToInt32(wav, pos + 4);
                // A fmt chunk's channel count, sample rate and bit depth sit 2, 4 and 14 bytes
                // into its body, after the 8-byte chunk header.
                if (id == "fmt ") { chans = BitConverter.ToInt16(wav, pos + 10); rate = BitConverter.ToInt32(wav, pos + 12); bits = BitConverter.ToInt16(wav, pos + 22); }
                else if (id == "data") { ds = pos + 8; dl = Math.Min(size, wav.Length - ds); break; }
                // RIFF chunks are padded to even length, so an odd size skips one more byte.
                pos += 8 + size + (size % 2);
            }
            // Only 16-bit data with a data chunk and positive rate and channels is scanned;
            // anything else returns double.MaxValue.
            if (ds < 0 || bits != 16 || rate <= 0 || chans <= 0) return double.MaxValue; // 인식 못 하면 전체 재생
            const int amplitudeThreshold = 300;
            int lastVoice = -1;
            // Walks samples backwards from the end of the data, two bytes at a time, stopping at
            // the first whose magnitude exceeds 300.
            for (int i = ds + dl - 2; i >= ds; i -= 2)
                if (Math.Abs((int)BitConverter.ToInt16(wav, i)) > amplitudeThreshold) { lastVoice = i; break; }
            if (lastVoice < 0) return 0;
            // Example: mono 16 kHz with the last loud sample 32,000 bytes in gives 32000 / 2 / 1 /
            // 16000 = 1.0, plus 0.3 makes 1.3 s.
            return (lastVoice - ds) / 2.0 / chans / rate + 0.3; // 0.3초 여유
        }
        catch { return double.MaxValue; }
    }

    // ---- 채점 ----

    private async void Grade(bool ok)
    {
        // Presses outside the answer stage, or while a previous grade is still being reported, are
        // ignored.
        if (!IsAnswer || _grading) return;
        if (IsJudging) return; // 자동 판정 중에는 채점하지 않는다
        _grading = true;
        try
        {
            // Bumping the play token and stopping the player ends any answer playback before the
            // result is reported.
            _playToken++;
            try { _player.Stop(); }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] Grade 실패 — 넘어감", ex); }
            // The verdict passed may be null when there was no clip or the judge threw.
            await _onGradedAsync(_items[_currentIndex], ok, _lastWav, _lastVerdict);
        }
        finally
        {
            _grading = false;
        }

        // On the last item IsAnswer is cleared first, so pending ShowAnswer or playback
        // continuations stop, then the completion callback runs.
        if (_currentIndex + 1 >= _items.Count)
        {
            IsAnswer = false;
            _onCompleted();
            return;
        }

        _currentIndex++;
        LoadCurrent();
        // LoadCurrent cleared _roundStarted and set IsSpeaking, so this start goes through.
        StartRound(); // 다음 표현으로 넘어가면 곧바로 다음 말하기를 시작한다
    }

    /// <summary>화면을 벗어날 때 진행 중인 학습(타이머·녹음·재생)을 멈춘다.</summary>
    public void StopLearning()
    {
        // Each cancel and stop is wrapped separately so one failure doesn't skip the rest.
        _timer.Stop();
        _playToken++;
        try { _judgeCts?.Cancel(); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] StopLearning 실패 — 넘어감", ex); }
        try { _recordCts?.Cancel(); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] StopLearning 실패 — 넘어감", ex); }
        try { _player.Stop(); }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[ClassroomReviewViewModel] StopLearning 실패 — 넘어감", ex); }
        MicLevel = 0;
        // Clearing this lets a later OnViewLoaded start the round again, though StartRound still
        // needs IsSpeaking.
        _roundStarted = false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) StopLearning();
        base.Dispose(disposing);
    }
}

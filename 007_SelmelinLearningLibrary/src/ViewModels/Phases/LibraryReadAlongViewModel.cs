/*
 * Runs a read-along exercise over a book's sentences, one at a time: it plays the sentence audio
 * while lighting a 44-bar wave, then records the learner, scores the recording, and repeats the
 * sentence while the line reports NeedsRetry. All of this runs in RunAsync under one
 * CancellationTokenSource. StartFrom, RestartAll, TogglePause and Stop all go through Cancel
 * first, so a new run replaces the old one and the sentence audio is stopped. StatusKind holds
 * string kinds such as "Listen", "Turn", "Check", "Retry", "Scored", Paused, End and NoAudio, and
 * the screen's flags are derived from it. After the last sentence, FinishAll works out the average
 * and tier counts and passes the average to the optional Scored callback without awaiting it.
 * LibraryWaveBar holds one bar's height and tone for binding.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.Shared.Scoring;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>따라 읽기(Read Along)</summary>
public sealed class LibraryReadAlongViewModel : BaseViewModel
{
    /// <summary>
    /// Bars are created once in the constructor; ShapeWave, LightWave and PushVoice all loop over
    /// WaveBars.Count.
    /// </summary>
    public const int WaveBarCount = 44;

    /// <summary>
    /// Recording ends after 20 seconds or after 1000 ms of silence, and the same 1000 ms is passed
    /// as the start grace.
    /// </summary>
    private const int RecordMaxSeconds = 20;
    private const int RecordSilenceMs = 1000;
    /// <summary>
    /// These pauses pass through Pace, so PaceScale 0.5 turns 1800 ms into 900 ms.
    /// </summary>
    private const int RetryPauseMs = 1800;
    private const int ScoredPauseMs = 600;
    private const int BetweenMs = 350;

    /// <summary>목소리 크기로 바 높이를 만들 때 곱하는 값</summary>
    private const double MicGain = 8;

    /// <summary>
    /// Plays one sentence; ListenAsync polls its task instead of awaiting it straight away so the
    /// wave can advance.
    /// </summary>
    private readonly Func<LibrarySentence, CancellationToken, Task> _playSentence;
    /// <summary>
    /// Called by every Cancel, so pausing, restarting and leaving the screen all stop the sentence
    /// audio.
    /// </summary>
    private readonly Action _stopAudio;
    private readonly IAudioRecorder _recorder;
    private readonly IReadingListenScorer _scorer;
    private readonly ISoundEffectPlayer _sounds;
    private readonly Func<Task> _nextActivity;

    /// <summary>
    /// Token source of the current run; it is cancelled and set to null by Cancel and replaced by
    /// StartFrom.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written by the recorder's level callback and read every 50 ms by the SpeakAsync loop; it is
    /// reset to 0 at the start of each turn.
    /// </summary>
    private float _micLevel;

    /// <summary>
    /// Builds lines from the book's sentences with no earlier result. An empty shelfHeading gives
    /// just the display code; otherwise it gives "heading · code".
    /// </summary>
    public LibraryReadAlongViewModel(
        LibraryBookPackage book, string shelfHeading, bool hasAudio,
        Func<LibrarySentence, CancellationToken, Task> playSentence,
        Action stopAudio, IAudioRecorder recorder, IReadingListenScorer scorer,
        ISoundEffectPlayer sounds, Func<Task> nextActivity, Action exit)
        : this(book.Sentences.Select(s => new LibraryReadAlongLine(s, null)),
               book.Book.Title,
               $"SELMELIN EXPLORER · LEVEL {book.Book.Level}",
               string.IsNullOrEmpty(shelfHeading) ? book.Book.DisplayCode : shelfHeading + " · " + book.Book.DisplayCode,
               LibraryCoverColors.Cover(book.Book.BookKind, book.Book.Level),
               hasAudio, playSentence, stopAudio, recorder, scorer, sounds, nextActivity, exit)
    {
        // Only this constructor sets Code; the line-based constructor leaves it "".
        Code = book.Book.DisplayCode;
    }

    public string Code { get; } = "";

    /// <summary>
    /// Kept in order of line No, so an index in Lines is a position, not a sentence number.
    /// </summary>
    public ObservableCollection<LibraryReadAlongLine> Lines { get; } = new();
    public ObservableCollection<LibraryWaveBar> WaveBars { get; } = new();

    public LibraryReadAlongViewModel(
        IEnumerable<LibraryReadAlongLine> lines, string title, string levelText, string shelfLine,
        Brush coverFill, bool hasAudio,
        Func<LibrarySentence, CancellationToken, Task> playSentence,
        Action stopAudio, IAudioRecorder recorder, IReadingListenScorer scorer,
        ISoundEffectPlayer sounds, Func<Task> nextActivity, Action exit)
    {
        Title = title; LevelText = levelText; ShelfLine = shelfLine; CoverFill = coverFill;

        // Lines are sorted here, so the caller may pass them in any order.
        foreach (var c in lines.OrderBy(l => l.No)) Lines.Add(c);
        for (var i = 0; i < WaveBarCount; i++) WaveBars.Add(new LibraryWaveBar());

        HasAudio = hasAudio;
        _playSentence = playSentence;
        _stopAudio = stopAudio;
        _recorder = recorder;
        _scorer = scorer;
        _sounds = sounds;
        _nextActivity = nextActivity;

        // Replays from the current sentence, starting again at Listen; it is ignored when there is
        // no audio, there are no lines, or the run has ended.
        ReplayCommand = new RelayCommand(() => { if (CanRun) StartFrom(CurrentIndex); });
        PauseCommand = new RelayCommand(TogglePause);
        // RestartCommand checks only HasAudio, while AgainCommand below restarts with no check at
        // all.
        RestartCommand = new RelayCommand(() => { if (HasAudio) RestartAll(); });
        AgainCommand = new RelayCommand(RestartAll);
        // Stops audio and recording before handing control to the next activity.
        NextActivityCommand = new RelayCommand(async () => { Stop(); await _nextActivity(); });
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });
    }

    /// <summary>끝 화면에서 보여 주는 문장이에요.</summary>
    public string EndLine => $"{Lines.Count}문장을 모두 따라 읽었어요";

    public string Title { get; }
    public string LevelText { get; }
    public string ShelfLine { get; }
    public Brush CoverFill { get; }

    private System.Windows.Media.ImageSource? _picture;

    public System.Windows.Media.ImageSource? Picture
    {
        get => _picture;
        set
        {
            SetProperty(ref _picture, value);
            OnPropertyChanged(nameof(HasPicture));
            // Recomputes the tint each time the picture is set, and falls back to the cover colour
            // when AverageOf gives null.
            PictureTone = ChromeBackdrop.AverageOf(value) ?? CoverFill;
        }
    }

    public bool HasPicture => Picture is not null;

    private Brush? _pictureTone;

    /// <summary>그림이 있으면 그 그림의 평균 색이고, 없으면 표지 색이에요.</summary>
    public Brush PictureTone
    {
        // Before any picture is set, the backing field is null, so the cover colour shows.
        get => _pictureTone ?? CoverFill;
        private set => SetProperty(ref _pictureTone, value);
    }

    public bool HasAudio { get; }
    public double PaceScale { get; init; } = 1;
    public string AreaName { get; init; } = "논픽션";
    public string NextText { get; init; } = "다음 학습";

    private int _currentIndex;
    public int CurrentIndex
    {
        get => _currentIndex;
        // Counter and the three neighbour lines depend on the index, so each one is raised here.
        private set { SetProperty(ref _currentIndex, value); OnPropertyChanged(nameof(Counter)); OnPropertyChanged(nameof(PrevLine)); OnPropertyChanged(nameof(CurrentLine)); OnPropertyChanged(nameof(NextLine)); }
    }

    /// <summary>
    /// Clamped so that the display never passes the total; 3 lines at index 2 shows "3 / 3", and no
    /// lines shows "0 / 0".
    /// </summary>
    public string Counter => $"{Math.Min(CurrentIndex + 1, Lines.Count)} / {Lines.Count}";
    public LibraryReadAlongLine? PrevLine => CurrentIndex > 0 && CurrentIndex - 1 < Lines.Count ? Lines[CurrentIndex - 1] : null;
    public LibraryReadAlongLine? CurrentLine => CurrentIndex < Lines.Count ? Lines[CurrentIndex] : null;
    public LibraryReadAlongLine? NextLine => CurrentIndex + 1 < Lines.Count ? Lines[CurrentIndex + 1] : null;

    public const string KindPaused = "Paused";
    public const string KindEnd = "End";
    public const string KindNoAudio = "NoAudio";

    private string _statusKind = "";
    public string StatusKind
    {
        get => _statusKind;
        private set
        {
            // Setting the same kind again returns early, so the six dependent flags are not raised
            // again.
            if (_statusKind == value) return;
            SetProperty(ref _statusKind, value);
            OnPropertyChanged(nameof(IsTurn)); OnPropertyChanged(nameof(IsEnd)); OnPropertyChanged(nameof(HasWave));
            OnPropertyChanged(nameof(IsPaused)); OnPropertyChanged(nameof(PauseLabel)); OnPropertyChanged(nameof(CanRun));
        }
    }
    public bool IsTurn => StatusKind == "Turn";
    public bool IsEnd => StatusKind == KindEnd;
    /// <summary>
    /// The wave is shown only while listening or during the learner's turn.
    /// </summary>
    public bool HasWave => StatusKind is "Listen" or "Turn";
    public bool IsPaused => StatusKind == KindPaused;
    public string PauseLabel => IsPaused ? "계속" : "멈춤";
    /// <summary>
    /// Run commands are blocked after the end, so only the restart commands work from the end
    /// screen.
    /// </summary>
    private bool CanRun => HasAudio && Lines.Count > 0 && StatusKind != KindEnd;

    private string _statusTitle = "";
    public string StatusTitle { get => _statusTitle; private set => SetProperty(ref _statusTitle, value); }

    private string _statusSub = "";
    public string StatusSub { get => _statusSub; private set => SetProperty(ref _statusSub, value); }

    private int _average;
    public int Average
    {
        get => _average;
        private set { SetProperty(ref _average, value); OnPropertyChanged(nameof(AverageText)); OnPropertyChanged(nameof(AverageDash)); }
    }
    public string AverageText => LibraryBookStartViewModel.PointText(Average);

    public DoubleCollection AverageDash
    {
        get
        {
            // The dash is fullArc scaled by Average and the gap is fullArc + 1, so the dash
            // pattern never repeats along the arc. Average 50 gives a dash of about 27.02 and a
            // gap of about 55.04.
            const double fullArc = 54.03539364174444;
            var d = new DoubleCollection { fullArc * (Math.Clamp(Average, 0, 100) / 100.0), fullArc + 1 };
            // A new frozen, read-only collection is built on each read.
            d.Freeze();
            return d;
        }
    }

    private int _goodCount, _midCount, _lowCount;
    public int GoodCount { get => _goodCount; private set => SetProperty(ref _goodCount, value); }
    public int MidCount { get => _midCount; private set => SetProperty(ref _midCount, value); }
    public int LowCount { get => _lowCount; private set => SetProperty(ref _lowCount, value); }

    public ICommand ReplayCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand RestartCommand { get; }
    public ICommand AgainCommand { get; }
    public ICommand NextActivityCommand { get; }
    public ICommand ExitCommand { get; }

    // ───── 실행 ─────

    public void Begin()
    {
        // With no audio or no lines, no run is started and only the NoAudio status is shown.
        if (!HasAudio || Lines.Count == 0)
        {
            SetStatus(KindNoAudio, "소리를 불러오지 못했어요", "책으로 돌아가 다시 열어 주세요");
            return;
        }
        StartFrom(0);
    }

    private void StartFrom(int index)
    {
        Cancel();
        _cts = new CancellationTokenSource();
        // Not awaited; RunAsync catches its own exceptions and turns them into a status.
        RunAsync(index, _cts.Token);
    }

    private void RestartAll()
    {
        Cancel();
        // Reset clears earlier results, so a restart scores every sentence afresh.
        foreach (var l in Lines) l.Reset();
        StartFrom(0);
    }

    private void TogglePause()
    {
        if (!CanRun) return;
        // Resuming restarts the current sentence from Listen, not from the middle of the turn.
        if (IsPaused) { StartFrom(CurrentIndex); return; }

        Cancel();
        // The line is marked Upcoming so the paused screen shows it as not yet read.
        Lines[CurrentIndex].Look = "Upcoming";
        SetStatus(KindPaused, "잠깐 멈췄어요", "[계속]을 누르면 이 문장부터 해요");
    }

    private async Task RunAsync(int start, CancellationToken ct)
    {
        try
        {
            for (var i = start; i < Lines.Count; i++)
            {
                CurrentIndex = i;
                var line = Lines[i];

                // Each pass plays the sentence, then records and scores it; line.Record decides
                // NeedsRetry, so the loop repeats only while that says so.
                while (true) // 50점보다 낮으면 한 번 더
                {
                    await ListenAsync(line, ct);
                    var spoken = await SpeakAsync(line, ct);
                    if (spoken is null) return;                 // 멈추거나 마이크가 막혔어요
                    line.Record(spoken.Value.Score, spoken.Value.Heard);
                    if (!line.NeedsRetry) break;

                    line.Look = "Retry";
                    SetStatus("Retry", "50점이 안 됐어요", "한 번 더 들려줄게요");
                    // The delay takes ct, so a pause during the retry wait throws and ends this
                    // run.
                    await Task.Delay(Pace(RetryPauseMs), ct);
                }

                line.Look = "Scored";
                SetStatus("Scored", ScoredTitle(line.Best ?? 0), "다음 문장으로 넘어가요");
                await Task.Delay(Pace(ScoredPauseMs), ct);
                line.Look = "Done";
            }
            // Reached only when every sentence has been scored without a cancel.
            FinishAll();
        }
        catch (OperationCanceledException) { /* 멈춤·다시 시작 */ }
        catch (Exception ex)
        {
            AppLog.Warn("[Library] 따라 읽기 흐름 오류 — 멈춤으로", ex);
            // On any other error, the current line goes back to Upcoming and the status becomes
            // Paused, so [계속] resumes this sentence.
            if (CurrentIndex < Lines.Count) Lines[CurrentIndex].Look = "Upcoming";
            SetStatus(KindPaused, "잠깐 멈췄어요", "[계속]을 누르면 이 문장부터 해요");
        }
    }

    /// <summary>듣기: 이미 거둬 둔 문장 소리를 그대로 틀어요(AI를 부르지 않아요).</summary>
    private async Task ListenAsync(LibraryReadAlongLine line, CancellationToken ct)
    {
        line.Look = "Listen";
        SetStatus("Listen", "성우가 읽어요", "잘 듣고 소리를 기억해요");
        ShapeWave(line);

        // A line without audio skips playback, and its wave stays shaped but dim.
        if (!line.HasAudio) return;

        // Duration comes from the sentence's audio range, with a 0.1 s floor against dividing by
        // zero. For example, start 2.0 and end 4.5 give 2.5 s, and after 1.25 s LightWave(0.5)
        // lights 22 bars.
        var seconds = Math.Max(0.1, line.Source.AudioEnd!.Value - line.Source.AudioStart!.Value);
        var clock = Stopwatch.StartNew();
        var play = _playSentence(line.Source, ct);

        while (!play.IsCompleted)
        {
            LightWave(clock.Elapsed.TotalSeconds / seconds);
            // The delay ignores the token so the loop wakes every 50 ms, and cancellation is
            // checked right after it.
            await Task.WhenAny(play, Task.Delay(50, CancellationToken.None));
            ct.ThrowIfCancellationRequested();
        }
        // Awaiting the finished task raises any playback error inside this method.
        await play;
        LightWave(1);
        await Task.Delay(Pace(BetweenMs), ct);
    }

    /// <summary>따라 말해요: 녹음하고, 말이 끝나면 채점해요. 마이크가 막힘·멈춤이면 null.</summary>
    private async Task<(int Score, string? Heard)?> SpeakAsync(LibraryReadAlongLine line, CancellationToken ct)
    {
        line.Look = "Turn";
        SetStatus("Turn", "내 차례! 따라 읽어요", "말을 멈추면 저절로 끝나요");
        // Clears the listening wave so the voice level can scroll in from the right.
        foreach (var b in WaveBars) { b.Height = LibraryWaveBar.MinHeight; b.Tone = LibraryWaveBar.ToneVoice; }
        _micLevel = 0;
        _sounds.Play(SoundEffect.RecordingStarted);

        // The recorder receives ct; the polling loop below does not check it, and cancellation is
        // checked after the stop sound plays.
        var rec = _recorder.RecordAsync(RecordMaxSeconds, RecordSilenceMs, ct,
            onLevelChanged: v => _micLevel = (float)v, startGraceMs: RecordSilenceMs, leadingSkipMs: 0);

        while (!rec.IsCompleted)
        {
            PushVoice(_micLevel);
            await Task.WhenAny(rec, Task.Delay(50, CancellationToken.None));
        }
        var result = await rec;
        _sounds.Play(SoundEffect.RecordingStopped);
        ct.ThrowIfCancellationRequested();

        // A denied microphone returns null, so RunAsync stops; the Paused status lets [계속] retry
        // this sentence.
        if (result.MicPermissionDenied)
        {
            line.Look = "Upcoming";
            SetStatus(KindPaused, "마이크를 쓸 수 없어요", "마이크를 켠 뒤 [계속]을 눌러요");
            SelmelinDialog.Show(SelmelinDialogKind.MicrophonePermission);
            return null;
        }

        line.Look = "Check";
        SetStatus("Check", "듣고 있어요", "잠깐만요");

        // Only successful scores add their time to _scoreMs; FinishAll logs it and then clears it.
        var scoreClock = Stopwatch.StartNew();
        try
        {
            var score = await _scorer.ScoreAsync(result.WavData, line.Eng, line.WordPlus);
            _scoreMs.Add(scoreClock.ElapsedMilliseconds);
            ct.ThrowIfCancellationRequested();
            // Blank recognised text is stored as null, so LogLines writes no answer for it.
            var heard = string.IsNullOrWhiteSpace(score.StudentInput) ? null : score.StudentInput;
            // Scores outside 0..100 are clamped before they reach line.Record.
            return (Math.Clamp(score.Score, 0, 100), heard);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // 채점이 실패해도 멈추지 않아요 — 그 문장만 0점으로 둬요.
            AppLog.Warn($"[Library] 따라 읽기 채점 실패 — 0점으로 (문장 {line.No})", ex);
            return (0, null);
        }
    }

    /// <summary>읽은 문장을 학습 기록으로 남겨요(채점한 문장만).</summary>
    public IReadOnlyList<LibraryLogRecord> LogLines() =>
        Lines.Where(l => l.Best is not null)
             .Select(l => new LibraryLogRecord { StepCode = "READALONG", ItemNo = l.No, ItemText = l.Eng, MyAnswer = l.Heard, Score = l.Best })
             .ToList();

    private void FinishAll()
    {
        // Lines without a score count as 0 in the average and in the Low-tier count.
        var done = Lines.Select(l => l.Best ?? 0).ToList();
        Average = ScorePercent.AverageOf(done);
        GoodCount = done.Count(s => LibraryReadAlongLine.TierOf(s) == "Good");
        MidCount = done.Count(s => LibraryReadAlongLine.TierOf(s) == "Mid");
        LowCount = done.Count(s => LibraryReadAlongLine.TierOf(s) == "Low");
        // Pins the index to the last line so the counter reads "n / n" on the end screen.
        CurrentIndex = Lines.Count - 1;
        if (_scoreMs.Count > 0)
        {
            AppLog.Info($"[Library] 따라 읽기 채점 시간 — 평균 {_scoreMs.Average() / 1000.0:0.00}초 · 가장 긴 것 {_scoreMs.Max() / 1000.0:0.00}초 ({_scoreMs.Count}번)");
            _scoreMs.Clear();
        }
        SetStatus(KindEnd, "다 읽었어요", EndLine);
        _sounds.Play(SoundEffect.TaskCompleted);
        // Fire-and-forget, so a slow save does not hold up the end screen; failures are only
        // logged.
        if (Scored is not null) _ = SaveScoreAsync(Scored, Average); // 다시 들어왔을 때 다 와 있도록 (화면을 멈추게 하지 않아요).
    }

    /// <summary>
    /// Optional; when it is null, FinishAll saves nothing.
    /// </summary>
    public Func<int, Task>? Scored { get; set; }

    private static async Task SaveScoreAsync(Func<int, Task> save, int score)
    {
        try { await save(score); }
        catch (Exception ex) { AppLog.Warn("[Library] 따라 읽기 점수 남기기 실패 — 결과 화면은 그대로", ex); }
    }

    /// <summary>
    /// Rounds to whole milliseconds; 350 ms at PaceScale 1.3 is 455.
    /// </summary>
    private int Pace(int ms) => (int)Math.Round(ms * PaceScale);

    /// <summary>문장마다 채점에 걸린 시간(ms)이에요.</summary>
    private readonly List<long> _scoreMs = new();

    // ───── 미리보기 ─────

    /// <summary>확인용: 원하는 상태의 화면을 그려요.</summary>
    public void Preview(int index, string kind, IReadOnlyList<int> scores, int? lastTry = null)
    {
        // Stops any real run first so it cannot overwrite the previewed state.
        Cancel();
        for (var i = 0; i < Lines.Count; i++)
        {
            Lines[i].Reset();
            if (i < index || kind == KindEnd) { Lines[i].Record(scores[i % scores.Count], null); Lines[i].Look = "Done"; }
        }
        if (kind == KindEnd) { FinishAll(); return; }

        CurrentIndex = index;
        var line = Lines[index];
        // lastTry is recorded first, so a "Scored" preview can show a line with an earlier failed
        // try plus its final score.
        if (lastTry is not null) line.Record(lastTry.Value, null);
        if (kind == "Scored") line.Record(scores[index % scores.Count], null);
        line.Look = kind;

        switch (kind)
        {
            case "Listen":
                SetStatus(kind, "성우가 읽어요", "잘 듣고 소리를 기억해요");
                ShapeWave(line);
                LightWave(0.45);
                break;
            case "Turn":
                SetStatus(kind, "내 차례! 따라 읽어요", "말을 멈추면 저절로 끝나요");
                for (var b = 0; b < WaveBars.Count; b++)
                {
                    WaveBars[b].Tone = LibraryWaveBar.ToneVoice;
                    // A fixed sine pattern stands in for mic levels so the Turn screen can be
                    // drawn without recording.
                    WaveBars[b].Height = LibraryWaveBar.HeightOf(Math.Abs(Math.Sin(b * 0.73) * Math.Cos(b * 0.21)));
                }
                break;
            case "Retry":
                SetStatus(kind, "50점이 안 됐어요", "한 번 더 들려줄게요");
                break;
            case "Scored":
                SetStatus(kind, ScoredTitle(line.Best ?? 0), "다음 문장으로 넘어가요");
                break;
            // Any other kind, such as "Check", shows the scoring text.
            default:
                SetStatus(kind, "듣고 있어요", "잠깐만요");
                break;
        }
    }

    /// <summary>
    /// The tier comes from LibraryReadAlongLine.TierOf; anything not Good or Mid gets the gentlest
    /// title.
    /// </summary>
    private static string ScoredTitle(int score) => LibraryReadAlongLine.TierOf(score) switch
    {
        "Good" => "잘했어요", "Mid" => "좋아요", _ => "괜찮아요"
    };

    private void SetStatus(string kind, string title, string sub)
    {
        // Kind is set last, so the title and subtitle are already current when the dependent flags
        // are raised.
        StatusTitle = title; StatusSub = sub; StatusKind = kind;
    }

    // ───── 파도 ─────

    /// <summary>문장을 읽는 몫만큼 44칸의 높이를 잡아요. 아직 다 켜지진 않아요(Dim).</summary>
    private void ShapeWave(LibraryReadAlongLine line)
    {
        // Word count shapes the wave; an empty sentence still counts as one word.
        var words = Math.Max(1, line.Eng.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        for (var i = 0; i < WaveBars.Count; i++)
        {
            // 문장 길이를 따라 모양이 조금씩 달라요(같은 문장은 항상 같은 모양이에요).
            var x = (double)i / WaveBars.Count * words;
            var envelope = Math.Max(0d, Math.Sin(x % 1 * Math.PI));        // 낱말마다 솟았다가 가라앉아요
            // Noise depends only on the bar index and line No, so redrawing a sentence gives the
            // same shape.
            var noise = Math.Abs(Math.Sin(i * 1.91 + line.No * 3.7) * Math.Cos(i * 0.57 + line.No));
            // Heights stay between 0.12 and 1.0 before HeightOf maps them to bar units.
            var height = 0.12 + 0.88 * envelope * (0.45 + 0.55 * noise);
            WaveBars[i].Height = LibraryWaveBar.HeightOf(height);
            WaveBars[i].Tone = LibraryWaveBar.ToneDim;
        }
    }

    /// <summary>0~1만큼 켜요.</summary>
    private void LightWave(double played)
    {
        // The played fraction is clamped and rounded to a bar count; 0.5 lights 22 of 44 bars.
        var lit = (int)Math.Round(Math.Clamp(played, 0, 1) * WaveBars.Count);
        for (var i = 0; i < WaveBars.Count; i++) WaveBars[i].Tone = i < lit ? LibraryWaveBar.ToneLit : LibraryWaveBar.ToneDim;
    }

    /// <summary>목소리 몫이에요. 왼쪽으로 흘러요.</summary>
    private void PushVoice(float level)
    {
        // Each height shifts one place left, so the newest level always appears in the rightmost
        // bar.
        for (var i = 0; i < WaveBars.Count - 1; i++) WaveBars[i].Height = WaveBars[i + 1].Height;
        // The level is multiplied by MicGain and clamped; 0.05 becomes 0.4, which HeightOf turns
        // into 7.
        WaveBars[^1].Height = LibraryWaveBar.HeightOf(Math.Clamp(level * MicGain, 0, 1));
    }

    private void Cancel()
    {
        // The old token is cancelled and dropped rather than disposed; the running task sees it at
        // its next check.
        _cts?.Cancel();
        _cts = null;
        _stopAudio();
    }

    /// <summary>화면을 떠나면 멈춰요(소리와 마이크)</summary>
    public void Stop() => Cancel();
}

/// <summary>
/// 44칸의 막대 하나예요. 화면은 바인딩으로 같이 따라와요.
/// </summary>
public sealed class LibraryWaveBar : BaseViewModel
{
    /// <summary>막대 높이(2~15)의 범위예요.</summary>
    public const double MinHeight = 2;
    /// <summary>
    /// HeightOf maps 0..1 onto 2..15 and rounds to whole units; 0.5 gives 8.5, which Math.Round's
    /// default to-even rounding makes 8.
    /// </summary>
    public const double MaxHeight = 15;

    public const string ToneDim = "Dim";
    public const string ToneLit = "Lit";
    public const string ToneVoice = "Voice";

    /// <summary>0~1 몫을 막대 높이로 바꿔요.</summary>
    public static double HeightOf(double v) => Math.Round(MinHeight + Math.Clamp(v, 0, 1) * (MaxHeight - MinHeight));

    /// <summary>
    /// A new bar starts at the minimum height with the Dim tone until a wave is shaped.
    /// </summary>
    private double _height = MinHeight;
    public double Height { get => _height; set => SetProperty(ref _height, value); }

    private string _tone = ToneDim;
    public string Tone { get => _tone; set => SetProperty(ref _tone, value); }
}

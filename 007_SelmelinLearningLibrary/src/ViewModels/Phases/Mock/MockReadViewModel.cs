/*
 * Drives the mock-test reading screen and the graded result screen that follows it. The read view
 * model moves through Ready, Reading and Done. Start restarts a stopwatch, and Finish stops it,
 * rounds the seconds and reports the seconds and words per minute through the done callback.
 * Sentence taps and whole-passage playback only work after Done. Playback runs through injected
 * delegates and one shared cancellation source, so a new play or Stop cancels the one before it
 * and calls the stop action. The result view model turns a graded outcome into fixed texts,
 * per-question rows with five answer bubbles, and a dash pattern for a score ring.
 */
using Selmelin.WPF.Common.Models.Content.Mocktest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
namespace Selmelin.Learning.Library.ViewModels.Phases.Mock
{
    public sealed class LibraryMockReadViewModel : Selmelin.WPF.Common.ViewModels.Base.BaseViewModel
    {
        /// <summary>
        /// Words per minute that fills the whole bar; faster speeds are clamped to BarWidth.
        /// </summary>
        public const int WpmScale = 160;
        public const double BarWidth = 360;
        private readonly MocktestPassage _passage;
        private readonly int? _testSec;
        private readonly Func<int, int, System.Threading.Tasks.Task> _done;
        private readonly Func<MocktestSentence, System.Threading.CancellationToken, System.Threading.Tasks.Task> _playSentence;
        private readonly Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> _playAll;
        private readonly Action _stopPlayer;
        private readonly DispatcherTimer _ticker;
        /// <summary>
        /// Holds the cancellation source of the playback running now; each new play replaces it,
        /// and the finally blocks compare against it so an older play that ends late leaves a newer
        /// one's state alone.
        /// </summary>
        private System.Threading.CancellationTokenSource _playCts;
        /// <summary>
        /// Rounded seconds, at least 1, stored once on finish or set directly by the sample
        /// methods; WpmNow stays 0 until it is positive.
        /// </summary>
        private int _readSec;
        private MockReadLine _current;
        public string TitleText { get; }
        public string LevelText { get; }
        public string DayText { get; }
        public string PaperLine { get; }
        public string WordsText { get; }
        public string FootText { get; }
        public IReadOnlyList<MockReadLine> Lines { get; }
        public int Words => _passage.WordCount > 0
            ? _passage.WordCount
            : _passage.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        private string _phase = "Ready";
        /// <summary>
        /// Setting the same phase does nothing; a change also raises every property derived from
        /// the phase so the bindings refresh together.
        /// </summary>
        public string Phase { get => _phase; private set { if (_phase == value) return; SetProperty(ref _phase, value); OnPropertyChanged(nameof(IsReady)); OnPropertyChanged(nameof(IsReading)); OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(NotDone)); OnPropertyChanged(nameof(Hint)); OnPropertyChanged(nameof(ClockText)); } }
        public bool IsReady => Phase == "Ready";
        public bool IsReading => Phase == "Reading";
        public bool IsDone => Phase == "Done";
        public bool NotDone => !IsDone;
        public string Hint => IsReady
            ? "준비되면 아래 [읽기 시작]을 눌러요. 시험 때보다 얼마나 빨리 읽히는지 재요."
            : "끝까지 읽으면 [다 읽었어요]를 눌러요.";
        private readonly Stopwatch _watch = new();
        /// <summary>
        /// Before Done this truncates the live stopwatch to whole seconds; after Done it shows the
        /// rounded stored value, so the two can differ by one second.
        /// </summary>
        public int ReadSec => IsDone ? _readSec : (int)_watch.Elapsed.TotalSeconds;
        public string ClockText => MockClock.Long(ReadSec);
        /// <summary>
        /// Ignored unless Ready, so a second press cannot restart the timer in the middle of
        /// reading.
        /// </summary>
        private void Start() { if (!IsReady) return; _watch.Restart(); Phase = "Reading"; }
        private async System.Threading.Tasks.Task FinishAsync()
        {
            if (!IsReading) return;
            _watch.Stop();
            // Rounded and floored at 1 so the WPM division never sees zero: 0.4 s becomes 1 and
            // 62.6 s becomes 63.
            _readSec = Math.Max(1, (int)Math.Round(_watch.Elapsed.TotalSeconds));
            // Phase becomes Done before the callback runs, so a failed save is only logged and the
            // comparison stays on screen.
            Phase = "Done";
            RaiseCompare();
            try { await _done(_readSec, WpmNow); }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[Library] 모의고사 읽기 기록 실패 — 화면은 그대로", ex); }
        }
        public string TestClockText => _testSec is int s ? MockClock.Short(s) : "—";
        /// <summary>
        /// Example: 180 words read in 90 s during the test give round(180 * 60 / 90) = 120 WPM; a
        /// missing or zero test time gives 0.
        /// </summary>
        public int WpmTest => _testSec is int s && s > 0 ? (int)Math.Round(Words * 60.0 / s) : 0;
        public int WpmNow => _readSec > 0 ? (int)Math.Round(Words * 60.0 / _readSec) : 0;
        public string WpmTestText => WpmTest.ToString();
        public string WpmNowText => WpmNow.ToString();
        // 바 길이 — 끝이 160 WPM, 목표는 125.
        public double BarTest => BarWidth * Math.Min(1, WpmTest / (double)WpmScale);
        /// <summary>
        /// Example: 200 WPM gives min(1, 1.25), so the bar is capped at 360; 80 WPM gives 180.
        /// </summary>
        public double BarNow => BarWidth * Math.Min(1, WpmNow / (double)WpmScale);
        /// <summary>
        /// Fixed target marker at 360 * 125 / 160 = 281.25.
        /// </summary>
        public double TargetX => BarWidth * 125 / WpmScale;
        public string TargetText => "실전 목표 125";
        public bool HasTestTime => _testSec is int s && s > 0;
        public string GainText
        {
            get
            {
                // Without a positive test time there is nothing to compare against. With test 90 s
                // and read 70 s it reports 20 seconds faster; equal or slower reading falls to the
                // similar message.
                if (_testSec is not int test || test <= 0) return "다 읽었어요";
                var left = test - _readSec;
                return left > 0 ? $"시험 때보다 {left}초 빨리 읽었어요" : "시험 때와 비슷하게 읽었어요";
            }
        }
        /// <summary>
        /// Called after the phase becomes Done, because these values read _readSec and the finished
        /// state.
        /// </summary>
        private void RaiseCompare()
        {
            foreach (var n in new[] { nameof(ReadSec), nameof(ClockText), nameof(WpmNow), nameof(WpmNowText), nameof(BarNow), nameof(GainText) })
                OnPropertyChanged(n);
        }
        public string KorNo => _current is { } l ? l.No.ToString() : "–";
        public string KorText => _current?.Kor ?? "문장을 누르면 그 문장을 읽어 주고, 여기에 우리말 뜻이 나와요";
        public bool HasCurrent => _current != null;
        public int HeardCount => Lines.Count(l => l.IsHeard);
        public string HeardText => HeardCount.ToString();
        public string SentenceCountText => Lines.Count.ToString();
        private async System.Threading.Tasks.Task TapAsync(MockReadLine line)
        {
            // 읽는 중에는 문장을 눌러도 소리를 내지 않는다.
            if (!IsDone) return;
            StopPlay();
            Select(line);
            // Selection and the heard mark happen even when no audio can play, so the meaning
            // still shows.
            if (_playSentence == null || line.Source.AudioStart == null || line.Source.AudioEnd == null) return;
            var cts = _playCts = new System.Threading.CancellationTokenSource();
            // Cancellation from a later StopPlay is swallowed. The line is switched off only if
            // this play still owns _playCts, so tapping another line keeps that line's highlight.
            try { await _playSentence(line.Source, cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[Library] 모의고사 문장 소리 실패", ex); }
            finally { if (ReferenceEquals(_playCts, cts)) line.IsOn = false; }
        }
        private void Select(MockReadLine line)
        {
            // Exactly one line is highlighted; heard marks only accumulate and are never cleared
            // here.
            foreach (var l in Lines) l.IsOn = ReferenceEquals(l, line);
            line.IsHeard = true;
            _current = line;
            OnPropertyChanged(nameof(KorNo));
            OnPropertyChanged(nameof(KorText));
            OnPropertyChanged(nameof(HasCurrent));
            OnPropertyChanged(nameof(HeardCount));
            OnPropertyChanged(nameof(HeardText));
        }
        private bool _playingAll;
        public bool IsPlayingAll { get => _playingAll; private set { SetProperty(ref _playingAll, value); OnPropertyChanged(nameof(PlayLabel)); } }
        public string PlayLabel => IsPlayingAll ? "멈춤" : "전체 듣기";
        public bool HasAudio => _playAll != null;
        private async System.Threading.Tasks.Task TogglePlayAllAsync()
        {
            if (!IsDone || _playAll == null) return;
            // A press while the whole passage is playing acts as stop.
            if (IsPlayingAll) { StopPlay(); return; }
            StopPlay();
            var cts = _playCts = new System.Threading.CancellationTokenSource();
            IsPlayingAll = true;
            try { await _playAll(cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn("[Library] 모의고사 지문 소리 실패", ex); }
            finally { if (ReferenceEquals(_playCts, cts)) IsPlayingAll = false; }
        }
        /// <summary>
        /// Cancels the token, drops the source, clears the flag, then tells the player to stop;
        /// because the source is now null, any pending finally skips its reset.
        /// </summary>
        private void StopPlay() { _playCts?.Cancel(); _playCts = null; IsPlayingAll = false; _stopPlayer(); }
        /// <summary>
        /// Each sentence becomes a line whose tap calls back into TapAsync. The title uses the
        /// first question's type title, which is empty when the passage has no questions.
        /// </summary>
        public LibraryMockReadViewModel(MocktestPassage passage, int levelNo, int dayNo, int? testSec, Func<MocktestSentence, System.Threading.CancellationToken, System.Threading.Tasks.Task> playSentence, Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> playAll, Action stopPlayer, Func<int, int, System.Threading.Tasks.Task> done, Func<System.Threading.Tasks.Task> next, Action exit, bool live = true)
        {
            _passage = passage;
            _testSec = testSec;
            _done = done;
            _playSentence = playSentence;
            _playAll = playAll;
            _stopPlayer = stopPlayer;
            var head = passage.Questions.FirstOrDefault();
            TitleText = $"{passage.QueFrom}번 · {head?.TypeTitle}";
            LevelText = $"LEVEL {levelNo}";
            DayText = $"제 {dayNo} 회 · No. {passage.QueFrom}";
            PaperLine = $"{passage.ExamYear}학년도 {passage.ExamMonth}월 고1 · {passage.QueFrom}번 지문";
            WordsText = $"{Words} words · 처음부터 끝까지 한 번에 읽어요";
            FootText = $"{Words} WORDS · {passage.Sentences.Count} SENTENCES";
            Lines = passage.Sentences
                    .Select(s => new MockReadLine(s, line => TapAsync(line)))
                    .ToList();
            StartCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(Start);
            FinishCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(async () => await FinishAsync());
            PlayAllCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(async () => await TogglePlayAllAsync());
            NextCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(async () => { Stop(); await next(); });
            ExitCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(() => { Stop(); exit(); });
            if (!live) return;
            // 경과 시간이 바뀌어 보이도록 돈다. 표본을 만드는 동안은 안 돌린다.
            _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Only ClockText refreshes every half second; the other values change on phase
            // transitions.
            _ticker.Tick += (_, _) => { if (Phase == "Reading") OnPropertyChanged(nameof(ClockText)); };
            _ticker.Start();
        }
        public System.Windows.Input.ICommand StartCommand { get; }
        public System.Windows.Input.ICommand FinishCommand { get; }
        public System.Windows.Input.ICommand PlayAllCommand { get; }
        public System.Windows.Input.ICommand NextCommand { get; }
        public System.Windows.Input.ICommand ExitCommand { get; }
        /// <summary>
        /// Called by Next and Exit before leaving; it halts the stopwatch, the ticker (absent when
        /// not live) and any playback.
        /// </summary>
        public void Stop()
        {
            _watch.Stop();
            _ticker?.Stop();
            StopPlay();
        }
        // 검산 표본 — Start/Finish를 거치지 않고 같은 자리의 값을 만든다.
        public void ShowReadingForSample(int sec) { _readSec = sec; Phase = "Reading"; }
        /// <summary>
        /// An index out of range only sets the phase and the comparison values. An index in range
        /// marks every line up to it as heard and selects that line, without playing audio.
        /// </summary>
        public void ShowDoneForSample(int sec, int lineIndex)
        {
            _readSec = sec;
            Phase = "Done";
            RaiseCompare();
            if (lineIndex >= 0 && lineIndex < Lines.Count)
            {
                for (int i = 0; i <= lineIndex; i++) Lines[i].IsHeard = true;
                Select(Lines[lineIndex]);
            }
        }
    }

    /// <summary>
    /// Wraps one sentence for binding: IsOn marks the highlighted line, and IsHeard stays set once
    /// the line has been selected.
    /// </summary>
    public sealed class MockReadLine : Selmelin.WPF.Common.ViewModels.Base.BaseViewModel
    {
        public MockReadLine(MocktestSentence s, Action<MockReadLine> tap)
        {
            Source = s;
            No = s.SentenceNo;
            Text = s.EngText;
            Kor = s.KorText;
            // Tap hands this instance to the owner's callback; the async TapAsync is passed as an
            // Action, so its task is not awaited here.
            TapCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(() => { tap(this); });
        }
        public MocktestSentence Source { get; }
        public int No { get; }
        public string Text { get; }
        public string Kor { get; }
        public System.Windows.Input.ICommand TapCommand { get; }
        private bool _on;
        public bool IsOn { get => _on; set => SetProperty(ref _on, value); }
        private bool _heard;
        public bool IsHeard { get => _heard; set => SetProperty(ref _heard, value); }
    }
}
namespace Selmelin.Learning.Library.ViewModels.Phases.Mock
{
    /// <summary>
    /// 채점과 점수.
    /// </summary>
    public sealed class LibraryMockResultViewModel : Selmelin.WPF.Common.ViewModels.Base.BaseViewModel
    {
        /// <summary>
        /// Min and Max over the question numbers need at least one graded line.
        /// </summary>
        public LibraryMockResultViewModel(MockExamOutcome outcome, Func<System.Threading.Tasks.Task> next, Action exit)
        {
            var day = outcome.Day;
            TitleText = $"Level {day.LevelNo} · 제 {day.DayNo} 회";
            // A single distinct paper shows its year and month; several papers fall back to the
            // general exam name.
            var papers = day.Passages.Select(p => $"{p.ExamYear} · {p.ExamMonth}월 고1").Distinct().ToList();
            var nos = outcome.Lines.Select(l => l.Question.QueNo).ToList();
            SubText = $"{(papers.Count == 1 ? papers[0] : "고1 전국연합학력평가")} · {nos.Min()} ~ {nos.Max()}번";
            Score = outcome.Score;
            CountLine = $"{outcome.Total}문제 중 {outcome.Correct}문제";
            OkText = outcome.Correct.ToString();
            BadText = (outcome.Total - outcome.Correct).ToString();
            ClockText = MockClock.Long(outcome.TestSec);
            // MyAnswer n maps to Marks[n - 1], so 3 shows the third mark. Wrong rows show the
            // mark, or the unmarked text for 0, then point to the explanation after that passage's
            // interpretation.
            Rows = outcome.Lines.Select(l => new MockGradedRow(
                l.Question.QueNo, l.Question.TypeTitle, l.Question.Direction,
                l.IsCorrect,
                l.IsCorrect
                    ? "내 답 " + Marks[l.MyAnswer - 1] + " — 맞았어요"
                    : (l.MyAnswer > 0 ? "내 답 " + Marks[l.MyAnswer - 1] : "표시 안 함")
                      + $" — 틀렸어요 · 정답과 풀이는 {l.Question.QueNo}번 해석을 마친 뒤에",
                MockClock.Short(l.SolveSec), l.MyAnswer)).ToList();
            // Zero when the day has no passages.
            var firstNo = day.Passages.FirstOrDefault()?.QueFrom ?? 0;
            NextLine = $"이제 {firstNo}번 지문부터 하나씩 — 단어 → 구문 → 해석 → 읽기. 문제마다 정답과 풀이(왜 정답인지)는 그 지문 해석을 마치면 보여 줘요.";
            NextCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(async () => await next());
            ExitCommand = new Selmelin.WPF.Common.ViewModels.Base.RelayCommand(exit);
        }

        public string TitleText { get; }
        public string SubText { get; }
        public int Score { get; }
        public string ScoreText => LibraryBookStartViewModel.PointText(Score);
        public string ScoreNumber => Score.ToString();
        public string ScoreTier => LibraryReadAlongLine.TierOf(Score);
        public string CountLine { get; }
        public string OkText { get; }
        public string BadText { get; }
        public string ClockText { get; }
        public IReadOnlyList<MockGradedRow> Rows { get; }
        public string NextLine { get; }
        public System.Windows.Input.ICommand NextCommand { get; }
        public System.Windows.Input.ICommand ExitCommand { get; }

        /// <summary>
        /// Dash pattern for the ring stroke: the first value is the filled share and the gap
        /// exceeds ringPoints, so the dash does not repeat. For example, Score 50 gives about 18.68
        /// followed by 38.35.
        /// </summary>
        public System.Windows.Media.DoubleCollection ScoreDash
        {
            get
            {
                const double ringPoints = 37.35004599267865;
                // Scores outside 0 to 100 are clamped, so 120 draws the full dash.
                var pct = Math.Clamp(Score, 0, 100);
                var dot = new System.Windows.Media.DoubleCollection
                {
                    ringPoints * pct / 100.0,
                    ringPoints + 1.0,
                };
                // Frozen so bindings can share the collection; a new one is built on every read.
                dot.Freeze();
                return dot;
            }
        }

        private static readonly string[] Marks = { "①", "②", "③", "④", "⑤" };
    }

    public sealed class MockGradedRow
    {
        public MockGradedRow(int no, string type, string direction, bool ok, string note, string time, int myAnswer)
        {
            NoText = no.ToString();
            TypeText = type;
            Direction = direction;
            IsOk = ok;
            Note = note;
            TimeText = time;
            // Always five bubbles numbered 1 to 5; only the one equal to myAnswer is on, and none
            // is on when it is 0 or out of range.
            Bubbles = Enumerable.Range(1, 5)
                .Select(n => new MockBubble(n) { IsOn = n == myAnswer }).ToList();
        }
        public string NoText { get; }
        public string TypeText { get; }
        public string Direction { get; }
        public bool IsOk { get; }
        public bool IsBad => !IsOk;
        public string Note { get; }
        public string TimeText { get; }
        public IReadOnlyList<MockBubble> Bubbles { get; }
    }
}

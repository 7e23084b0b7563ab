/*
 * Runs one mock exam for a day's passages. The constructor turns each passage's questions, in
 * question-number order, into blocks and lays them out two to a page with an end note at the
 * close. A tapped choice goes through Pick, which toggles the block's mark, updates its choice and
 * OMR row, and records the elapsed seconds in the solve clock. The stopwatch pauses while the
 * submit dialog is open. Submitting sets a one-way flag, stops the timers, grades every question
 * and hands the outcome to the submit callback. The view can call LayOut to rebuild the pages with
 * long passages split across two slots.
 */
using System.Windows.Input;
using System.Windows.Threading;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Mocktest;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>실전 모의고사 — 종이 한 장, 읽고-풀고-마킹, 끝나면 한꺼번에 채점.</summary>
public sealed class LibraryMockExamViewModel : BaseViewModel
{
    /// <summary>
    /// How long, in milliseconds, the OMR hint stays up after a tap.
    /// </summary>
    public const int OmrHintMs = 2200;

    private readonly MocktestDayPackage _day;
    /// <summary>
    /// Passage order first, then QueNo within each passage; this one order drives paging, OMR rows
    /// and grading.
    /// </summary>
    private readonly List<MockQuestionBlock> _questions = [];
    private readonly Func<MockExamOutcome, Task> _submit;
    private readonly MockSolveClock _clock = new();
    private readonly System.Diagnostics.Stopwatch _watch = new();
    /// <summary>
    /// Null when startClock is false, so ClockText is then raised only by AskSubmit.
    /// </summary>
    private readonly DispatcherTimer? _ticker;
    /// <summary>
    /// Holds only the latest tap's source; cancelling it ends the earlier delay so an old tap
    /// cannot hide a newer hint.
    /// </summary>
    private CancellationTokenSource? _hintCts;
    /// <summary>
    /// Set once in SubmitAsync and never cleared; afterwards picks, hint taps and another submit
    /// are ignored.
    /// </summary>
    private bool _submitted;
    private int _pageIndex;
    private bool _omrHint;
    private bool _confirmOpen;

    public LibraryMockExamViewModel(
        MocktestDayPackage day,
        Func<MockExamOutcome, Task> submit,
        Action exit,
        bool startClock = true)
    {
        _day = day;
        _submit = submit;
        LevelText = $"LEVEL {day.LevelNo}";
        DayText = $"제 {day.DayNo} 회";
        var titles = day.Passages.Select(p => p.ExamTitle).Distinct().ToList();
        // One shared exam title heads the paper; with several titles, or none when there are no
        // passages, the fixed generic title is used.
        PaperTitle = titles.Count == 1 ? titles[0] + " 문제지" : "고1 전국연합학력평가 문제지";

        foreach (var p in day.Passages)
            foreach (var q in p.Questions.OrderBy(q => q.QueNo))
                _questions.Add(new MockQuestionBlock(p, q, Pick));

        // Unsplit first layout so CurrentPage has pages before the view has measured anything.
        BuildPages(_ => null);
        // The rows are the same objects each block updates in Toggle, so a mark shows in the
        // passage and on the OMR sheet.
        Omr = _questions.Select(q => q.OmrRow).ToList();

        PrevPageCommand = new RelayCommand(() => TurnTo(PageIndex - 1));
        NextPageCommand = new RelayCommand(() => TurnTo(PageIndex + 1));
        OmrTapCommand = new RelayCommand(ShowOmrHintAsync);
        AskSubmitCommand = new RelayCommand(AskSubmit);
        CancelSubmitCommand = new RelayCommand(CancelSubmit);
        SubmitCommand = new RelayCommand(async () => await SubmitAsync());
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });

        if (startClock)
        {
            _watch.Start();
            // The tick only raises ClockText; the time itself comes from the stopwatch, so pausing
            // the watch freezes the display.
            _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _ticker.Tick += (_, _) => OnPropertyChanged(nameof(ClockText));
            _ticker.Start();
        }
    }

    public List<MockPaperPage> Pages { get; } = [];

    public string LevelText { get; }
    public string DayText { get; }
    public string PaperTitle { get; }

    /// <summary>
    /// 뷰가 다시 잴 때 — splitAt(문항)은 본문을 자를 글자 위치를 돌려준다(null이면 안 쪼갬).
    /// 지금 보던 문항이 있는 쪽으로 돌아가 보여준다.
    /// </summary>
    public void LayOut(Func<MockQuestionBlock, int?> splitAt)
    {
        // Takes the question in the left slot, or else the right, so the reader lands back on that
        // question after re-layout; an end-note page yields null.
        var keep = (CurrentPage.Left as IMockQuestionSlot)?.Block
                   ?? (CurrentPage.Right as IMockQuestionSlot)?.Block;
        BuildPages(splitAt);

        // With no remembered question the last page is shown; Math.Max turns a -1 from FindIndex
        // into page 0.
        int wanted = keep == null
            ? Pages.Count - 1
            : Pages.FindIndex(p => ReferenceEquals((p.Left as IMockQuestionSlot)?.Block, keep)
                                || ReferenceEquals((p.Right as IMockQuestionSlot)?.Block, keep));
        _pageIndex = Math.Max(0, wanted);
        // The field is set directly and every dependent property raised, because the page list
        // changed even if the index did not, and the setter skips equal values.
        OnPropertyChanged(nameof(PageIndex));
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
    }

    /// <summary>쪽을 잇는다 — 문항 둘씩 한 쪽에, 잘리는 문항은 상·하 두 칸으로, 끝에 맺음 칸.</summary>
    private void BuildPages(Func<MockQuestionBlock, int?> splitAt)
    {
        Pages.Clear();
        // A whole question waiting for a partner in the right slot.
        object? held = null;
        foreach (var b in _questions)
        {
            var cut = splitAt(b);
            // Splits only when the cut lies strictly inside the text; null, zero, negative or
            // past-end cuts keep the question whole. Example: text of 1200 characters, cut 700
            // gives a top of characters 0 to 699, trailing space trimmed, and a bottom from 700
            // on, with leading spaces and line breaks stripped.
            if (cut is > 0 && cut.Value < b.Text.Length)
            {
                // A waiting question gets its own page with an empty right, so a split's top and
                // bottom always share one page.
                if (held != null) { AddPage(held, null); held = null; }
                AddPage(new MockSplitTop(b, b.Text[..cut.Value].TrimEnd()),
                   new MockSplitBottom(b, b.Text[cut.Value..].TrimStart(' ', '\r', '\n')));
                continue;
            }
            if (held == null) held = b;
            else { AddPage(held, b); held = null; }
        }
        // The end note fills the empty right half, or takes a new page when the questions paired
        // evenly. Example: three whole questions give pages (1, 2) and (3, end note).
        if (held == null) AddPage(new MockEndNote(), null);
        else AddPage(held, new MockEndNote());
    }

    /// <summary>쪽 번호(0부터). 모의고사의 책장 넘기기는 쪽 단위다.</summary>
    public int PageIndex
    {
        get => _pageIndex;
        private set
        {
            // Skips all notifications when the index does not change.
            if (_pageIndex == value) return;
            SetProperty(ref _pageIndex, value);
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(PageText));
            OnPropertyChanged(nameof(CanPrev));
            OnPropertyChanged(nameof(CanNext));
        }
    }

    /// <summary>
    /// BuildPages always adds at least the end-note page, so index 0 is valid even with no
    /// questions.
    /// </summary>
    public MockPaperPage CurrentPage => Pages[PageIndex];

    public string PageText => $"{PageIndex + 1} / {Pages.Count}";
    public bool CanPrev => PageIndex > 0;
    public bool CanNext => PageIndex < Pages.Count - 1;

    /// <summary>넘기는 순간 — 앞으로 넘기면 true.</summary>
    public event Action<bool>? PageTurning;

    private void TurnTo(int index)
    {
        // Out-of-range or same-page targets do nothing, so PageTurning fires only for a real move.
        if (index < 0 || index >= Pages.Count || index == PageIndex) return;
        // Raised before the index changes so the view still has the old page when the turn starts.
        PageTurning?.Invoke(index > PageIndex);
        PageIndex = index;
    }

    public IReadOnlyList<MockOmrRow> Omr { get; }

    public int QuestionCount => _questions.Count;
    /// <summary>
    /// Picked is 0 for a blank and 1 to 5 once marked.
    /// </summary>
    public int MarkedCount => _questions.Count(q => q.Picked > 0);
    public string MarkedText => MarkedCount.ToString();
    public string QuestionCountText => QuestionCount.ToString();
    public bool AllMarked => MarkedCount == QuestionCount;

    /// <summary>
    /// Truncated to whole seconds.
    /// </summary>
    public int ElapsedSec => (int)_watch.Elapsed.TotalSeconds;
    public string ClockText => MockClock.Long(ElapsedSec);

    /// <summary>보기 클릭 = OMR 마킹. 같은 보기를 다시 누르면 지운다.</summary>
    private void Pick(MockQuestionBlock q, int choice)
    {
        // Marking is locked after submission and while the dialog is open, since the stopwatch is
        // paused then.
        if (_submitted || IsConfirmOpen) return;
        q.Toggle(choice);
        // The tap time is recorded even when the tap cleared the mark.
        _clock.Mark(q.QuestionId, ElapsedSec);
        OnPropertyChanged(nameof(MarkedCount));
        OnPropertyChanged(nameof(MarkedText));
        OnPropertyChanged(nameof(AllMarked));
    }

    /// <summary>OMR 영역을 누르면 잠깐 나온다.</summary>
    public bool OmrHint
    {
        get => _omrHint;
        private set => SetProperty(ref _omrHint, value);
    }

    private async Task ShowOmrHintAsync()
    {
        if (_submitted || IsConfirmOpen) return;
        // Cancelling makes the earlier call return without hiding the hint, so the new tap's full
        // delay applies.
        _hintCts?.Cancel();
        var cts = _hintCts = new CancellationTokenSource();
        OmrHint = true;
        try
        {
            await Task.Delay(OmrHintMs, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return; // 새 탭이 대신한다.
        }
        OmrHint = false;
    }

    /// <summary>제출 확인 창이 열려 있는지.</summary>
    public bool IsConfirmOpen
    {
        get => _confirmOpen;
        private set => SetProperty(ref _confirmOpen, value);
    }

    /// <summary>
    /// A question counts as blank while Picked is 0.
    /// </summary>
    public bool HasBlank => _questions.Any(q => q.Picked == 0);

    public string BlankText => HasBlank
        ? string.Join(" · ", _questions.Where(q => q.Picked == 0).Select(q => $"{q.No}번")) + "이 비어 있어요 — 비운 문제는 틀린 것으로 채점돼요."
        : "";

    private void AskSubmit()
    {
        if (_submitted) return;
        // Pauses exam time while the dialog is open; CancelSubmit resumes it unless already
        // submitted.
        _watch.Stop();
        IsConfirmOpen = true;
        // Raised here so the frozen time shows even with no ticker, and the blank list is
        // recomputed at the moment of asking.
        OnPropertyChanged(nameof(ClockText));
        OnPropertyChanged(nameof(HasBlank));
        OnPropertyChanged(nameof(BlankText));
    }

    private void CancelSubmit()
    {
        IsConfirmOpen = false;
        if (!_submitted) _watch.Start();
    }

    private async Task SubmitAsync()
    {
        if (_submitted) return;
        // Set before the await so a second tap during grading or the callback returns at once.
        _submitted = true;
        IsConfirmOpen = false;
        Stop();
        await _submit(Grade());
    }

    public MockExamOutcome Grade()
    {
        var ids = _questions.Select(q => q.QuestionId).ToList();
        // The solve clock gets the final seconds, every question id in order, and a test for which
        // ones are blank; its result is looked up by id for each line.
        var times = _clock.Finish(ElapsedSec, ids, id => _questions.First(q => q.QuestionId == id).Picked == 0);
        var lines = _questions
            .Select(q => new MockAnswerLine(q.Question, q.PassageId, q.Picked, times[q.QuestionId]))
            .ToList();
        // Blanks count as wrong because IsCorrect needs an answer above 0.
        int correct = lines.Count(l => l.IsCorrect);
        // TestSec is the sum of the per-question times, not the stopwatch reading.
        return new MockExamOutcome(_day, lines, Selmelin.Shared.Scoring.ScorePercent.Of(correct, lines.Count),
            correct, lines.Sum(l => l.SolveSec));
    }

    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand OmrTapCommand { get; }
    public ICommand AskSubmitCommand { get; }
    public ICommand CancelSubmitCommand { get; }
    public ICommand SubmitCommand { get; }
    public ICommand ExitCommand { get; }

    /// <summary>시계·힌트 타이머를 멈춘다.</summary>
    public void Stop()
    {
        _watch.Stop();
        _ticker?.Stop();
        _hintCts?.Cancel();
    }

    /// <summary>견본·테스트용 — 주어진 시각에 마킹한 것처럼 꾸민다.</summary>
    public void PickForSample(long questionId, int choice, int atSec)
    {
        // Unlike Pick, it ignores the submitted and dialog locks and takes the mark time from
        // atSec instead of the stopwatch.
        var q = _questions.First(x => x.QuestionId == questionId);
        q.Toggle(choice);
        _clock.Mark(questionId, atSec);
        OnPropertyChanged(nameof(MarkedCount));
        OnPropertyChanged(nameof(MarkedText));
    }

    public void ShowPageForSample(int index) => PageIndex = index;
    public void OpenConfirmForSample() => IsConfirmOpen = true;

    /// <summary>
    /// Page numbers start at 1: the count before adding, plus one.
    /// </summary>
    private void AddPage(object? l, object? r) => Pages.Add(new MockPaperPage(Pages.Count + 1, l, r));
}

/// <summary>한 쪽 — Left/Right가 null이면 빈 칸으로 둔다.</summary>
public sealed class MockPaperPage(int no, object? left, object? right)
{
    /// <summary>
    /// Each slot holds a whole question, a split piece, an end note, or null for an empty half.
    /// </summary>
    public int No { get; } = no;
    public string NoText => No.ToString();
    public object? Left { get; } = left;
    public object? Right { get; } = right;
}

/// <summary>
/// Marker for the closing slot after the last question.
/// </summary>
public sealed class MockEndNote;

/// <summary>잘린 문항 본문의 윗부분.</summary>
public sealed class MockSplitTop(MockQuestionBlock block, string text) : IMockQuestionSlot
{
    public MockQuestionBlock Block { get; } = block;
    public string Text { get; } = text;
}
/// <summary>
/// Lower part of a split passage, with its leading spaces and line breaks already stripped.
/// </summary>
public sealed class MockSplitBottom(MockQuestionBlock block, string text) : IMockQuestionSlot
{
    public MockQuestionBlock Block { get; } = block;
    public string Text { get; } = text;
}

/// <summary>문항이 놓인 칸 — 문항 전체 또는 잘린 조각.</summary>
public interface IMockQuestionSlot
{
    MockQuestionBlock Block { get; }
}

/// <summary>문항 하나 — 지문, 보기, OMR 한 줄.</summary>
public sealed class MockQuestionBlock : BaseViewModel, IMockQuestionSlot
{
    /// <summary>
    /// Returns itself, so whole questions and split pieces both lead back to one block when LayOut
    /// looks for the current question.
    /// </summary>
    MockQuestionBlock IMockQuestionSlot.Block => this;

    public MockQuestionBlock(MocktestPassage passage, MocktestQuestion q, Action<MockQuestionBlock, int> pick)
    {
        Question = q;
        PassageId = passage.PassageId;
        No = q.QueNo;
        Direction = q.Direction;
        // Anything worth three or more points is marked as a three-point question.
        Is3Points = q.Points >= 3;
        Text = passage.Text;
        Footnote = passage.Footnote;
        // Empty choices pass the test; a single choice starting at or above U+1100 makes the whole
        // set non-English.
        bool english = q.Choices.All(c => c.Length == 0 || c[0] < 0x1100); // 보기가 모두 한글로 시작하지 않으면 영어로 본다
        // Choice i gets Marks[i] and picks value i + 1; Marks has five entries, so a question with
        // more than five choices throws here.
        Choices = q.Choices
            .Select((c, i) => new MockChoice(Marks[i], c, english, () => pick(this, i + 1)))
            .ToList();
        OmrRow = new MockOmrRow(q.QueNo);
    }

    public MocktestQuestion Question { get; }
    public long QuestionId => Question.QuestionId;
    public long PassageId { get; }
    public int No { get; }
    public string NoText => $"{No}.";
    public string Direction { get; }
    public bool Is3Points { get; }
    public string PointsText => Is3Points ? " [3점]" : "";
    public string Text { get; }
    public string Footnote { get; }
    public bool HasFootnote => !string.IsNullOrWhiteSpace(Footnote);
    public IReadOnlyList<MockChoice> Choices { get; }
    public MockOmrRow OmrRow { get; }

    public int Picked { get; private set; }

    internal void Toggle(int choice)
    {
        // Tapping the marked choice clears it, any other replaces it. Example: Picked 3, tap 3
        // gives 0; tap 2 gives 2.
        Picked = Picked == choice ? 0 : choice;
        for (int i = 0; i < Choices.Count; i++)
            Choices[i].IsPicked = Picked == i + 1;
        OmrRow.Set(Picked);
    }

    private static readonly string[] Marks = { "①", "②", "③", "④", "⑤" };
}

/// <summary>보기 하나 — 클릭하면 OMR 마킹.</summary>
public sealed class MockChoice : BaseViewModel
{
    private bool _picked;

    public MockChoice(string mark, string text, bool isEnglish, Action pick)
    {
        Mark = mark;
        Text = text;
        IsEnglish = isEnglish;
        PickCommand = new RelayCommand(pick);
    }

    public string Mark { get; }
    public string Text { get; }
    public bool IsEnglish { get; }

    public bool IsPicked
    {
        get => _picked;
        set => SetProperty(ref _picked, value);
    }

    public ICommand PickCommand { get; }
}

/// <summary>OMR 한 줄 — 문항 번호와 ①~⑤ 동그라미.</summary>
public sealed class MockOmrRow : BaseViewModel
{
    private bool _isBlank = true;

    public MockOmrRow(int no)
    {
        No = no;
        // Always five bubbles, digits 1 to 5, whatever the number of choices.
        Bubbles = Enumerable.Range(1, 5).Select(d => new MockBubble(d)).ToList();
    }

    public int No { get; }
    public string NoText => No.ToString();
    public IReadOnlyList<MockBubble> Bubbles { get; }

    public bool IsBlank
    {
        get => _isBlank;
        private set => SetProperty(ref _isBlank, value);
    }

    internal void Set(int picked)
    {
        // A value of 0 turns every bubble off.
        foreach (var b in Bubbles) b.IsOn = b.Digit == picked;
        IsBlank = picked == 0;
    }
}

public sealed class MockBubble : BaseViewModel
{
    private bool _on;

    public MockBubble(int digit) => Digit = digit;

    public int Digit { get; }
    public string DigitText => Digit.ToString();

    public bool IsOn
    {
        get => _on;
        set => SetProperty(ref _on, value);
    }
}

/// <summary>채점한 문항 하나.</summary>
public sealed class MockAnswerLine(MocktestQuestion q, long passageId, int myAnswer, int solveSec)
{
    public MocktestQuestion Question { get; } = q;
    public long PassageId { get; } = passageId;
    public int MyAnswer { get; } = myAnswer;
    public int SolveSec { get; } = solveSec;
    /// <summary>
    /// A blank never counts as correct, whatever AnswerNo holds.
    /// </summary>
    public bool IsCorrect => MyAnswer > 0 && MyAnswer == Question.AnswerNo;
}

public sealed class MockExamOutcome
{
    public MockExamOutcome(MocktestDayPackage day, IReadOnlyList<MockAnswerLine> lines, int score, int correct, int testSec)
    {
        Day = day;
        Lines = lines;
        Score = score;
        Correct = correct;
        TestSec = testSec;
    }

    public MocktestDayPackage Day { get; }
    public IReadOnlyList<MockAnswerLine> Lines { get; }
    public int Score { get; }
    public int Correct { get; }
    /// <summary>
    /// One line per question, so this equals the question count.
    /// </summary>
    public int Total => Lines.Count;
    public int TestSec { get; }
}

/*
 * Steps through one book's quiz a question at a time, driven by StatusKind: Ask, then Picked while
 * the answer is judged, then Right or Wrong while it shows, then the next Ask or End. Option taps
 * and blank submissions both end in JudgeAsync, which pauses, reveals, pauses again and advances.
 * Each judgement gets a fresh CancellationTokenSource in _cts, and Stop, RestartAll, Preview and
 * the next judgement cancel it, so a stale judgement stops at its next check instead of revealing
 * or advancing. After the last question FinishAll scores the quiz and hands the score to Scored.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Shared.Scoring;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 한 권의 퀴즈를 한 문제씩 푼다. 고르거나 적으면 맞았나를 보여 주고, 마지막 문제까지 가면
/// 맞은 문제 수로 점수를 내어 끝낸다.
/// </summary>
public sealed class LibraryQuizViewModel : BaseViewModel
{
    /// <summary>답을 고른 뒤 맞았나를 보여 주기까지 잠깐 머문다(900ms).</summary>
    private const int PickedPauseMs = 900;

    private readonly ISoundEffectPlayer _sounds;
    private readonly Func<Task> _nextActivity;
    private CancellationTokenSource _cts;
    private readonly Func<string, string, Task<bool>> _gradeBlank;

    /// <summary>
    /// The shelf line is just the display code when shelfHeading is empty, otherwise "heading ·
    /// code". The chained constructor sets Code to empty, so it is filled in here.
    /// </summary>
    public LibraryQuizViewModel(LibraryBookPackage book, string shelfHeading,
        ISoundEffectPlayer sounds, Func<Task> nextActivity, Action exit)
        : this(book.Quizzes, book.Book.Title,
            $"SELMELIN EXPLORER · LEVEL {book.Book.Level}",
            string.IsNullOrEmpty(shelfHeading) ? book.Book.DisplayCode : $"{shelfHeading} · {book.Book.DisplayCode}",
            LibraryCoverColors.Cover(book.Book.BookKind, book.Book.Level),
            sounds, nextActivity, exit)
    {
        Code = book.Book.DisplayCode;
    }

    public LibraryQuizViewModel(IEnumerable<LibraryQuiz> quizzes, string title, string levelText,
        string shelfLine, Brush coverFill, ISoundEffectPlayer sounds,
        Func<Task> nextActivity, Action exit, Func<string, string, Task<bool>> gradeBlank = null)
    {
        Title = title;
        Code = "";
        LevelText = levelText;
        ShelfLine = shelfLine;
        CoverFill = coverFill;

        // Questions are sorted by QuizNo and renumbered from 1, so QuizNo values 3, 7, 9 become
        // items 1, 2, 3.
        int n = 1;
        foreach (var quiz in quizzes.OrderBy(q => q.QuizNo))
            Items.Add(new LibraryQuizItem(quiz, n++, option => PickAsync(option)));

        _sounds = sounds;
        _nextActivity = nextActivity;
        _gradeBlank = gradeBlank;

        AgainCommand = new RelayCommand(RestartAll);
        NextActivityCommand = new RelayCommand(async () => { Stop(); await _nextActivity(); });
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });
        SubmitBlankCommand = new RelayCommand(() => SubmitBlankAsync());
    }

    public ObservableCollection<LibraryQuizItem> Items { get; } = new();

    public string Title { get; }
    public string Code { get; private set; }
    public string LevelText { get; }
    public string ShelfLine { get; }
    public Brush CoverFill { get; }
    public string AreaName { get; init; } = "논픽션";
    public string NextText { get; init; } = "다음 학습";
    /// <summary>머무는 시간에 곱하는 배율.</summary>
    public double PaceScale { get; init; } = 1;

    private ImageSource _picture;
    public ImageSource Picture
    {
        get => _picture;
        set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); }
    }
    public bool HasPicture => Picture is not null;

    private int _currentIndex;
    public int CurrentIndex
    {
        get => _currentIndex;
        private set { SetProperty(ref _currentIndex, value); OnPropertyChanged(nameof(Current)); OnPropertyChanged(nameof(Counter)); }
    }
    public LibraryQuizItem Current => Items.Count == 0 ? null : Items[Math.Clamp(CurrentIndex, 0, Items.Count - 1)];
    public string Counter => $"{Math.Min(CurrentIndex + 1, Items.Count)} / {Items.Count}";

    private int _rightCount;
    public int RightCount { get => _rightCount; private set => SetProperty(ref _rightCount, value); }

    private string _statusKind = KindAsk;
    public const string KindAsk = "Ask";
    public const string KindPicked = "Picked";
    public const string KindRight = "Right";
    public const string KindWrong = "Wrong";
    public const string KindEnd = "End";
    public const string KindEmpty = "Empty";
    public string StatusKind
    {
        get => _statusKind;
        private set
        {
            if (_statusKind == value) return;
            SetProperty(ref _statusKind, value);
            OnPropertyChanged(nameof(IsPicked));
            OnPropertyChanged(nameof(IsReveal));
            OnPropertyChanged(nameof(IsEnd));
            OnPropertyChanged(nameof(Verdict));
        }
    }
    public bool IsPicked => StatusKind == KindPicked;
    public bool IsReveal => StatusKind == KindRight || StatusKind == KindWrong;
    public bool IsEnd => StatusKind == KindEnd;

    /// <summary>맞았나를 보여 주는 동안 지금 문제의 판정 말을 낸다.</summary>
    public string Verdict => IsReveal && Current is { } q ? VerdictOf(q) : "";

    /// <summary>
    /// A wrong blank answer ends at "정답은" with no answer text appended, while other wrong answers
    /// append AnswerSay.
    /// </summary>
    public static string VerdictOf(LibraryQuizItem q)
    {
        if (q.IsRight) return "맞았어요!";
        return q.IsBlank ? "아쉬워요 — 정답은" : "아쉬워요 — 정답은 " + q.AnswerSay;
    }

    private int _score;
    public int Score { get => _score; private set { SetProperty(ref _score, value); OnPropertyChanged(nameof(ScoreText)); OnPropertyChanged(nameof(ScoreDash)); OnPropertyChanged(nameof(ScoreTier)); } }
    public string ScoreText => LibraryBookStartViewModel.PointText(Score);
    public string ScoreTier => LibraryReadAlongLine.TierOf(Score);
    /// <summary>활의 원호를 점수만큼 채운다.</summary>
    public DoubleCollection ScoreDash
    {
        get
        {
            // The first dash covers the score's share of the arc and the gap is longer than the
            // arc, so one filled stretch shows: Score 50 gives a dash of half ArcPath. Freeze
            // makes the collection read-only.
            const double ArcPath = 54.03539364174444;
            var d = new DoubleCollection { ArcPath * Math.Clamp(Score, 0, 100) / 100.0, ArcPath + 1 };
            d.Freeze();
            return d;
        }
    }

    public string EndLine => $"{Items.Count}문제 중 {RightCount}문제 맞혔어요";

    public ICommand AgainCommand { get; }
    public ICommand NextActivityCommand { get; }
    public ICommand ExitCommand { get; }

    public void Begin()
    {
        if (Items.Count == 0) { StatusKind = KindEmpty; return; }
        Ask(0);
    }

    private void Ask(int index)
    {
        CurrentIndex = index;
        Items[index].Chip = "Now";
        StatusKind = KindAsk;
    }

    private async Task PickAsync(LibraryQuizOption option)
    {
        // Only the first tap per question counts: after it StatusKind is Picked, so later taps
        // return here, and options from any other question are ignored.
        if (StatusKind != KindAsk || Current is not { } q || !q.Options.Contains(option)) return;
        q.Pick(option.Value);
        option.Look = KindPicked;
        foreach (var o in q.Options) if (!ReferenceEquals(o, option)) o.Look = "Faded";
        await JudgeAsync(q);
    }

    public ICommand SubmitBlankCommand { get; }
    private async Task SubmitBlankAsync()
    {
        // Only blank questions with some non-whitespace text are submitted; the trimmed text is
        // recorded as the pick and passed to the grader.
        if (StatusKind != KindAsk || Current is not { IsBlank: true } q || string.IsNullOrWhiteSpace(q.Typed)) return;
        var typed = q.Typed.Trim();
        q.Pick(typed);
        q.BlankLook = KindPicked;
        await JudgeAsync(q, async ct => q.Grade(await GradeBlankAsync(q, typed)));
    }

    /// <summary>
    /// Returns true on the first accepted answer, checking answers in order. Without an injected
    /// grader the comparison is ordinal and case-insensitive, so "Apple" matches "apple".
    /// </summary>
    private async Task<bool> GradeBlankAsync(LibraryQuizItem q, string typed)
    {
        foreach (var answer in q.Answers)
            if (_gradeBlank is not null ? await _gradeBlank(answer, typed) : string.Equals(answer, typed, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private async Task JudgeAsync(LibraryQuizItem q, Func<CancellationToken, Task> grade = null)
    {
        Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StatusKind = KindPicked;
        try
        {
            // The pause starts before grading so the two overlap: with a 900ms pause, a 300ms
            // grader shows the answer after about 900ms, and a 1200ms one after about 1200ms.
            var pause = Pace(PickedPauseMs) > 0 ? Task.Delay(Pace(PickedPauseMs), ct) : Task.CompletedTask;
            if (grade is not null) await grade(ct);
            await pause;
            // Checked again because a zero pause or a grader that ignores the token would not
            // throw on its own.
            ct.ThrowIfCancellationRequested();
            ShowAnswer(q);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Any other failure, such as the injected grader throwing, still reveals the result
            // instead of leaving the question stuck in Picked.
            AppLog.Warn("[Library] 퀴즈 흐름 오류 — 맞았나를 바로 보여 준다", ex);
            ShowAnswer(q);
        }

        try
        {
            // 맞히면 500ms, 틀리면 1500ms 머문 뒤 다음 문제로 간다.
            int hold = Pace(q.IsRight ? 500 : 1500);
            // Cancellation here, by Stop, RestartAll, Preview or a newer judgement, leaves the
            // revealed result on screen without moving on.
            if (hold > 0) await Task.Delay(hold, ct);
            ct.ThrowIfCancellationRequested();
            Next();
        }
        catch (OperationCanceledException) { }
    }

    private void ShowAnswer(LibraryQuizItem q)
    {
        q.Reveal();
        RightCount = Items.Count(i => i.Chip == KindRight);
        if (q.IsRight) { _sounds.Play(SoundEffect.Correct); StatusKind = KindRight; }
        else { _sounds.Play(SoundEffect.Wrong); StatusKind = KindWrong; }
    }

    private void Next()
    {
        if (!IsReveal) return;
        if (CurrentIndex < Items.Count - 1) Ask(CurrentIndex + 1);
        else FinishAll();
    }

    private void FinishAll()
    {
        RightCount = Items.Count(i => i.IsRight);
        // ScorePercent.Of turns the right count and the total into the score that ScoreText,
        // ScoreTier and ScoreDash read.
        Score = ScorePercent.Of(RightCount, Items.Count);
        // EndLine has no setter of its own, so it is raised here once the counts are final.
        OnPropertyChanged(nameof(EndLine));
        StatusKind = KindEnd;
        _sounds.Play(SoundEffect.Submit);
        // The save is not awaited; SaveScoreAsync logs a failure so the end screen stays as it is.
        if (Scored is not null) _ = SaveScoreAsync(Scored, Score);
    }

    /// <summary>다 풀면 점수를 넘겨 남긴다.</summary>
    public Func<int, Task> Scored { get; set; }

    public IReadOnlyList<LibraryLogRecord> LogLines() => Items.Select(i =>
    {
        var r = new LibraryLogRecord
        {
            StepCode = "QUIZ", ItemNo = i.No, ItemText = i.Question,
            MyAnswer = OptionText(i, i.Picked), Answer = OptionText(i, i.Answer),
        };
        // Unanswered items log null for both correctness and score, while answered ones log 100 or
        // 0.
        r.IsCorrect = i.Picked is null ? null : i.IsRight;
        r.Score = i.Picked is null ? null : i.IsRight ? 100 : 0;
        return r;
    }).ToList();

    /// <summary>값이 어느 보기의 것이면 그 보기의 글로 바꾸고, 아니면 값 그대로 둔다.</summary>
    private static string OptionText(LibraryQuizItem item, string value) =>
        value is null ? null : item.Options.FirstOrDefault(o => o.Value == value)?.Text ?? value;

    private static async Task SaveScoreAsync(Func<int, Task> save, int score)
    {
        try { await save(score); }
        catch (Exception ex) { AppLog.Warn("[Library] 퀴즈 점수 남기기 실패 — 결과 화면은 그대로", ex); }
    }

    /// <summary>전체 다시 풀기 — 고른 답을 모두 지우고 처음부터 푼다.</summary>
    private void RestartAll()
    {
        // Cancel comes first so a pending judgement cannot reveal or advance into the freshly
        // reset items.
        Cancel();
        foreach (var item in Items) item.Reset();
        RightCount = 0;
        Score = 0;
        Begin();
    }

    /// <summary>
    /// Scales a delay by PaceScale and rounds it: with PaceScale 0.5, 900ms becomes 450ms, and
    /// PaceScale 0 turns every pause off.
    /// </summary>
    private int Pace(int ms) => (int)Math.Round(ms * PaceScale);

    /// <summary>주어진 문제와 단계의 화면을 주어진 답으로 바로 만들어 놓는다.</summary>
    public void Preview(int index, string kind, IReadOnlyList<string> picks)
    {
        Cancel();
        foreach (var item in Items) item.Reset();
        // For End every item counts as earlier, otherwise only those before index. Each is picked
        // from picks and revealed, so picks needs those entries and, unless kind is End, one for
        // index too.
        int prior = kind == KindEnd ? Items.Count : index;
        for (int i = 0; i < prior; i++) { PreviewPick(Items[i], picks[i]); Items[i].Reveal(); }
        if (kind == KindEnd)
        {
            CurrentIndex = Items.Count - 1;
            FinishAll();
            return;
        }
        RightCount = Items.Count(i => i.Chip == KindRight);
        Ask(index);
        var q = Items[index];
        if (kind == KindAsk)
        {
            if (q.IsBlank) q.Typed = picks[index];
            return;
        }
        PreviewPick(q, picks[index]);
        if (kind == KindPicked)
        {
            foreach (var o in q.Options) o.Look = o.Value == picks[index] ? KindPicked : "Faded";
            if (q.IsBlank) q.BlankLook = KindPicked;
            StatusKind = KindPicked;
            return;
        }
        // Any kind other than Ask, Picked or End reveals the result, and whether it shows as right
        // or wrong follows from the pick, not from kind.
        ShowAnswer(q);
    }

    private static void PreviewPick(LibraryQuizItem q, string pick)
    {
        q.Pick(pick);
        if (!q.IsBlank) return;
        // Blank picks are graded here with the plain case-insensitive comparison rather than the
        // injected grader, so the preview needs no awaiting.
        q.Typed = pick;
        q.Grade(q.Answers.Any(a => string.Equals(a, pick, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Nulling the field makes a repeated Cancel a no-op; a running JudgeAsync keeps its own token
    /// copy.
    /// </summary>
    private void Cancel() { _cts?.Cancel(); _cts = null; }
    public void Stop() => Cancel();
}

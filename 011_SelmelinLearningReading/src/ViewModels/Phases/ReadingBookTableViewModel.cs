/*
 * Sets out yesterday's and today's book side by side. The constructor passes both states, in that
 * order, to IntroUnitRule, which picks whose turn it is and whether today's book can start or is
 * locked by order. These results are written into each book through Place. Yesterday's book can
 * always be opened and is never locked by order. ReadingTableBook holds the display data and
 * derives its caption, button text, low-score flag and cover width from its state, score and
 * image. Its turn and lock values stay false until Place runs, and Place raises no change notice,
 * so it must run before the view binds.
 */
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

/// <summary>Book table — yesterday's book and today's book side by side.</summary>
public sealed class ReadingBookTableViewModel : BaseViewModel
{
    public const string HeadCarry = "어제 하다 만 책이 있어요 — 먼저 마치고 오늘 책을 펼쳐요";
    public const string HeadCarryDone = "어제 책을 마쳤어요 — 이제 오늘 책이에요";
    public const string HeadAllDone = "어제 책 · 오늘 책을 모두 마쳤어요";
    public const string LockedText = "어제 책을 마치면 열려요";

    public ReadingBookTableViewModel(
        string headerText,
        ReadingTableBook yesterday,
        ReadingTableBook today,
        Func<Task> exit
    )
    {
        HeaderText = headerText;
        Yesterday = yesterday;
        Today = today;

        // Index 0 must be yesterday and index 1 today, because turn is compared against those
        // values and today's checks ask about index 1.
        var ys = new[] { yesterday.State, today.State };
        var turn = IntroUnitRule.TurnIndex(ys);
        yesterday.Place(turn == 0, canOpen: true, lockedByOrder: false);
        today.Place(
            turn == 1,
            IntroUnitRule.CanStart(ys, 1),
            IntroUnitRule.IsOrderLocked(ys, 1)
        );

        // Unfinished yesterday wins whatever today's state is; both books must be finished for the
        // all-done line.
        HeadText = !yesterday.IsFinished ? HeadCarry
            : today.IsFinished ? HeadAllDone
            : HeadCarryDone;

        ExitCommand = new RelayCommand(exit);
    }

    public string HeaderText { get; }
    public string HeadText { get; }
    public ReadingTableBook Yesterday { get; }
    public ReadingTableBook Today { get; }
    public ICommand ExitCommand { get; }
}

/// <summary>One book on the table — title, state, score.</summary>
public sealed class ReadingTableBook
{
    public ReadingTableBook(
        bool isYesterday,
        string title,
        int chapterNo,
        int level,
        Brush coverFill,
        IntroUnitState state,
        int doneCount,
        int openCount,
        int? score,
        Func<Task> open
    )
    {
        IsYesterday = isYesterday;
        Title = title;
        ChapterText = $"CHAPTER {chapterNo}";
        LevelText = $"LEVEL {level}";
        CoverFill = coverFill;
        State = state;
        DoneCount = doneCount;
        OpenCount = openCount;
        Score = score;
        // A book that cannot be opened ignores the click.
        OpenCommand = new RelayCommand(() => CanOpen ? open() : Task.CompletedTask);
    }

    public bool IsYesterday { get; }
    public string Title { get; }
    public string ChapterText { get; }
    public string LevelText { get; }
    public Brush CoverFill { get; }
    public IntroUnitState State { get; }
    public int DoneCount { get; }
    public int OpenCount { get; }
    public int? Score { get; }

    public ImageSource? BookCover { get; init; }

    /// <summary>The height is fixed first and the width follows.</summary>
    public const double CoverHeight = 690d;

    /// <summary>Width used when there is no cover image, or one that is still loading.</summary>
    public const double PlainWidth = 540d;

    /// <summary>
    /// The width keeps the image's own ratio at the fixed height and is rounded, then clamped to
    /// 400–640: a 300×450 image gives 690×300/450 = 460, a square image gives 690 and is cut to
    /// 640, and a missing image or one with zero size gives PlainWidth.
    /// </summary>
    public double CoverWidth => WidthOf(BookCover);

    /// <summary>The cover's width for the fixed height — taken from its own ratio and kept within a bounded range.</summary>
    public static double WidthOf(ImageSource? cover) =>
        cover is { Width: > 0, Height: > 0 }
            ? Math.Clamp(Math.Round(CoverHeight * cover.Width / cover.Height), 400d, 640d)
            : PlainWidth;
    public bool HasBookCover => BookCover is not null;
    public ImageSource? Picture { get; init; }

    /// <summary>
    /// Done and Complete both count as finished for the caption, the button text and the low-score
    /// flag.
    /// </summary>
    public bool IsFinished => State is IntroUnitState.Done or IntroUnitState.Complete;
    public bool IsTurn { get; private set; }
    public bool CanOpen { get; private set; }
    public bool IsOrderLocked { get; private set; }

    /// <summary>
    /// The done-out-of-open count appears only for yesterday's unfinished book.
    /// </summary>
    public string Caption =>
        IsYesterday
            ? IsFinished
                ? $"어제 책 · 마쳤어요"
                : $"어제 하다 만 책 · {DoneCount} / {OpenCount} 마침"
            : IsFinished
                ? "오늘 책 · 마쳤어요"
                : "오늘 책";

    /// <summary>
    /// An unfinished book shows the lock text when blocked by order and the rule's text otherwise;
    /// a finished book shows its formatted score, or a plain finished label when it has no score.
    /// </summary>
    public string ButtonText =>
        !IsFinished
            ? IsOrderLocked
                ? ReadingBookTableViewModel.LockedText
                : IntroUnitRule.ButtonText(State)
            : Score is { } s
                ? BookStepState.ScoreText(s)
                : "마침";

    /// <summary>
    /// For example a finished score of 79 is low, while 80 or a missing score is not.
    /// </summary>
    public bool IsLow => IsFinished && Score is { } s && s < 80;
    public ICommand OpenCommand { get; }

    /// <summary>
    /// Sets the turn and access values worked out from both books together, since one book alone
    /// cannot know them.
    /// </summary>
    internal void Place(bool isTurn, bool canOpen, bool lockedByOrder)
    {
        IsTurn = isTurn;
        CanOpen = canOpen;
        IsOrderLocked = lockedByOrder;
    }
}

/*
 * Builds the intro screen for one reading unit: the constructor copies unit and sentence text,
 * turns per-step open flags, the stored result row and the unit state into six step tiles, and
 * binds each tile to a command that calls startStep with that tile's index. The suggested next
 * tile is the first step that is open and not done, and none is suggested once the unit is Done or
 * Complete. Cover and picture images are set after construction and raise their Has flags. With no
 * chapter callback, the back button reuses the exit command. ScoresOf and NextOf are public
 * statics, so other code can derive the same values.
 */
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Kit.Levels;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public sealed partial class ReadingBookIntroViewModel : BaseViewModel
{
    /// <summary>
    /// These indexes address the open, done and score arrays and are the values passed to
    /// startStep, so open, StepNames and StepHints must each hold at least StepCount entries.
    /// </summary>
    public const int StepWord = 0,
        StepRead = 1,
        StepTranslate = 2,
        StepListen = 3,
        StepQuiz = 4,
        StepSyntax = 5,
        StepCount = 6;

    /// <summary>Work table의 이름을 빌린다 — 단계 순서가 같으니 이름도 같아야 맞다.</summary>
    public static readonly string[] StepNames =
        [.. LibraryChapterSteps.Names, ModuleCatalog.Label("SYNTAX")];

    private static readonly string[] StepHints =
        [.. LibraryChapterSteps.Hints, "문장을 덩어리로 끊어 읽어요."];

    private ImageSource? _picture;
    private ImageSource? _bookCover;

    public IReadOnlyList<ReadingBookStep> Steps { get; }
    public string HeaderText { get; }
    public string Title { get; }
    public string UnitText { get; }
    public string CourseText { get; }
    public string LevelText { get; }
    public Brush CoverFill { get; }
    public string FirstSentence { get; }
    public string FirstSentenceKor { get; }
    public bool HasFirstSentence => FirstSentence.Length > 0;

    public ImageSource? Picture
    {
        get => _picture;
        set
        {
            // The Has flag is raised on every set, even when SetProperty finds the value
            // unchanged, so bound visibility follows the image.
            SetProperty(ref _picture, value);
            OnPropertyChanged(nameof(HasPicture));
        }
    }

    public bool HasPicture => Picture is not null;

    public ImageSource? BookCover
    {
        get => _bookCover;
        set
        {
            SetProperty(ref _bookCover, value);
            OnPropertyChanged(nameof(HasBookCover));
        }
    }

    public bool HasBookCover => BookCover is not null;
    public bool PlayOpening { get; }
    public IntroUnitState State { get; }
    public int DoneCount { get; }
    public int OpenCount { get; }
    public string DoneCountText => $"{DoneCount} / {OpenCount} 마침";
    /// <summary>
    /// Restudy is shown in both finished states but enabled only in Done, matching the guard in
    /// RestudyCommand.
    /// </summary>
    public bool ShowRestudy => State is IntroUnitState.Done or IntroUnitState.Complete;
    public bool CanRestudy => State == IntroUnitState.Done;
    public string RestudyText => IntroUnitRule.ButtonText(State);

    public string FootText =>
        State switch
        {
            IntroUnitState.Done => "오늘 학습을 마쳤어요 — 다시 하려면 재학습",
            IntroUnitState.Complete => "오늘 학습을 모두 마쳤어요",
            _ => "원하는 활동부터 — 모두 마치면 오늘 학습이 끝나요",
        };

    public ICommand RestudyCommand { get; }
    public ICommand ExitCommand { get; }

    /// <summary>챕터 버튼이 있는지 — 없으면 이 버튼도 학습종료다.</summary>
    public bool HasChapters { get; }

    /// <summary>빈책 버튼 이름 — 챕터를 고르는 버튼과 뜻이 다르니 갈라 쓴다.</summary>
    public string BackText { get; }

    /// <summary>빈책 버튼 명령 — 챕터까지 돌아가거나 그대로 종료한다.</summary>
    public ICommand BackCommand { get; }

    public ReadingBookIntroViewModel(
        ReadingUnit unit,
        string courseText,
        string headerText,
        int level,
        ReadingSentence? first,
        bool[] open,
        ReadingResult? row,
        IntroUnitState state,
        Func<int, Task> startStep,
        Func<Task> restudy,
        Func<Task> exit,
        bool playOpening,
        Func<Task>? backToChapters = null
    )
    {
        HeaderText = headerText;
        Title = unit.UnitTitle;
        UnitText = $"Unit {unit.UnitNo}";
        CourseText = courseText;
        LevelText = $"LEVEL {level}";
        CoverFill = OpenBookFrame.ToneOf(LevelColors.Cover(level));
        // Wraps the English text in curly quotes; with no sentence the empty string makes
        // HasFirstSentence false, while an empty EngText still yields two quote marks and counts
        // as present.
        FirstSentence = first is null ? "" : "“" + first.EngText + "”";
        FirstSentenceKor = first?.KorText ?? "";
        State = state;
        PlayOpening = playOpening;

        var done = DoneOf(row);
        var scores = ScoresOf(row);
        // -1 matches no index, so a finished unit marks no tile as next; for example open
        // [T,T,F,T,T,T] with done [T,F,F,F,F,F] gives 1.
        var next = state is IntroUnitState.Done or IntroUnitState.Complete ? -1 : NextOf(open, done);

        var steps = new List<ReadingBookStep>();
        for (var i = 0; i < StepCount; i++)
        {
            // A copy is needed because the loop variable is shared across iterations; capturing i
            // would make every tile call startStep(6).
            var no = i;
            // In Complete, a tile counts as open only if its step is also done, so open but
            // unfinished steps stay closed.
            var st = BookStepState.Of(
                open[i] && (state != IntroUnitState.Complete || done[i]),
                done[i],
                scores[i],
                i == next,
                false
            );
            steps.Add(
                new ReadingBookStep(i + 1, StepNames[i], StepHints[i], st, new RelayCommand(() => startStep(no)))
            );
        }
        Steps = steps;

        // Counts only steps that are both open and done, while OpenCount counts every true flag,
        // so the footer reads done out of open.
        DoneCount = Enumerable.Range(0, StepCount).Count(i => open[i] && done[i]);
        OpenCount = open.Count(o => o);

        // In any other state the command completes at once without calling restudy.
        RestudyCommand = new RelayCommand(() =>
            State == IntroUnitState.Done ? restudy() : Task.CompletedTask
        );
        ExitCommand = new RelayCommand(exit);

        HasChapters = backToChapters is not null;
        BackText = HasChapters ? "←  챕터 고르기" : "✕  학습종료";
        BackCommand = backToChapters is not null ? new RelayCommand(backToChapters) : ExitCommand;
    }

    /// <summary>
    /// The read step, index 1, has no score slot and is always null, and every entry is null when
    /// there is no row.
    /// </summary>
    public static int?[] ScoresOf(ReadingResult? row) =>
        [row?.Step1Score, null, row?.Step3Score, row?.Step4Score, row?.Step5Score, row?.Step6Score];

    /// <summary>
    /// Scans in step order and returns the first open step not yet done, or -1 when every open step
    /// is done or none is open.
    /// </summary>
    public static int NextOf(bool[] open, bool[] done)
    {
        for (var i = 0; i < StepCount; i++)
            if (open[i] && !done[i])
                return i;
        return -1;
    }

    /// <summary>Judges whether every opened step is done.</summary>
    public static bool IsAllDone(bool[] open, bool[] done) => open.Any(o => o) && NextOf(open, done) < 0;
}

/// <summary>
/// No is one-based (index + 1) and is used for display, while Command already carries the
/// zero-based index.
/// </summary>
public sealed record ReadingBookStep(
    int No,
    string Name,
    string Hint,
    BookStepState State,
    ICommand Command
);

/*
 * Builds the chapter contents page for one story. Chapters are ordered by story unit number,
 * falling back to unit number, and each is marked done from the student records. Chapters unlock
 * in sequence: the first is always open, and each later one opens once the one before it is done.
 * The first open chapter that is not done becomes the current one. Each chapter becomes a row with
 * a state, a hint and an open command. OpenOf, NextOf and HintOf are pure static helpers, and
 * Picture is assigned from outside after construction.
 */
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Library.Services;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed record LibraryStoryChapterRow(
      int No
    , string Name
    , string Hint
    , BookStepState State
    , ICommand? Command
);

public sealed class LibraryStoryContentsViewModel : BaseViewModel
{
    public LibraryStoryContentsViewModel(
          ReadingStory story
        , ReadingBook book
        , IReadOnlyList<ReadingUnit> chapters
        , LibraryStudentRecords? records
        , Func<ReadingUnit, Task> openChapter
        , Action exit)
    {
        Story = story;
        Book = book;

        var ordered = chapters.OrderBy(c => c.StoryUnitNo ?? c.UnitNo).ToList();
        // A missing records object, or a missing record for a unit, counts as not done.
        var done = ordered.Select(c => records?.Of(c.UnitId)?.IsCompleted ?? false).ToArray();
        // For example, done [true, false, false] gives open [true, true, false] and current 1.
        // Openness depends only on the previous chapter, so done [false, true] gives open [true,
        // false].
        var open = OpenOf(done);
        // NextOf returns -1 when every open chapter is done, so no row is marked current.
        var current = NextOf(open, done);

        var rows = new List<LibraryStoryChapterRow>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var unit = ordered[i];
            // These are copied into loop-body locals because the loop variable i is shared by
            // every iteration's closure, while these locals are separate for each row's command.
            var isOpen = open[i];

            var record = records?.Of(unit.UnitId);
            var scores = record?.Steps.Where(s => s.BestScore != null)
                                      .Select(s => s.BestScore!.Value)
                                      .ToList();
            // Score is null when there is no record or no step has a best score.
            int? score = scores is { Count: > 0 } ? ScorePercent.AverageOf(scores) : null;
            var state = BookStepState.Of(isOpen, done[i], score, i == current);

            // Numbering follows the sorted position, not the units' own numbers.
            rows.Add(new LibraryStoryChapterRow(i + 1, $"Chapter {i + 1}", HintOf(unit), state,
                new RelayCommand(() => isOpen ? openChapter(unit) : Task.CompletedTask)));
        }

        Chapters = rows;
        TotalCount = ordered.Count;
        DoneCount = done.Count(d => d);
        ExitCommand = new RelayCommand(exit);
    }

    public static bool[] OpenOf(IReadOnlyList<bool> done)
    {
        var open = new bool[done.Count];
        for (var i = 0; i < done.Count; i++)
            open[i] = i == 0 || done[i - 1];
        return open;
    }

    /// <summary>
    /// The done list is indexed by the same positions, so it must be at least as long as the open
    /// list.
    /// </summary>
    public static int NextOf(IReadOnlyList<bool> open, IReadOnlyList<bool> done)
    {
        for (var i = 0; i < open.Count; i++)
            if (open[i] && !done[i]) return i;
        return -1;
    }

    public static string HintOf(ReadingUnit unit)
    {
        // For example, " The Fox " with 12 sentences gives "The Fox" and "12문장" joined by " · ".
        // With 0 sentences it gives "The Fox", and an empty title with 0 sentences gives "".
        var title = unit.UnitTitle.Trim();
        var count = unit.TotalSentences > 0 ? $"{unit.TotalSentences}문장" : "";
        return string.Join(" · ", new[] { title, count }.Where(s => s.Length > 0));
    }

    public ReadingStory Story { get; }
    public ReadingBook Book { get; }

    public string Title => Story.Title;
    public string TitleKor => Story.TitleKor;
    public string LevelText => $"LEVEL {Book.Level}";
    public string LexileText => Book.LexileText;
    public bool HasLexile => LexileText.Length > 0;
    /// <summary>
    /// The kind is always FICTION here rather than being read from the book.
    /// </summary>
    public Brush CoverFill => LibraryCoverColors.Cover("FICTION", Book.Level);
    public string KindLabel => LibraryCoverColors.KindLabel("FICTION");

    public IReadOnlyList<LibraryStoryChapterRow> Chapters { get; }
    public int TotalCount { get; }
    public int DoneCount { get; }
    public string DoneCountText => $"{DoneCount} / {TotalCount} 완료";
    public string ChapterCountText => $"{TotalCount}챕터";
    /// <summary>
    /// With zero chapters this is false, so the sequential-reading footer is shown.
    /// </summary>
    public bool IsAllDone => TotalCount > 0 && DoneCount >= TotalCount;
    public string FootText => IsAllDone
        ? "모든 챕터를 마쳤어요 — 다시 읽어도 좋아요"
        : "Chapter 1 부터 차례대로 — 앞 챕터를 마치면 다음이 열려요";

    private ImageSource? _picture;
    public ImageSource? Picture
    {
        get => _picture;
        set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); }
    }
    public bool HasPicture => Picture != null;

    public ICommand ExitCommand { get; }
}

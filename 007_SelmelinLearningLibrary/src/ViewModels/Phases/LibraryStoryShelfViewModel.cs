/*
 * Builds a shelf of story cards, grouped by book level, from lists of books and stories. It keeps
 * only active stories and the active fiction books that have at least one of them. The constructor
 * then creates the level tabs and selects a starting level. Each time a level is selected, the
 * rows are rebuilt with that level's story cards, seven per row, and each card shows the student's
 * chapter progress from the records.
 */
using System.Collections.Generic;
using System.Linq;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;

namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed class LibraryStoryShelfViewModel : LibraryShelfBase
{
    public const string HeadingEnText = "Selmelin Tales";
    public const string HeadingKoText = "명작 동화를 영어로 읽는 책";
    public override string AreaName => "동화책";
    public override string HeadingEn => HeadingEnText;
    public override string HeadingKo => HeadingKoText;
    /// <summary>
    /// Counts only active stories that belong to a kept book; for example, kept books with 3 and 4
    /// stories give 7.
    /// </summary>
    public int StoryCount => _books.Sum(b => _stories.Count(s => s.BookId == b.BookId));

    public const int StoriesPerShelf = 7;

    private int _level;
    private readonly LibraryStudentRecords _records;
    private readonly List<ReadingBook> _books = new();
    private readonly List<ReadingStory> _stories = new();

    public LibraryStoryShelfViewModel(
        IReadOnlyList<ReadingBook> books,
        IReadOnlyList<ReadingStory> stories,
        System.Action exit,
        System.Func<string, System.Threading.Tasks.Task<System.Windows.Media.ImageSource>>? loadImage = null,
        int? myLevel = null,
        System.Func<int, System.Threading.Tasks.Task, System.Threading.Tasks.Task<bool>>? openStory = null,
        LibraryStudentRecords? records = null)
        : base(openStory, exit, loadImage, myLevel)
    {
        _records = records ?? new LibraryStudentRecords();
        // With a null list, no levels or rows are built and only the message is set.
        if (books is null || stories is null) { Message = MessageNotLoaded; return; }
        _stories.AddRange(stories.Where(s => s.IsActive == 1));
        var withStories = _stories.Select(s => s.BookId).ToHashSet();
        // Books without an active story are dropped here, so no level tab can open onto an empty
        // shelf.
        _books.AddRange(books.Where(b => b.IsActive == 1 && b.IsFiction && withStories.Contains(b.BookId)));
        if (_books.Count == 0) { Message = MessageEmpty; return; }
        var lvls = _books.Select(b => b.Level).ToHashSet();
        BuildLevels(lvls, SelectLevel);
        // A given myLevel is used as is; if no kept book has that level, the shelf gets no cards.
        SelectLevel(myLevel ?? lvls.Min());
    }

    private void SelectLevel(int level)
    {
        _level = level;
        foreach (var l in Levels) l.IsSelected = l.Level == level;
        Rows.Clear();
        var locked = IsLockedLevel(level);
        // Books are ordered by BookNo and then BookId, and stories by StoryNo, so each book's
        // stories stay together; a book's run can still wrap onto the next row. For example, 10
        // cards make rows of 7 and 3.
        var cards = _books.Where(b => b.Level == _level).OrderBy(b => b.BookNo).ThenBy(b => b.BookId)
            .SelectMany(book => _stories.Where(s => s.BookId == book.BookId).OrderBy(s => s.StoryNo).Select(s => StoryCard(s, book, locked)))
            .ToList();
        for (var i = 0; i < cards.Count; i += StoriesPerShelf)
            Rows.Add(new LibraryShelfRow("", cards.Skip(i).Take(StoriesPerShelf).ToList(), "편"));
        PadRows();
    }

    private LibraryBookCardItem StoryCard(ReadingStory s, ReadingBook book, bool locked)
    {
        // Done chapters are capped at the unit count, and a story with zero units is never marked
        // done.
        var done = System.Math.Min(_records.DoneChaptersOf(s.StoryId), s.UnitCount);
        return new LibraryBookCardItem(LibraryCoverCard.Of(s, book), () => OpenAsync(s.StoryId), LoadImage)
        {
            IsLocked = locked,
            ChaptersDone = done,
            ChaptersTotal = s.UnitCount,
            IsDone = s.UnitCount > 0 && done >= s.UnitCount
        };
    }
}

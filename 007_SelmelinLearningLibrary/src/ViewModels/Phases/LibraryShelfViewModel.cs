/*
 * Builds the nonfiction shelf from one LibraryShelfList. The constructor makes level chips from
 * the distinct book levels and one genre sign per branch, then selects a starting level. Choosing
 * a level relights the genre signs and may move the selected branch, while choosing a genre only
 * sets the branch. Both paths end in RebuildRows, which refills Rows from the current _level and
 * _branchId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 책장 — 논픽션. 도서관 빈 벽에 레벨 손잡이만, 왼쪽 단에 주제 표지가 줄을 잇고
/// 선택한 주제의 책 줄이 펼쳐진다.
/// </summary>
public sealed class LibraryShelfViewModel : LibraryShelfBase
{
    public const string PickedShelfName = "선생님이 고른 책";

    private readonly LibraryShelfList? _list;
    private readonly LibraryStudentRecords _records;
    private int _level;
    private int? _branchId;

    public LibraryShelfViewModel(LibraryShelfList? list, Func<int, Task, Task<bool>> openBook,
        Action exit, Func<string, Task<ImageSource?>>? loadImage = null, int? myLevel = null,
        LibraryStudentRecords? records = null) : base(openBook, exit, loadImage, myLevel)
    {
        _list = list;
        _records = records ?? new LibraryStudentRecords();
        // With no list or no books, only a message is set, and no chips, signs or level selection
        // are made.
        if (list is null) { Message = MessageNotLoaded; return; }
        if (list.Books.Count == 0) { Message = MessageEmpty; return; }

        // Duplicate levels collapse, so books at levels 2, 2 and 3 give chips for 2 and 3 only.
        var levels = list.Books.Select(b => b.Level).ToHashSet();
        BuildLevels(levels, SelectLevel);
        foreach (var b in list.Branches.OrderBy(b => b.SortOrder).ThenBy(b => b.BranchId))
            Genres.Add(new LibraryGenreSign(b, SelectGenre));
        // Without myLevel the lowest present level is used, so levels {3, 1, 2} start at 1. A
        // given myLevel is used even if no book has it; then no genre lights and no shelf row
        // appears.
        var myLevel2 = myLevel ?? levels.Min();
        SelectLevel(myLevel2);
    }

    public override string AreaName => "논픽션";
    public override string HeadingEn => "Selmelin Explorer";
    public override string HeadingKo => "실제 사실을 다룬 영어 비문학 책";

    public int BookCount => _list?.Books.Count ?? 0;

    /// <summary>레벨을 고르면 그 레벨에 책이 있는 주제만 불이 들어온다.</summary>
    private void SelectLevel(int level)
    {
        _level = level;
        foreach (var chip in Levels) chip.IsSelected = chip.Level == level;
        foreach (var g in Genres)
        {
            // Books whose shelf is not in the list get a null branch and light no genre.
            g.HasBooks = BooksIn(level).Any(b => BranchOf(b.ShelfId) == g.BranchId);
        }
        // The current branch is kept only if it still has books at the new level. Otherwise the
        // first lit sign in sort order is chosen, or null if none is lit.
        if (_branchId is null || !Genres.Any(g => g.BranchId == _branchId && g.HasBooks))
            _branchId = Genres.FirstOrDefault(g => g.HasBooks)?.BranchId;
        RebuildRows();
    }

    private void SelectGenre(int branchId)
    {
        _branchId = branchId;
        RebuildRows();
    }

    private void RebuildRows()
    {
        foreach (var g in Genres) g.IsSelected = g.BranchId == _branchId;
        Rows. Clear();
        if (_list is null) return;

        // 내가 (또는 선생님이) 정해 둔 책 — 줄의 첫머리, "선생님이 고른 책"이라는 책갈피
        var picked = _records.AssignedBookIds
            .Select(id => _list.Books.FirstOrDefault(b => b.BookId == id))
            .Where(b => b is not null)
            .Select(b => Card(b!, _list.Shelves.FirstOrDefault(s => s.ShelfId == b!.ShelfId), true))
            .ToList();
        // The picked row keeps the order of AssignedBookIds and drops ids not found in the list.
        // It ignores the selected level and branch, so a picked book can also appear in its shelf
        // row.
        if (picked.Count > 0) Rows.Add(new LibraryShelfRow(PickedShelfName, picked));

        foreach (var shelf in _list.Shelves.Where(s => s.BranchId == _branchId)
                     .OrderBy(s => s.SortOrder).ThenBy(s => s.ShelfId))
        {
            // OrderByDescending is stable, so picked books move to the front and the rest keep
            // their list order.
            var books = BooksIn(_level).Where(b => b.ShelfId == shelf.ShelfId)
                .Select(b => Card(b, shelf, _records.AssignedBookIds.Contains(b.BookId)))
                .OrderByDescending(b => b.IsPicked).ToList();
            // 주제는 있는데 이 레벨의 책이 없으면 줄을 내지 않는다
            if (books.Count > 0) Rows.Add(new LibraryShelfRow(shelf.ShelfName, books));
        }
        PadRows();
    }

    private LibraryBookCardItem Card(LibraryBookCard b, LibraryShelf? shelf, bool picked) => new(
        LibraryCoverCard.Of(b, shelf),
        () => OpenAsync(b.BookId),
        LoadImage,
        record: _records.Of(b.BookId))
    {
        // 고른 책은 레벨을 넘겨도 잠기지 않는다
        IsPicked = picked,
        IsLocked = !picked && IsLockedLevel(b.Level),
    };

    private IEnumerable<LibraryBookCard> BooksIn(int level) =>
        _list?.Books.Where(b => b.Level == level) ?? Enumerable.Empty<LibraryBookCard>();

    /// <summary>
    /// The first shelf with a matching id wins, and an unknown id gives null.
    /// </summary>
    private int? BranchOf(int shelfId) =>
        _list?.Shelves.FirstOrDefault(s => s.ShelfId == shelfId)?.BranchId;
}

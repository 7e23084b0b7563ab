/*
 * Shapes for shelf listings: a package of branches and shelves, as read by
 * LibraryPackageJson.ReadShelves, and a list that adds lightweight book cards with sentence counts
 * for display.
 */
using System.Collections.Generic;

namespace Selmelin.WPF.Common.Models.Content.Library;

public class LibraryShelfPackage
{
    public List<LibraryBranch> Branches { get; set; } = new();
    public List<LibraryShelf> Shelves { get; set; } = new();
}

public class LibraryShelfList
{
    public List<LibraryBranch> Branches { get; set; } = new();
    public List<LibraryShelf> Shelves { get; set; } = new();
    public List<LibraryBookCard> Books { get; set; } = new();
}

public class LibraryBookCard
{
    public const int MaxLevel = 10;

    public int BookId { get; set; }
    public int Rev { get; set; }
    public int Level { get; set; }
    public int ShelfId { get; set; }
    public string Form { get; set; } = "";

    public string BookKind { get; set; } = "NONFICTION";
    public string Title { get; set; } = "";
    public string TitleKor { get; set; } = "";
    public string? ImageUrl { get; set; }

    public int SentenceCount { get; set; }

    /// <summary>
    /// Same EX- format as LibraryBook.DisplayCode, e.g. id 7 shows as EX-0007.
    /// </summary>
    public string DisplayCode => $"EX-{BookId:0000}";
}

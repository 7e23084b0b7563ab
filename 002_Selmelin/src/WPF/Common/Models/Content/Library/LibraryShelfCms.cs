/*
 * Branch and shelf definitions that organize the library. Shelves link to a branch by BranchId,
 * and both carry a SortOrder, a name and an optional English name.
 */
using System.Text.Json.Serialization;

namespace Selmelin.WPF.Common.Models.Content.Library;

public class LibraryBranch
{
    public int BranchId { get; set; }
    public string? BranchNameEn { get; set; }
    public string BranchName { get; set; } = "";
    public int SortOrder { get; set; }
}

public class LibraryShelf
{
    public int ShelfId { get; set; }
    public int BranchId { get; set; }
    public string? ShelfNameEn { get; set; }
    public string ShelfName { get; set; } = "";
    public int SortOrder { get; set; }

    /// <summary>
    /// New shelves start at Rev 1 and active (IsActive 1).
    /// </summary>
    public int Rev { get; set; } = 1;

    public int IsActive { get; set; } = 1;
    public string? DefaultImageUrl { get; set; }
}

/*
 * Describes one reading book and derives its display text and flags from the raw fields.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingBook
{
    public const string KindFiction = "FICTION";
    public const string KindNonfiction = "NONFICTION";

    public int BookId { get; set; }
    public int Level { get; set; }
    public int BookNo { get; set; }
    public string Title { get; set; } = "";
    public string? TitleKor { get; set; } = "";
    public string Kind { get; set; } = KindFiction;
    public int RoadmapOk { get; set; } = 1;
    public int TotalUnits { get; set; }
    public int? Lexile { get; set; }
    public string? CoverUrl { get; set; }
    public int IsActive { get; set; } = 1;

    /// <summary>
    /// Appends L to the Lexile number, so 650 becomes "650L". A null Lexile gives an empty string.
    /// </summary>
    public string LexileText => Lexile is { } v ? $"{v}L" : "";
    public bool IsFiction => Kind == KindFiction;
    /// <summary>
    /// Only the exact value 1 allows slotting, and 0 or any other number blocks it.
    /// </summary>
    public bool CanSlot => RoadmapOk == 1;

    /// <summary>
    /// Any Kind other than FICTION, including an empty or unknown value, gets the nonfiction label.
    /// </summary>
    public string KindLabel => IsFiction ? "동화책" : "논픽션";
    public string ShortLabel => $"{KindLabel} {BookNo}권";
}

/*
 * Holds one unit of a reading book with its media links and sentence count.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingUnit
{
    public int UnitId { get; set; }
    public int BookId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    public string? PdfUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? AudioUrl { get; set; }
    public int TotalSentences { get; set; }
    /// <summary>
    /// StoryId and StoryUnitNo are nullable, so a unit does not have to belong to a story.
    /// </summary>
    public int? StoryId { get; set; }
    public int? StoryUnitNo { get; set; }
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}

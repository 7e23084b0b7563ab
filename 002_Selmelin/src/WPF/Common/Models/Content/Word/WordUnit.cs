/*
 * Holds one word unit's id, course, unit number, order number and title.
 */
namespace Selmelin.WPF.Common.Models.Content.Word;

public class WordUnit
{
    public int UnitId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    public int OrderNo { get; set; }
    public string UnitTitle { get; set; } = "";
}

/*
 * Plain property holder for one phonics course: its id, level, title, book order and unit count.
 */
namespace Selmelin.WPF.Common.Models.Content.Phonics;

public class PhonicsCourse
{
    public long CourseId { get; set; }
    public int Level { get; set; }
    public string CourseTitle { get; set; } = string.Empty;
    public int BookOrder { get; set; }
    public int TotalUnits { get; set; }
}

/*
 * Holds a voca-phonics course's id, level, title and unit count.
 */
namespace Selmelin.WPF.Common.Models.Content.VocaPhonics;

public class VocaPhonicsCourse
{
    public long CourseId { get; set; }
    public int Level { get; set; }
    public string CourseTitle { get; set; } = string.Empty;
    public int TotalUnits { get; set; }
}

/*
 * Holds one writing unit of a course with its title, optional video, image and description, and
 * its tag code.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingUnit
{
    public int UnitId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    public string? VideoUrl { get; set; }
    public string? Img { get; set; }
    public string? Description { get; set; }
    public string TagCode { get; set; } = "";  // R001, NEL001, Q001, ...
    /// <summary>
    /// Has no default, so a new instance starts at 0.
    /// </summary>
    public int IsActive { get; set; }
    public string CreatedDt { get; set; } = "";
}

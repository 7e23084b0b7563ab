/*
 * Holds one course as an integer id, a course number and a title that starts empty rather than
 * null.
 */
namespace Selmelin.Content;

public class WorksheetWordCourse
{
    public int CourseId { get; set; }   // COURSE_ID
    public int Course { get; set; }     // COURSE
    public string CourseTitle { get; set; } = "";     // COURSE_TITLE
}

/*
 * Holds one unit: CourseId ties it to a course, UnitNo gives its number, and the title starts
 * empty rather than null.
 */
namespace Selmelin.Content;

public class WorksheetWordUnit
{
    public int UnitId { get; set; }      // UNIT_ID
    public int CourseId { get; set; }    // COURSE
    public int UnitNo { get; set; }      // UNIT
    public string UnitTitle { get; set; } = "";   // UNIT_TITLE
    /// <summary>
    /// WordCount is set by the caller and is not counted from any list here.
    /// </summary>
    public int WordCount { get; set; }      // WORD_COUNT
}

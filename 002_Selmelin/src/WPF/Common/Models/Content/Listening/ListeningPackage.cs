/*
 * Listening content records: units grouped under a course with a number and title, and questions
 * identified by a long id, tied to an exam and list, with the correct answer number.
 */
namespace Selmelin.WPF.Common.Models.Content.Listening;

public class ListeningUnit
{
    public int UnitId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CreatedDt { get; set; } = string.Empty;
    public int IsActive { get; set; } = 1;
}

public class ListeningQuestion
{
    public long QuestionId { get; set; }
    public int ExamId { get; set; }
    public int ListId { get; set; }
    public int QueNo { get; set; }
    public int AnswerNo { get; set; }
    public string Direction { get; set; } = "";
}

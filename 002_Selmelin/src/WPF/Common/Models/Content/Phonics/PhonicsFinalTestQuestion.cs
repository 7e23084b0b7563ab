/*
 * Holds one final-test question of a phonics course. IsSpeak is the only computed member, and it
 * derives from QuestionType.
 */
namespace Selmelin.WPF.Common.Models.Content.Phonics;

public class PhonicsFinalTestQuestion
{
    public long FinalTestId { get; set; }
    public long CourseId { get; set; }
    public int QuestionNo { get; set; }
    public string QuestionType { get; set; } = string.Empty; // mcq / cloze / speak / listen
    public string Question { get; set; } = string.Empty;
    public string? Answer { get; set; }
    public string? WordMask { get; set; }
    public string? Choices { get; set; }
    public string? SoundFile { get; set; }
    public int IsActive { get; set; }
    /// <summary>
    /// Uses an exact, case-sensitive comparison, so "Speak" or " speak" yields false.
    /// </summary>
    public bool IsSpeak => QuestionType == "speak";
}

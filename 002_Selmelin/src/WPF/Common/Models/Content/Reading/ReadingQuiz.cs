/*
 * Holds one quiz question of a reading unit, with the answer text and four nullable choices.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingQuiz
{
    public int QuizId { get; set; }
    public int UnitId { get; set; }
    public int QueNo { get; set; }
    public string QuizType { get; set; } = "";  // WORD / SENTENCE
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    public string? Choice1 { get; set; }
    public string? Choice2 { get; set; }
    public string? Choice3 { get; set; }
    public string? Choice4 { get; set; }
}

/*
 * Holds one grammar test question with two options, attached to a card. Answer picks Option1 or
 * Option2 by its number.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingGrammarTestQuestion
{
    public int TestId { get; set; }
    public int CardId { get; set; }
    public int QueNo { get; set; }  // 1, 2
    public string QuestionText { get; set; } = "";
    public string Option1 { get; set; } = "";
    public string Option2 { get; set; } = "";
    public int Answer { get; set; }  // 1 or 2
    public string? Explanation { get; set; }
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}

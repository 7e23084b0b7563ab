/*
 * Holds one line of a writing question, keyed by unit, question number and line number, with
 * Korean and English text and an optional image.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingSentenceLine
{
    public int SentenceId { get; set; }
    public int UnitId { get; set; }
    public int QueNo { get; set; }
    public int LineNo { get; set; }
    public string UsageType { get; set; } = "";   // WRITE / EXERCISE
    public string KorText { get; set; } = "";
    public string EngText { get; set; } = "";
    public string? Img { get; set; }
    public int IsActive { get; set; } = 1;
    public string? CreatedDt { get; set; }
}

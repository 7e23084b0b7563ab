/*
 * Ties a wrong-word case at a position in a sentence to a comment code.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingLineWrongWord
{
    public int SentenceId { get; set; }
    public int Position { get; set; }
    public string CaseText { get; set; } = "";
    public string CommentCode { get; set; } = "";
}

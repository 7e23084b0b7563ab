/*
 * Holds a wrong-word case for a module's word, linked to a comment through CommentCode.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingModuleWrongWord
{
    public int ModuleNo { get; set; }
    public string Word { get; set; } = "";
    public string WordRepl { get; set; } = "";
    public string CaseText { get; set; } = "";
    public string CommentCode { get; set; } = "";
}

/*
 * Holds a module's word, its replacement form and a Words string.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingModuleWord
{
    public int ModuleNo { get; set; }
    public string Word { get; set; } = "";
    public string WordRepl { get; set; } = "";
    public string Words { get; set; } = "";
}

/*
 * Holds one wrong meaning for a word, identified by WrongId and WNum, with an active flag.
 */
namespace Selmelin.WPF.Common.Models.Content.Word;

// MC 오답 풀
public class WordWrongChoice
{
    public int WrongId { get; set; }
    public int WNum { get; set; }
    public string Word { get; set; } = "";
    public string WrongMeaning { get; set; } = "";
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}

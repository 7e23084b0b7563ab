/*
 * Holds one grammar explanation line of a unit. LineNo orders the lines and LineType marks each as
 * example or extra.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

/// <summary>
/// 문법 설명 행 (예문 / 추가설명).
/// </summary>
public class ReadingGrammarExpl
{
    public int GrammarId { get; set; }
    public int UnitId { get; set; }
    public int LineNo { get; set; }
    public string LineType { get; set; } = "";    // "example"|"extra"
    public string Content { get; set; } = "";
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}

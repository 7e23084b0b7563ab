namespace Selmelin.WPF.Common.Models.Content.Word;

// 12모듈 단어 조각 맞추기(build) — word_build_parts 한 행.
// Side = "L" 이면 접두 조각(본체 앞), "R" 이면 접미 조각(본체 뒤).
// AttachOrder: 중첩 합성 순서(1=먼저 묶이는 조각). surface_after: 이 조각이 붙는 순간 본체가 되는 표층형.
// polished_meaning: 한국어로 다듬은 구성 과정 보충 의미.
public class WordBuildPart
{
    /// <summary>
    /// Several parts share one WordId; AttachOrder sets the order in which they combine.
    /// </summary>
    public int WordId { get; set; }
    public string PartText { get; set; } = "";
    public string PartGloss { get; set; } = "";
    public string Side { get; set; } = "R";
    public int AttachOrder { get; set; }
    public string? SurfaceAfter { get; set; }
    public string LiteralMeaning { get; set; } = "";
    public string? PolishedMeaning { get; set; }

    /// <summary>
    /// Any value other than "L" counts as a suffix, so an unexpected Side string is treated as "R".
    /// </summary>
    public bool IsPrefix => Side == "L";
}

namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingWordItem
{
    public int WordId { get; set; }
    public int UnitId { get; set; }
    public int WordNo { get; set; }
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string? Pos { get; set; }                   // 품사 (선택)
    public string? AudioUrl { get; set; }
    /// <summary>
    /// The DECOMP fields below are filled only when WordType is DECOMP.
    /// </summary>
    public string WordType { get; set; } = "SINGLE";  // SINGLE | DECOMP | ETYM
    public int? SentenceId { get; set; }               // DECOMP: 등록 문장
    public int? WordIndex { get; set; }                // DECOMP: 문장 내 단어 순서
    public string? Decomp { get; set; }                // DECOMP: "body+suffix"
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}

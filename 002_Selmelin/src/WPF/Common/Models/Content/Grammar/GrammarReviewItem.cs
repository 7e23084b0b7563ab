namespace Selmelin.WPF.Common.Models.Content.Grammar;

/// <summary>
/// 문법 복습 아이템 VIEW (V_Grammar_Review)
/// - Selmelin_Item factId=2(문법), cNum 1~5 매핑
/// - 복습 화면용 컬럼만 (답 표시 없음)
/// </summary>
public class GrammarReviewItem
{
    /// <summary>
    /// Only screen columns are carried here; Answer still holds the raw stored value.
    /// </summary>
    public int    ReviewId   { get; set; }
    public int    Difficulty { get; set; }
    public int    CNum       { get; set; }      // 1~3: 객관식 / 4~5: 단답
    public string Direction  { get; set; } = "";
    public string? Example   { get; set; }
    public string? Choice1   { get; set; }
    public string? Choice2   { get; set; }
    public string? Choice3   { get; set; }
    public string? Choice4   { get; set; }
    public string? Choice5   { get; set; }
    public string? Comment2  { get; set; }
    public string? Comment3  { get; set; }
    public string? Comment4  { get; set; }
    public string? Comment5  { get; set; }
    /// <summary>DB 의 원본 Answer 필드.</summary>
    public string? Answer    { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so callers need no null check.
    /// </summary>
    public string TagCode { get; set; } = "";

    /// <summary>
    /// Same ranges as GrammarItem: CNum 1..3 is multiple choice, 4 or 5 is short answer, and
    /// anything else is neither.
    /// </summary>
    public bool IsMultipleChoice => CNum is >= 1 and <= 3;
    public bool IsShortAnswer    => CNum is 4 or 5;
}

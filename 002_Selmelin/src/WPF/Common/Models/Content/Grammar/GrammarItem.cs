/*
 * Holds one grammar item row and derives two things from it: its question kind, read from CNum,
 * and its usable answer choices, the non-blank Choice1 to Choice5 values kept in order.
 */
using System.Collections.Generic;

namespace Selmelin.WPF.Common.Models.Content.Grammar;

/// <summary>
/// 문법 아이템 (Selmelin_Item.DB 기반)
/// cNum 1~3: 객관식 (정답 + 가짜 선택지)
/// cNum 4~5: 단답 (Choice1에 정답 문자열)
/// </summary>
public class GrammarItem
{
    public int GrammarId { get; set; }
    /// <summary>
    /// CNum 1 to 3 makes IsMultipleChoice true and 4 or 5 makes IsShortAnswer true; any other value
    /// leaves both false.
    /// </summary>
    public int CNum { get; set; }
    public int GroupNo { get; set; }
    public int QueNo { get; set; }
    public string Direction { get; set; } = "";
    public string? Example { get; set; }
    public string? Choice1 { get; set; }
    public string? Choice2 { get; set; }
    public string? Choice3 { get; set; }
    public string? Choice4 { get; set; }
    public string? Choice5 { get; set; }
    public string? Tag2 { get; set; }
    public string? Tag3 { get; set; }
    public string? Tag4 { get; set; }
    public string? Tag5 { get; set; }
    public string? Comment2 { get; set; }
    public string? Comment3 { get; set; }
    public string? Comment4 { get; set; }
    public string? Comment5 { get; set; }
    public string? Answer { get; set; }
    public string TagCode { get; set; } = "";
    public string? RegDate { get; set; }
    /// <summary>
    /// Starts as "N" when the source does not set it.
    /// </summary>
    public string DelFlag { get; set; } = "N";

    /// <summary>객관식 여부 (cNum 1~3)</summary>
    public bool IsMultipleChoice => CNum is >= 1 and <= 3;

    /// <summary>단답 여부 (cNum 4~5)</summary>
    public bool IsShortAnswer => CNum is 4 or 5;

    /// <summary>유효한 선택지 목록</summary>
    public List<string> GetChoices()
    {
        // Null, empty or whitespace choices are skipped, so positions shift: if only Choice2 is
        // blank, Choice3 lands at index 1. All blank gives an empty list.
        var list = new List<string>();
        if (!string.IsNullOrWhiteSpace(Choice1)) list.Add(Choice1!);
        if (!string.IsNullOrWhiteSpace(Choice2)) list.Add(Choice2!);
        if (!string.IsNullOrWhiteSpace(Choice3)) list.Add(Choice3!);
        if (!string.IsNullOrWhiteSpace(Choice4)) list.Add(Choice4!);
        if (!string.IsNullOrWhiteSpace(Choice5)) list.Add(Choice5!);
        return list;
    }
}

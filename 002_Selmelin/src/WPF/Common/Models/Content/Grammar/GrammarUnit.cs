using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.WPF.Common.Models.Content.Grammar;

/// <summary>
/// 문법 단원 정보 (Selmelin_Grammar.DB 기반)
/// cNum 1~3: 객관식, 4~5: Direction+Example 표시
/// </summary>
public class GrammarUnit
{
	public int    UnitId    { get; set; }
	public int    CourseId  { get; set; }
	public int    UnitNo    { get; set; }
	public string UnitTitle { get; set; } = "";
	/// <summary>유닛 종류: 'normal'(일반), 'extra'(보강), 'test'(단원평가), 'midterm'(중간시험), 'final'(기말시험)</summary>
	public string UnitType { get; set; } = "normal";
	public string? VideoLoc1 { get; set; }
	public string? VideoLoc2 { get; set; }
	public string? VideoLoc3 { get; set; }
	public int    OrderNo   { get; set; }

	/// <summary>
	/// 이 유닛이 다루는 학습 세부 분야 코드 (Area_Grammar 통합분류표), '|' 구분.
	/// </summary>
	public string? TagCode { get; set; }

	/// <summary>
	/// True when at least one of the three slots is non-blank; whitespace-only counts as absent.
	/// </summary>
	public bool HasAnyVideo =>
		!string.IsNullOrWhiteSpace(VideoLoc1)
		|| !string.IsNullOrWhiteSpace(VideoLoc2)
		|| !string.IsNullOrWhiteSpace(VideoLoc3);

	public List<string> GetVideoUrls()
	{
		// URLs are returned in slot order with blanks dropped, so the list has zero to three
		// entries.
		var list = new List<string>();
		if (!string.IsNullOrWhiteSpace(VideoLoc1)) list.Add(VideoLoc1);
		if (!string.IsNullOrWhiteSpace(VideoLoc2)) list.Add(VideoLoc2);
		if (!string.IsNullOrWhiteSpace(VideoLoc3)) list.Add(VideoLoc3);
		return list;
	}

	/// <summary>Area_Grammar 통합분류표 코드 목록을 파싱 — '|' 구분, 앞뒤 공백 제거.</summary>
	public List<string> GetTagCodes()
	{
		if (string.IsNullOrWhiteSpace(TagCode)) return new List<string>();
		// For example, " A | B ||C " gives ["A", "B", "C"]: empty segments are dropped and each
		// code is only trimmed.
		return TagCode.Split('|', StringSplitOptions.RemoveEmptyEntries)
			.Select(t => t.Trim())   // 앞뒤 공백만 제거. TrimEnd('-')은 HEAT-... 뒷부분까지 잘라버림
			.Where(t => !string.IsNullOrEmpty(t))
			.ToList();
	}
}

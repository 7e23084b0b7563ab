using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Selmelin.Learning.Kit.Controls;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// 유닛 제목("Unit N: … : b / d / h / p")에서 글자 묶음(group)만 떼어내는 순수 파서.
/// </summary>
public static class PhonicsUnitLetters
{
    // 첫 ':' 뒤부터 끝까지 → '(...)' 제거 → 끝의 숫자 제거 → '/'·',' 로 자름.
    public static IReadOnlyList<string> Tokens(string unitTitle)
    {
        string t = (unitTitle ?? "").Trim();
        int i = t.IndexOf(':');
        if (i < 0)
        {
            // A title with no colon is returned as one token. When it contains "Final", the token
            // starts at that word, so "Unit 9 Final Test" gives "Final Test".
            int f = t.IndexOf("Final", StringComparison.OrdinalIgnoreCase);
            // An empty or null title gives no tokens, which makes Row and Tag return an empty
            // string.
            return t.Length == 0 ? Array.Empty<string>() : new[] { f < 0 ? t : t[f..] };
        }
        string tail = t[(i + 1)..];
        // Replaces parentheses with a space rather than deleting them, so the letters on each side
        // stay separate words.
        tail = Regex.Replace(tail, @"\([^)]*\)", " ");
        // Removes a trailing number separated by whitespace, so ": b / d 2" becomes " b / d". A
        // number glued to a letter, as in "d2", is kept.
        tail = Regex.Replace(tail, @"\s+\d+\s*$", "");
        return tail.Split(new[] { '/', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>"b / d / h / p" 한 줄.</summary>
    public static string Row(string unitTitle) => string.Join(" / ", Tokens(unitTitle));

    /// <summary>"b d h p" 한 줄.</summary>
    public static string Tag(string unitTitle) => string.Join(" ", Tokens(unitTitle));

    /// <summary>
    /// 라벨 자리와 글자 수에 따른 글꼴 크기 키.
    /// </summary>
    public static string SizeKey(string text, PhonicsTagSpot spot) =>
        spot is PhonicsTagSpot.F ? "Type.Sub"
            : spot is PhonicsTagSpot.A && text.Length <= 5 ? "Type.Big"
            : text.Length <= 9 ? "Type.Title"
            : text.Length <= 12 ? "Type.Sub" : "Type.Strong";

    /// <summary>코스명 "Main (Sub)" 를 주 이름과 부제로 나눈다. 괄호가 없으면 부제는 빈 문자열.</summary>
    public static (string Main, string Sub) SplitCourse(string courseTitle)
    {
        string t = (courseTitle ?? "").Trim();
        // Only a parenthesis at the very end counts as a subtitle. The lazy main group leaves the
        // spaces before "(" to the \s*, so "Letters (Level 1)" splits into "Letters" and "Level
        // 1".
        var m = Regex.Match(t, @"^(.*?)\s*\(([^)]*)\)\s*$");
        return m.Success ? (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()) : (t, "");
    }
}

/// <summary>
/// 코스 맵 인카운터의 각인 데이터.
/// </summary>
public sealed record PhonicsIntroTag(
    PhonicsTagSpot Spot,
    string Text,
    string Number,
    string SizeKey)
{
    /// <summary>코스 유닛의 각인 — 번호와 글자. 크기는 글자가 정한다.</summary>
    public static PhonicsIntroTag Unit(PhonicsTagSpot spot, int unitNo, string unitTitle)
    {
        string text = PhonicsUnitLetters.Tag(unitTitle);
        // The size key comes from the joined text. For example, "b d h p" has 7 characters, which
        // gives "Type.Big" at spot A and "Type.Title" at other spots.
        return new PhonicsIntroTag(spot, text, unitNo.ToString(), PhonicsUnitLetters.SizeKey(text, spot));
    }

    /// <summary>Final 인카운터의 각인 — 코스명의 부제, 부제가 없으면 주 이름과 레벨 번호.</summary>
    public static PhonicsIntroTag Final(int level, string courseTitle)
    {
        var (main, mainSub) = PhonicsUnitLetters.SplitCourse(courseTitle);
        string text = string.IsNullOrEmpty(mainSub) ? main : mainSub;
        // The F spot always returns "Type.Sub" before the length is checked, so the empty text
        // passed here has no effect on the size.
        return new PhonicsIntroTag(PhonicsTagSpot.F, text, level.ToString(), PhonicsUnitLetters.SizeKey("", PhonicsTagSpot.F));
    }
}

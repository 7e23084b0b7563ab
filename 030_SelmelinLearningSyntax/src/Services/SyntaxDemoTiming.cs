using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selmelin.Learning.Syntax.Services;

/// <summary>
/// 구문 시범 시곗값 묶음 — 시범을 돌리는 자리가 쓰는 멈춤·손·글씨 시간(ms)을 모은 것.
/// 조정 손잡이(<see cref="Knobs"/>)로 값을 읽고 바꾸며, 화면에 보일 이름을 짓는다.
/// </summary>
public sealed class SyntaxDemoTiming
{
    /// <summary>
    /// A new instance each time, so callers may change it without touching the defaults of others.
    /// </summary>
    public static SyntaxDemoTiming Default => new SyntaxDemoTiming();

    // 밑줄·슬래시 그리기 시간은 고정값이다.
    public const int UnderlineDrawMs = 900;
    public const int SlashDrawMs = 400;

    /// <summary>손 이동 시간을 주어진 사이 안으로 자른다(0 아래로는 가지 않는다).</summary>
    public int TravelWithin(int gapMs) => Math.Max(0, Math.Min(HandMoveMs, gapMs));

    /// <summary>ms를 초 글자로 낸다(소수 셋째 자리까지).</summary>
    public static string Sec(int ms) => (ms / 1000d).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// 손잡이마다 보일 이름 — 멈춤 손잡이는 대본에서 그 멈춤이 오는 말들의 끝머리(«…끝말 뒤»)로 부른다.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DisplayLabels(IReadOnlyList<SyntaxDemoScript.Step> steps)
    {
        var spots = new Dictionary<string, List<string>>();
        var lastSay = "";
        foreach (var s in steps)
        {
            // Only non-empty Say steps are remembered, so each pause is named after the nearest
            // spoken line before it.
            if (s.Kind == SyntaxDemoScript.StepKind.Say && s.Text.Length > 0) lastSay = s.Text;
            // The opening pause and waits without a timing label get no spoken name and keep their
            // plain label.
            if (s.Kind == SyntaxDemoScript.StepKind.Wait && s.Timing.Length != 0 && s.Timing != Labels.Opening)
            {
                if (!spots.TryGetValue(s.Timing, out var list)) list = spots[s.Timing] = new List<string>();
                var name = ShortOf(lastSay) + " 뒤";
                // The same spoken ending is listed once, even if the pause follows it several
                // times.
                if (!list.Contains(name)) list.Add(name);
            }
        }
        var result = new Dictionary<string, string>();
        foreach (var k in Knobs)
            result[k.Label] = k.IsGap && spots.TryGetValue(k.Label, out var names)
                ? string.Join(" · ", names) + (k.Label == Labels.AfterSentence ? "(끝)" : "")
                : k.Label;
        return result;
    }

    /// <summary>글이 9자보다 길면 끝 5자만 «…»와 함께 남긴다.</summary>
    public static string ShortOf(string text)
    {
        var t = text.Trim();
        // A 12-character line keeps only its last 5 characters behind the ellipsis; 9 or fewer
        // stay whole. Leading spaces of the kept tail are trimmed.
        return t.Length > 9 ? "…" + t[^5..].TrimStart() : t;
    }

    /// <summary>손잡이마다 «이름 초»를 한 줄로 잇는다.</summary>
    public string Describe(IReadOnlyDictionary<string, string>? names = null) =>
        string.Join(" · ", Knobs.Select(k =>
            (names != null && names.TryGetValue(k.Label, out var n) ? n : k.Label) + " " + Sec(k.Get(this))));

    // --- 「사이」 -------------------------------------------------------------
    // 첫말 뒤 멈춤
    public int OpeningPauseMs { get; set; }
    // 문장을 읽어 준 뒤 멈춤
    public int AfterSentenceReadMs { get; set; } = 600;
    // 영어에서 한글로 바꾸기 전 멈춤
    public int AfterEngMs { get; set; } = 400;
    // 설명을 말한 뒤 멈춤
    public int AfterExplainMs { get; set; } = 600;
    // 결론 말 뒤 멈춤
    public int AfterConcludeHeadMs { get; set; } = 300;
    // 메뉴가 나타난 뒤 멈춤
    public int MenuPickMs { get; set; } = 700;
    // 결론 표시 뒤 기다리는 멈춤
    public int WaitAfterMarkMs { get; set; } = 1300;
    // 문장을 끝낸 뒤 멈춤
    public int AfterSentenceMs { get; set; } = 1500;

    // --- 손 · 글씨 ---------------------------------------------------------
    // 손이 옮겨 가는 시간
    public int HandMoveMs { get; set; } = 500;
    // 단어 사이의 짧은 멈춤
    public int WordGapMs { get; set; } = 250;
    // 타자 한 글자의 사이
    public int TypeCharMs { get; set; } = 45;
    // 글씨 한 글자의 사이
    public int WriteCharMs { get; set; } = 150;
    // 사잇줄이 그어진 뒤 멈춤
    public int AfterSlashMs { get; set; } = 200;
    // 그은 줄에 이름표가 붙기까지의 사이
    public int LabelAfterLineDrawnMs { get; set; } = 200;
    // 손이 제자리에 더 머무는 사이
    public int HandLingerMs { get; set; } = 200;
    // 고른 뒤 멈춤
    public int AfterSubPickMs { get; set; } = 400;
    // 말한 뒤 머무는 사이
    public int SayPauseMs { get; set; } = 700;
    // 타자 띄어쓰기 사이
    public int TypeSpaceMs { get; set; } = 30;
    // 단추를 누르는 손짓 사이
    public int HandPressMs { get; set; } = 180;

    // --- 풀이 시범 ---------------------------------------------------------
    public int LoadMs { get; set; } = 600;
    public int ThinkMs { get; set; } = 2000;
    public int ShortThinkMs { get; set; } = 1000;
    public int ShortWaitAfterMarkMs { get; set; } = 800;
    public int LabelAfterLineMs { get; set; } = 1000;

    /// <summary>조정 손잡이 — 이름표·읽기·쓰기·한 칸 크기(ms)·멈춤 여부.</summary>
    public static readonly IReadOnlyList<Knob> Knobs = new Knob[]
    {
        new(Labels.Opening, t => t.OpeningPauseMs, (t, v) => t.OpeningPauseMs = v, 100, true),
        new(Labels.AfterSentenceRead, t => t.AfterSentenceReadMs, (t, v) => t.AfterSentenceReadMs = v, 100, true),
        new(Labels.AfterEng, t => t.AfterEngMs, (t, v) => t.AfterEngMs = v, 100, true),
        new(Labels.AfterExplain, t => t.AfterExplainMs, (t, v) => t.AfterExplainMs = v, 100, true),
        new(Labels.AfterConcludeHead, t => t.AfterConcludeHeadMs, (t, v) => t.AfterConcludeHeadMs = v, 100, true),
        new(Labels.MenuPick, t => t.MenuPickMs, (t, v) => t.MenuPickMs = v, 100, true),
        new(Labels.AfterMark, t => t.WaitAfterMarkMs, (t, v) => t.WaitAfterMarkMs = v, 100, true),
        new(Labels.AfterSentence, t => t.AfterSentenceMs, (t, v) => t.AfterSentenceMs = v, 100, true),
        new(Labels.HandMove, t => t.HandMoveMs, (t, v) => t.HandMoveMs = v, 50, false),
        new(Labels.WordGap, t => t.WordGapMs, (t, v) => t.WordGapMs = v, 50, false),
        new(Labels.TypeChar, t => t.TypeCharMs, (t, v) => t.TypeCharMs = v, 5, false),
        new(Labels.WriteChar, t => t.WriteCharMs, (t, v) => t.WriteCharMs = v, 50, false),
    };

    /// <summary>
    /// StepMs is the step size for one adjustment; IsGap marks pauses that DisplayLabels may
    /// rename.
    /// </summary>
    public sealed record Knob(string Label, Func<SyntaxDemoTiming, int> Get, Action<SyntaxDemoTiming, int> Set, int StepMs, bool IsGap);

    /// <summary>손잡이 이름표.</summary>
    public static class Labels
    {
        /// <summary>
        /// These strings are also the keys of DisplayLabels and the step timing values, so renaming
        /// one breaks the matching.
        /// </summary>
        public const string Opening = "첫말 뒤";
        public const string AfterSentenceRead = "문장 읽기 뒤";
        public const string AfterEng = "영어 뒤";
        public const string AfterExplain = "설명 뒤";
        public const string AfterConcludeHead = "결론 말 뒤";
        public const string MenuPick = "메뉴 뒤";
        public const string AfterMark = "결론 뒤";
        public const string AfterSentence = "문장 끝";
        public const string HandMove = "손 이동";
        public const string WordGap = "단어 사이";
        public const string TypeChar = "타자(글자)";
        public const string WriteChar = "글씨 한 글자";
    }
}

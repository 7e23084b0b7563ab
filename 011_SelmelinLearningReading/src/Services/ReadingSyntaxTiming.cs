/*
 * Holds the millisecond durations a syntax demonstration uses for pauses, hand moves, typing and
 * writing, each with a default on its property; OpeningPauseMs alone starts at zero. Labels names
 * each kind of pause, and wait steps carry those names next to their durations.
 */
namespace Selmelin.Learning.Reading.Services;

/// <summary>읽기 구문 시범의 시곗값(ms) — 멈춤·손·글씨 시간.</summary>
public sealed class ReadingSyntaxTiming
{
    /// <summary>
    /// Returns a new instance on every read, so changing one copy never alters later defaults.
    /// </summary>
    public static ReadingSyntaxTiming Default => new();

    /// <summary>손 이동 시간을 주어진 사이 안으로 자른다(0 아래로는 가지 않는다).</summary>
    public int TravelWithin(int gapMs) => Math.Max(0, Math.Min(HandMoveMs, gapMs));

    public int OpeningPauseMs { get; set; }
    public int AfterSentenceReadMs { get; set; } = 600;
    public int AfterEngMs { get; set; } = 400;
    public int AfterExplainMs { get; set; } = 600;
    public int AfterConcludeHeadMs { get; set; } = 300;
    public int MenuPickMs { get; set; } = 700;
    public int WaitAfterMarkMs { get; set; } = 1300;
    public int AfterSentenceMs { get; set; } = 1500;

    /// <summary>
    /// HandMoveMs is the upper bound TravelWithin cuts to a gap: with 500 and a 300 ms gap the hand
    /// gets 300, and a negative gap gives 0.
    /// </summary>
    public int HandMoveMs { get; set; } = 500;
    public int WordGapMs { get; set; } = 250;
    public int TypeCharMs { get; set; } = 45;
    public int WriteCharMs { get; set; } = 150;
    public int HandLingerMs { get; set; } = 200;
    public int AfterSubPickMs { get; set; } = 400;
    public int TypeSpaceMs { get; set; } = 30;
    public int HandPressMs { get; set; } = 180;

    public int LoadMs { get; set; } = 600;
    /// <summary>
    /// ThinkMs and ShortThinkMs are the think pauses for long and short roles. ShortWaitAfterMarkMs
    /// likewise replaces WaitAfterMarkMs after short chunks.
    /// </summary>
    public int ThinkMs { get; set; } = 2000;
    public int ShortThinkMs { get; set; } = 1000;
    public int ShortWaitAfterMarkMs { get; set; } = 800;

    /// <summary>멈춤 단계의 이름표.</summary>
    public static class Labels
    {
        public const string Opening = "첫말 뒤";
        public const string AfterSentenceRead = "문장 읽기 뒤";
        public const string AfterEng = "영어 뒤";
        public const string AfterExplain = "설명 뒤";
        public const string AfterConcludeHead = "결론 말 뒤";
        public const string MenuPick = "메뉴 뒤";
        public const string AfterMark = "결론 뒤";
        public const string AfterSentence = "문장 끝";
    }
}

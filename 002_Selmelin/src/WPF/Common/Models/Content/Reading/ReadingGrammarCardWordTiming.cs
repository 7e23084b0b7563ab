namespace Selmelin.WPF.Common.Models.Content.Reading;

/// <summary>
/// 문법카드 단어별 시간 — 카드의 JSON 배열 한 항목.
/// </summary>
public class ReadingGrammarCardWordTiming
{
    /// <summary>
    /// Zero-based word position in CardText, the same numbering as the blank indices.
    /// </summary>
    public int Idx { get; set; }            // 0-based
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string Word { get; set; } = "";
}

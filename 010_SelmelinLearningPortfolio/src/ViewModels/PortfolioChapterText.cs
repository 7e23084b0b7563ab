/*
 * Pairs one chapter item with its text lines and optional audio bytes; the title is read from the
 * chapter each time.
 */
namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 한 챕터의 본문 줄들과 음원.
/// </summary>
public sealed class PortfolioChapterText
{
    /// <summary>
    /// Audio stays null when only text is given.
    /// </summary>
    public PortfolioChapterText(PortfolioChapterItem chapter, IReadOnlyList<PortfolioLine> lines, byte[]? audio = null)
    {
        Chapter = chapter;
        Lines = lines;
        Audio = audio;
    }

    public PortfolioChapterItem Chapter { get; }
    public string Title => Chapter.Title;
    public IReadOnlyList<PortfolioLine> Lines { get; }
    public byte[]? Audio { get; }
}

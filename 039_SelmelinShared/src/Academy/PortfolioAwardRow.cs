/*
 * Plain data row for one award-winning recording, listed in PortfolioContestResponse.Awards.
 */
namespace Selmelin.Shared.Academy;

/// <summary>Contest 상을 받은 녹음 한 줄.</summary>
public sealed class PortfolioAwardRow
{
    public long ResultId { get; set; }
    public string AwardName { get; set; } = "";
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int BookId { get; set; }
    public int StoryId { get; set; }
    public int ChapterNo { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Whole seconds; PortfolioPolicy.DurationText renders 75 as 1:15.
    /// </summary>
    public int DurationSec { get; set; }
    public bool HasAudio { get; set; }
}

/*
 * Mutable data row for one recording, used by the Rows lists of PortfolioMineResponse,
 * PortfolioHistoryResponse and PortfolioContestResponse.
 */
namespace Selmelin.Shared.Academy;

/// <summary>미니서버가 돌려주는 포트폴리오 녹음 한 줄(내 것·성장 리듬·Contest 공용).</summary>
public sealed class PortfolioRecordingRow
{
    public long ResultId { get; set; }
    public string ResultUid { get; set; } = "";
    public int StudentId { get; set; }
    public string StudentName { get; set; } = "";
    public int BookId { get; set; }
    /// <summary>
    /// Zero or less marks nonfiction under PortfolioPolicy.IsNonfiction.
    /// </summary>
    public int StoryId { get; set; }
    public int UnitId { get; set; }
    public int ChapterNo { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Whole seconds; PortfolioPolicy.EstimateBytes turns 10 into 320,044 bytes.
    /// </summary>
    public int DurationSec { get; set; }
    public string RecordedAt { get; set; } = "";
    public bool IsShared { get; set; }
    public string? SharedAt { get; set; }
    public bool HasAudio { get; set; }
    public int ClapCount { get; set; }
    public bool IsClappedByMe { get; set; }
    public string AwardNames { get; set; } = "";
}

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>
/// 내 포트폴리오 — Portfolio 한 줄의 큰 틀 자리(sp_write_portfolio_result가 만든다).
/// </summary>
public sealed class PortfolioOutboxResult
{
    public long ResultId { get; set; }            // Result_Session PK(FK) — 산책 한 번 = 틀 하나
    public int StudentId { get; set; }
    public int BookId { get; set; }
    public int StoryId { get; set; }
    public int UnitId { get; set; }
    public int ChapterNo { get; set; }
    public int Level { get; set; }
    public string ResultUid { get; set; } = "";
    public int DurationSec { get; set; }
    /// <summary>
    /// Kept as an int flag, not a bool, to match the stored column.
    /// </summary>
    public int IsSent { get; set; }
    public string RecordedAt { get; set; } = "";  // DB시각 — 참고용으로만 든다
}

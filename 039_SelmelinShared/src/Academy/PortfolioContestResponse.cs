namespace Selmelin.Shared.Academy;

/// <summary>Contest 판 — 그 달(yyyyMM)의 공유 녹음과 상을 준 달의 수상작.</summary>
public sealed class PortfolioContestResponse
{
    public int Ym { get; set; }
    public List<PortfolioRecordingRow> Rows { get; set; } = new();
    public int AwardYm { get; set; }
    public List<PortfolioAwardRow> Awards { get; set; } = new();
}

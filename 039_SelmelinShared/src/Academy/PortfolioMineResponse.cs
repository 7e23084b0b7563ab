namespace Selmelin.Shared.Academy;

/// <summary>내 포트폴리오 묶음 — 서버에 쌓인 녹음과 책장 사용량(바이트).</summary>
public sealed class PortfolioMineResponse
{
    public long UsedBytes { get; set; }
    public long CapBytes { get; set; }
    public List<PortfolioRecordingRow> Rows { get; set; } = new();
}

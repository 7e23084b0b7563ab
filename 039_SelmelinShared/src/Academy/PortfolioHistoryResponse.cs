namespace Selmelin.Shared.Academy;

/// <summary>성장 리듬 — 지나간 녹음 전부.</summary>
public sealed class PortfolioHistoryResponse
{
    public List<PortfolioRecordingRow> Rows { get; set; } = new();
}

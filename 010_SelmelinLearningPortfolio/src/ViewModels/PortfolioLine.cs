namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 챕터 본문의 한 줄 — 번호, 영어 문장, 음원에서의 시작·끝 시각(초).
/// </summary>
public sealed record PortfolioLine(int No, string Eng, double? Start = null, double? End = null);

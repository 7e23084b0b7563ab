namespace Selmelin.Learning.Portfolio.ViewModels;

public sealed partial class PortfolioPracticeRow
{
    /// <summary>음원과 시작·끝 시각이 다 있는 문장 줄만 들을 수 있다.</summary>
    public bool CanPlay => !IsHead && Audio is not null && Start is not null && End is not null;
}

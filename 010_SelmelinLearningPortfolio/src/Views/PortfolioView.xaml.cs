using System.Windows.Controls;

namespace Selmelin.Learning.Portfolio.Views;

/// <summary>
/// 포트폴리오 — 보드판과 기간별 히스토리를 담는 화면.
/// </summary>
public partial class PortfolioView : UserControl
{
    public PortfolioView()
    {
        // Builds the XAML-declared tree; bindings need it.
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace Selmelin.Learning.Portfolio.Views;

/// <summary>
/// 기간별 히스토리 화면.
/// </summary>
public partial class PortfolioHistoryView : UserControl
{
    public PortfolioHistoryView()
    {
        // Builds the XAML-declared tree; bindings need it.
        InitializeComponent();
    }
}

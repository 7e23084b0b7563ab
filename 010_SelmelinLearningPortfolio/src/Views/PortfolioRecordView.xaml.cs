using System.Windows.Controls;

namespace Selmelin.Learning.Portfolio.Views;

/// <summary>
/// 녹음 목록 화면.
/// </summary>
public partial class PortfolioRecordView : UserControl
{
    public PortfolioRecordView()
    {
        // Builds the XAML-declared tree; bindings need it.
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace Selmelin.Learning.Portfolio.Views;

/// <summary>
/// 이번 달 보드판 화면.
/// </summary>
public partial class PortfolioBoardView : UserControl
{
    public PortfolioBoardView()
    {
        // Builds the XAML-declared tree; bindings need it.
        InitializeComponent();
    }
}

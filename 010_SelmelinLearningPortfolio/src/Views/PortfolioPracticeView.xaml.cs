using System.Windows.Controls;

namespace Selmelin.Learning.Portfolio.Views;

/// <summary>
/// 이 달의 연습 화면.
/// </summary>
public partial class PortfolioPracticeView : UserControl
{
    public PortfolioPracticeView()
    {
        // Builds the XAML-declared tree; bindings need it.
        InitializeComponent();
    }
}

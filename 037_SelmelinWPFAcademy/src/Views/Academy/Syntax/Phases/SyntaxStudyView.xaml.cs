using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Syntax.Phases;

/// <summary>SyntaxStudyView 사용자 컨트롤.</summary>
public partial class SyntaxStudyView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxStudyView() => InitializeComponent();
}

using System.Windows.Controls;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>SyntaxStudyView 사용자 컨트롤.</summary>
public partial class SyntaxStudyView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxStudyView() => InitializeComponent();
}

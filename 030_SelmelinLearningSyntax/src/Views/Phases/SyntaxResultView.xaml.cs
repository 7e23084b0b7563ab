using System.Windows.Controls;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>SyntaxResultView 사용자 컨트롤.</summary>
public partial class SyntaxResultView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxResultView() => InitializeComponent();
}

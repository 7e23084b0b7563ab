using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Syntax.Phases;

/// <summary>SyntaxResultView 사용자 컨트롤.</summary>
public partial class SyntaxResultView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxResultView() => InitializeComponent();
}

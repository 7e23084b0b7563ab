using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Syntax.Phases;

/// <summary>SyntaxExamView 사용자 컨트롤.</summary>
public partial class SyntaxExamView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxExamView() => InitializeComponent();
}

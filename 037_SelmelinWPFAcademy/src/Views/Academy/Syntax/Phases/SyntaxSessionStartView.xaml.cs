using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Syntax.Phases;

/// <summary>Syntax 세션 시작 안내 화면.</summary>
public partial class SyntaxSessionStartView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxSessionStartView() => InitializeComponent();
}

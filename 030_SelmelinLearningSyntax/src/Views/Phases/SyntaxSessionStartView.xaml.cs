using System.Windows.Controls;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>Syntax 세션 시작 안내 화면.</summary>
public partial class SyntaxSessionStartView : UserControl
{
    /// <summary>Initialize component.</summary>
    public SyntaxSessionStartView() => InitializeComponent();
}

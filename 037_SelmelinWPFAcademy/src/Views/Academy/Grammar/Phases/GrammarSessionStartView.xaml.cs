using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

/// <summary>
/// 문법 세션 시작 화면 (GrammarSessionStart).
/// </summary>
public partial class GrammarSessionStartView : UserControl
{
    /// <summary>
    /// Session start screen; XAML only.
    /// </summary>
    public GrammarSessionStartView()
    {
        InitializeComponent();
    }
}

using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

/// <summary>
/// 문법 재풀기 단계 (GrammarRetest).
/// </summary>
public partial class GrammarRetestView : UserControl
{
    /// <summary>
    /// Retest screen; no code-behind logic.
    /// </summary>
    public GrammarRetestView()
    {
        InitializeComponent();
    }
}

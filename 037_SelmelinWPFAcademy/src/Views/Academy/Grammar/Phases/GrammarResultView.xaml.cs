using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

/// <summary>
/// 문법 결과 단계 (GrammarResult).
/// </summary>
public partial class GrammarResultView : UserControl
{
    /// <summary>
    /// Result screen; layout and bindings are all in XAML.
    /// </summary>
    public GrammarResultView()
    {
        InitializeComponent();
    }
}

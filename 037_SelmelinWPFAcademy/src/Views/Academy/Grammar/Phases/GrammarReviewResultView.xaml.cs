using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

/// <summary>
/// 문법 채점 결과 단계 (GrammarReviewResult).
/// </summary>
public partial class GrammarReviewResultView : UserControl
{
    /// <summary>
    /// Grading result screen; XAML only.
    /// </summary>
    public GrammarReviewResultView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the review result phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>复习结果展示。</summary>
public partial class GrammarReviewResultView : UserControl
{
    public GrammarReviewResultView()
    {
        InitializeComponent();
    }
}

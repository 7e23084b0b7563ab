/*
 * Code-behind for the result phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>结果反馈界面。</summary>
public partial class GrammarResultView : UserControl
{
    public GrammarResultView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the cumulative phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>累计评分界面。</summary>
public partial class GrammarCumulativeView : UserControl
{
    public GrammarCumulativeView()
    {
        InitializeComponent();
    }
}

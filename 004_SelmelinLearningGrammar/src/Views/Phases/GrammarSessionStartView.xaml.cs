/*
 * Code-behind for the session start phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>课堂开始界面。</summary>
public partial class GrammarSessionStartView : UserControl
{
    public GrammarSessionStartView()
    {
        InitializeComponent();
    }
}

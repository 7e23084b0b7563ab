/*
 * Code-behind for the retest phase view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>补练复测界面。</summary>
public partial class GrammarRetestView : UserControl
{
    public GrammarRetestView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the main grammar learning view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Grammar.Views;

/// <summary>
/// 文法学习界面。
/// </summary>
public partial class GrammarLearningView : UserControl
{
    public GrammarLearningView()
    {
        InitializeComponent();
    }
}

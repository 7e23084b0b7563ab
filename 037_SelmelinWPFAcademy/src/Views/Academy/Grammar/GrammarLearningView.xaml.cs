/*
 * Code-behind for the grammar learning screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar;

public partial class GrammarLearningView : UserControl
{
    public GrammarLearningView()
    {
        InitializeComponent();
    }
}

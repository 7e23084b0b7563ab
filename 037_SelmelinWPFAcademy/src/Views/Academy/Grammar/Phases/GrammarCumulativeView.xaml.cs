/*
 * Code-behind that only loads the XAML layout for this grammar phase.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

public partial class GrammarCumulativeView : UserControl
{
    public GrammarCumulativeView()
    {
        InitializeComponent();
    }
}

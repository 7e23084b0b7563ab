/*
 * Code-behind that only loads the XAML for this level test phase.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.LevelTest.Phases;

public partial class LevelTestGrammarView : UserControl
{
    public LevelTestGrammarView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the level test result phase; only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.LevelTest.Phases;

public partial class LevelTestResultView : UserControl
{
    public LevelTestResultView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for the level test screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy.LevelTest;

public partial class LevelTestLearningView : UserControl
{
    public LevelTestLearningView()
    {
        InitializeComponent();
    }
}

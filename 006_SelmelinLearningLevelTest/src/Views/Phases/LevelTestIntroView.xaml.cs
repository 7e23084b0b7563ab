/*
 * Code-behind for the intro phase view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.LevelTest.Views.Phases;

public partial class LevelTestIntroView : UserControl
{
    public LevelTestIntroView()
    {
        InitializeComponent();
    }
}

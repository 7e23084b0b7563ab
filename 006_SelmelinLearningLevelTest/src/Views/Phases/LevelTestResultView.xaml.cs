/*
 * Code-behind for the result phase view; it only loads its markup.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.LevelTest.Views.Phases;

public partial class LevelTestResultView : UserControl
{
    public LevelTestResultView()
    {
        InitializeComponent();
    }
}

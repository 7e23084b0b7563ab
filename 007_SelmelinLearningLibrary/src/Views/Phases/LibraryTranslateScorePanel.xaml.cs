/*
 * Code-behind for the score panel; its constructor just loads the markup.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Library.Views.Phases
{
    public partial class LibraryTranslateScorePanel : UserControl
    {
        public LibraryTranslateScorePanel() => InitializeComponent();
    }
}

/*
 * Loads the board's markup and clips the spread to rounded corners again on every resize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Selmelin.Learning.Library.Views.Phases
{
    public partial class LibraryTranslateBoard : UserControl
    {
        public LibraryTranslateBoard() => InitializeComponent();

        // Rounds the corners of the spread with a clip.
        private void Spread_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The clip is rebuilt each time so that it matches the spread's new render size.
            Spread.Clip = new RectangleGeometry(new Rect(Spread.RenderSize), 26, 26);
        }
    }
}

/*
 * Code-behind for the final test view. It only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views
{
    public partial class PhonicsFinalTestView : UserControl
    {
        public PhonicsFinalTestView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the learning view. It only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views
{
    public partial class PhonicsLearningView : UserControl
    {
        public PhonicsLearningView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the unit list view. Its constructor only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels;

namespace Selmelin.Learning.Phonics.Views
{
    public partial class PhonicsUnitListView : UserControl
    {
        public PhonicsUnitListView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the phonics book view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views;

public partial class PhonicsBookView : UserControl
{
    public PhonicsBookView()
    {
        InitializeComponent();
    }
}

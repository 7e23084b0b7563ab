/*
 * Code-behind for the book review view that only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views;

public partial class PhonicsBookReviewView : UserControl
{
    public PhonicsBookReviewView()
    {
        InitializeComponent();
    }
}

/*
 * Orientation view built with its view model, which it sets as DataContext after loading XAML.
 */
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy;

namespace Selmelin.WPF.Academy.Views.Academy;

public partial class OrientationView : UserControl
{
    public OrientationView(OrientationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}

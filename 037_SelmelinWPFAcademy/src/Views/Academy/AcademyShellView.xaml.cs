/*
 * Can only be built with its shell view model, which becomes its DataContext.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy;

public partial class AcademyShellView : UserControl
{
    public AcademyShellView(ViewModels.Academy.AcademyShellViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}

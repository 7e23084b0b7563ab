/*
 * Dashboard view with a parameterless constructor for XAML, plus one that takes its view model and
 * sets it as DataContext.
 */
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy;

namespace Selmelin.WPF.Academy.Views.Academy;

public partial class AcademyDashboardView : UserControl
{
    /// <summary>
    /// XAML 리소스 로드용(let InitializeComponent resolve)
    /// </summary>
    public AcademyDashboardView()
    {
        InitializeComponent();
    }

    public AcademyDashboardView(AcademyDashboardViewModel vm) : this()
    {
        DataContext = vm;
    }
}

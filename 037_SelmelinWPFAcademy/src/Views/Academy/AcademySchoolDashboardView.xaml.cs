/*
 * Loads the school dashboard markup; no DataContext is assigned here.
 */
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Academy;

public partial class AcademySchoolDashboardView : UserControl
{
    public AcademySchoolDashboardView()
    {
        InitializeComponent();
    }
}

/*
 * Startup splash view that only loads its markup; no code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Startup;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        InitializeComponent();
    }
}

/*
 * Holds the single content area that NavigationService swaps screens into. The container creates
 * the window, and its constructor hands that area over before the window opens resizable at 1280
 * by 800.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.WPF.Common.Services.Navigation;

namespace Selmelin.WPF.Academy;

public partial class MainWindow : Window
{
    private readonly NavigationService _navigationService;

    public MainWindow(NavigationService navigationService)
    {
        InitializeComponent();
        _navigationService = navigationService;
        _navigationService.Initialize(MainContent);

        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;          // 크기 조절 가능
        Width = 1280;
        Height = 800;
    }
}

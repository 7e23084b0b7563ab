using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Startup;

/// <summary>
/// 로그인 화면 코드비하인드
/// </summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// All behaviour of this view is set up in its XAML.
    /// </summary>
    public LoginView()
    {
        InitializeComponent();
    }
}

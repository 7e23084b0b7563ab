using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Views.Startup;

/// <summary>
/// ActivationView.xaml 코드비하인드
/// 버튼 클릭 이벤트는 XAML Command 바인딩으로 처리
/// MachineId 표시는 XAML 바인딩으로 처리
/// </summary>
public partial class ActivationView : UserControl
{
    /// <summary>
    /// Only InitializeComponent runs here; all behaviour comes from XAML bindings.
    /// </summary>
    public ActivationView()
    {
        InitializeComponent();
    }
}

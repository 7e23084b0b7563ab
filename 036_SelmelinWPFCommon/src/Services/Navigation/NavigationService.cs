using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Common.Services.Navigation;

/// <summary>주 창의 내용 자리에 화면을 갈아 끼운다. 떠나는 화면이 학습 중이면 학습을 멈춘다.</summary>
public partial class NavigationService
{
    ContentControl? _host;

    public void Initialize(ContentControl host) => _host = host;

    public void Navigate(object view)
    {
        if (_host is null) return;
        if (_host.Content is FrameworkElement { DataContext: ILearningScreen leaving } && !ReferenceEquals(_host.Content, view))
            leaving.StopLearning();
        _host.Content = view;
    }
}

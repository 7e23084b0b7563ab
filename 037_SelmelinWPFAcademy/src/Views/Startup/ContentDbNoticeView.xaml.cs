/*
 * Code-behind for the content database notice screen. The retry button forwards its click to the
 * ContentDbNoticeViewModel in DataContext, and does nothing when another object is set.
 */
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Startup;
using Selmelin.WPF.AppHost.ViewModels.Startup;

namespace Selmelin.WPF.Academy.Views.Startup;

/// <summary>
/// 콘텐츠 DB 알림 화면 코드비하인드
/// </summary>
public partial class ContentDbNoticeView : UserControl
{
    public ContentDbNoticeView()
    {
        InitializeComponent();
    }

    private void RetryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (DataContext as ContentDbNoticeViewModel)?.RequestRetry();
    }
}

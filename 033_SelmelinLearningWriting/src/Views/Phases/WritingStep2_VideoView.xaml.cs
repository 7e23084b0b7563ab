using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ViewModel = Selmelin.Learning.Writing.ViewModels.Phases.WritingStep2_VideoViewModel;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 2단계: 학습 영상 시청 뷰
/// </summary>
public partial class WritingStep2_VideoView : UserControl
{
    /// <summary>
    /// Kept in a field so the same descriptor can remove the handler on Unloaded; without removal
    /// the descriptor keeps this view alive.
    /// </summary>
    private DependencyPropertyDescriptor? _sourceDpd;
    private ViewModel? _vm;

    public WritingStep2_VideoView()
    {
        InitializeComponent();

        // 비디오 Source 변경 감지 → 자동 재생
        _sourceDpd = DependencyPropertyDescriptor.FromProperty(MediaElement.SourceProperty, typeof(MediaElement));
        // MediaElement raises no event when Source changes, so the property descriptor is the only
        // way this view learns of a new video.
        _sourceDpd?.AddValueChanged(VideoPlayer, OnVideoSourceChanged);

        // DataContext 변경(ViewModel 교체) 시 이벤트 재등록
        DataContextChanged += OnDataContextChanged;

        // If this view is loaded again, the descriptor and replay handlers are not re-added here;
        // only a new DataContext re-adds the replay handler.
        Unloaded += (s, e) =>
        {
            _sourceDpd?.RemoveValueChanged(VideoPlayer, OnVideoSourceChanged);
            if (_vm != null) _vm.ReplayVideoRequested -= ReplayVideo;
        };
    }

    /// <summary>
    /// The handler is removed from the old view model before being added to the new one, so a
    /// swapped-out view model cannot trigger a replay here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null) _vm.ReplayVideoRequested -= ReplayVideo;
        _vm = e.NewValue as ViewModel;
        if (_vm != null) _vm.ReplayVideoRequested += ReplayVideo;
    }

    private void ReplayVideo()
    {
        // Position is reset first, because Play on an ended video would otherwise start at its
        // end.
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }

    private void OnVideoSourceChanged(object? sender, EventArgs e)
    {
        // A null Source means the video was cleared, and calling Play then would do nothing
        // useful.
        if (VideoPlayer.Source != null)
        {
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }
    }

    /// <summary>
    /// 비디오 재생 완료 이벤트 핸들러
    /// </summary>
    private async void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // A video that ends with no view model attached is ignored.
        if (_vm != null)
        {
            await _vm.OnVideoEndedAsync();
        }
    }

    /// <summary>
    /// 비디오 로드 실패 핸들러 — 재생할 수 없는 영상은 끝난 것으로 넘겨 다음으로 갈 수 있게 한다.
    /// </summary>
    private async void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (_vm != null) await _vm.OnVideoEndedAsync();
    }

    private void ReplayButton_Click(object sender, RoutedEventArgs e)
    {
        _vm?.OnReplayClicked();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        _vm?.OnNextClicked();
    }
}

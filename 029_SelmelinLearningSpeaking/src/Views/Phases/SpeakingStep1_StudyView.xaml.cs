using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Speaking.ViewModels.Phases;

namespace Selmelin.Learning.Speaking.Views.Phases;

/// <summary>
/// 말하기 1단계 학습 View. 학습 비디오 재생과 다시 듣기를 담당합니다.
/// </summary>
public partial class SpeakingStep1_StudyView : UserControl
{
    private SpeakingStep1_StudyViewModel? _vm;
    private DependencyPropertyDescriptor? _sourceDpd;

    public SpeakingStep1_StudyView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // VideoSource 변경 시 Position=0으로 초기화 후 재생 시작.
        // DependencyPropertyDescriptor는 Binding에 의한 DP 변경도 포착한다.
        _sourceDpd = DependencyPropertyDescriptor.FromProperty(
            MediaElement.SourceProperty, typeof(MediaElement));

        // AddValueChanged holds a strong reference to this view through the handler, so it is
        // removed on Unloaded.
        _sourceDpd?.AddValueChanged(VideoPlayer, OnVideoSourceChanged);
        Unloaded += (s, e) => _sourceDpd?.RemoveValueChanged(VideoPlayer, OnVideoSourceChanged);
    }

    private void OnVideoSourceChanged(object? sender, EventArgs e)
    {
        if (VideoPlayer.Source != null)
        {
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
            _vm.ReplayVideoRequested = (Action)Delegate.Remove(_vm.ReplayVideoRequested, new Action(ReplayVideo))!;

        _vm = e.NewValue as SpeakingStep1_StudyViewModel;

        if (_vm != null)
            _vm.ReplayVideoRequested = (Action)Delegate.Combine(_vm.ReplayVideoRequested, new Action(ReplayVideo))!;
    }

    /// <summary>
    /// ViewModel에서 재생 요청 시 호출. 비디오를 처음부터 다시 재생합니다.
    /// </summary>
    private void ReplayVideo()
    {
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }

    /// <summary>
    /// 비디오 재생 완료 처리. ViewModel로 위임.
    /// </summary>
    private async void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Reads DataContext at the moment the video ends rather than the cached view model, so the
        // view model current at that moment receives the notification.
        if (DataContext is SpeakingStep1_StudyViewModel vm)
            await vm.OnVideoEndedAsync();
    }

    /// <summary>
    /// 미디어 파일 로드/재생 실패 시 호출. ViewModel로 위임(안내 후 말하기 대기).
    /// </summary>
    private void VideoPlayer_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (DataContext is SpeakingStep1_StudyViewModel vm)
            vm.HandleMediaFailed(e.ErrorException?.Message ?? "");
    }

    /// <summary>
    /// 사용자가 직접 화면의 '다시 듣기' 버튼을 눌렀을 때 비디오를 리셋 후 재생합니다.
    /// </summary>
    private void ReplayButton_Click(object sender, RoutedEventArgs e)
    {
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }

    private async void SpeakButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SpeakingStep1_StudyViewModel vm)
            await vm.OnSpeakClickedAsync();
    }
}

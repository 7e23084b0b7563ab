using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;

namespace Selmelin.WPF.Academy.Views.Academy.Word.Phases.Controls;

/// <summary>Word 1.2 단계 음절 비디오 컨트롤. ViewModel의 재생 요청에 따라 비디오를 다시 재생한다.</summary>
public partial class Step1_2SyllableControl : UserControl
{
    // Source 변경 후 MediaOpened가 도착하기 전까지는 재생 요청을 처리하지 않는다.
    private bool _mediaOpened;
    /// <summary>
    /// Set when a new Source is assigned, so the first MediaOpened after the change restarts
    /// playback from zero.
    /// </summary>
    private bool _pendingReplay;

    public Step1_2SyllableControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model keeps a replaced view model from driving this control.
        if (e.OldValue is WordStep1_2WriteViewModel oldVm)
            oldVm.ReplayVideoRequested -= OnReplayVideoRequested;
        if (e.NewValue is WordStep1_2WriteViewModel newVm)
            newVm.ReplayVideoRequested += OnReplayVideoRequested;
    }

    // 바인딩된 Source가 변경될 때 호출된다.
    // MediaOpened가 도착하면 처음부터 다시 재생하도록 대기 상태로 둔다.
    private void OnVideoSourceUpdated(object sender, DataTransferEventArgs e)
    {
        if (WordVideo.Source is null)
            return;
        // Replay requests are dropped until the new media opens; seeking an unopened source has no
        // defined position.
        _mediaOpened = false;
        _pendingReplay = true;
        WordVideo.Play();
    }

    // 미디어가 열리면 대기 중인 재생 요청을 처리해 처음부터 재생한다.
    private void OnVideoMediaOpened(object sender, RoutedEventArgs e)
    {
        _mediaOpened = true;
        if (_pendingReplay)
        {
            _pendingReplay = false;
            WordVideo.Position = TimeSpan.Zero;
            WordVideo.Play();
        }
    }

    // 미디어가 열린 경우에만 Position=0으로 되돌린 뒤 재생한다.
    // 재생 자체는 Dispatcher를 통해 지연 실행한다.
    private void OnReplayVideoRequested()
    {
        // Deferred through the Dispatcher, so a request raised off the UI thread or mid-layout
        // runs after the current work finishes.
        Dispatcher.BeginInvoke(() =>
        {
            // A request arriving before MediaOpened is ignored, not queued; only a Source change
            // sets a pending replay.
            if (!_mediaOpened)
                return;

            WordVideo.Position = TimeSpan.Zero;
            WordVideo.Play();
        });
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Selmelin.Learning.Word.ViewModels.Phases;

namespace Selmelin.Learning.Word.Views.Phases.Controls;

/// <summary>
/// 1.2 Write: word video on load / source change / replay. Scene code-behind:
/// the same source-updated / media-opened / pending-replay handshake as
/// 1.1 VideoControl's stage clip (one media element here).
/// </summary>
public partial class Step1_2SyllableControl : UserControl
{
    public Step1_2SyllableControl()
    {
        InitializeComponent();
        // Only the current view model's replay event stays subscribed; there is no Unloaded detach
        // here.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is WordStep1_2WriteViewModel oldVm)
            oldVm.ReplayVideoRequested -= OnReplayVideoRequested;
        if (e.NewValue is WordStep1_2WriteViewModel newVm)
            newVm.ReplayVideoRequested += OnReplayVideoRequested;
    }

    private bool _mediaOpened;  // current source finished opening.
    private bool _pendingReplay; // start when current source finishes opening. Cleared at MediaOpened.

    private void OnVideoSourceUpdated(object sender, DataTransferEventArgs e)
    {
        // A null source leaves both flags unchanged, so a replay can still act on the prior opened
        // state.
        if (WordVideo.Source == null) return;
        _mediaOpened = false;
        // Every new source plays from zero once MediaOpened fires.
        _pendingReplay = true;  // Start from zero when opened.
        WordVideo.Play();       // opens with the file; MediaOpened handshake follows.
    }

    private void OnVideoMediaOpened(object sender, RoutedEventArgs e)
    {
        _mediaOpened = true;
        if (_pendingReplay)
        {
            // Intialize at Playing time with a new source
            // Play() call alone leaves Position at existing-playing last sec
            _pendingReplay = false;
            // Seeking is done after opening, when Position takes effect.
            WordVideo.Position = TimeSpan.Zero;
            WordVideo.Play();
        }
    }

    private void OnReplayVideoRequested()
    {
        // Deferred so a replay raised during a source change sees the updated flags.
        Dispatcher.BeginInvoke(() =>
        {
            // Replays before the current source has opened are dropped, not queued.
            if (!_mediaOpened) return; // not opened (existing source)
            WordVideo.Position = TimeSpan.Zero;
            WordVideo.Play();
        });
    }
}

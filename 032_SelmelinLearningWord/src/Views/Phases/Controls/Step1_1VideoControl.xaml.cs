using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Selmelin.Learning.Word.ViewModels.Phases;

namespace Selmelin.Learning.Word.Views.Phases.Controls;

public partial class Step1_1VideoControl : UserControl
{
    /// <summary>
    /// Both flags are reset on every source change; they describe only the current source.
    /// </summary>
    private bool _pendingReplay; // start when current source finishes opening. Cleared at MediaOpened.
    private bool _mediaOpened;   // current source finished opening.

    public Step1_1VideoControl()
    {
        InitializeComponent();

        // unsubscribe from the old VM and subscribe to the new one.
        // Otherwise, per-attempt VM swap (reopen / collector) leaks handlers and silently breaks replay.
        DataContextChanged += OnDataContextChanged;
        Unloaded += (s, e) =>
        {
            // Detaches from whatever view model is current at unload, since DataContextChanged may
            // not fire on teardown.
            if (DataContext is WordStep1_1ReadViewModel vm)
                vm.ReplayVideoRequested -= ReplayVideo;
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is WordStep1_1ReadViewModel oldVm)
            oldVm.ReplayVideoRequested -= ReplayVideo;
        // Exactly one subscription is held at a time, to the current view model.
        if (e.NewValue is WordStep1_1ReadViewModel newVm)
            newVm.ReplayVideoRequested += ReplayVideo;
    }

    /// <summary>
    /// Restart the clip. Exactly one of two intents: replay the current source
    /// (MediaOpened — Position→0, Play), or start once the source opens (pending flag — Play).
    /// </summary>
    private void ReplayVideo()
    {
        // With no source yet, the request is remembered and honored once a source opens.
        if (VideoPlayer.Source == null)
        {
            _pendingReplay = true;
            return;
        }

        if (_mediaOpened)
        {
            // Already opened: rewinding first makes replay start from the beginning rather than
            // resume.
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }
        else
        {
            _pendingReplay = true;  // Start from zero when opened
            // Play triggers opening; the pending flag makes MediaOpened rewind and play again.
            VideoPlayer.Play();
        }
    }

    private void VideoPlayer_SourceUpdated(object sender, DataTransferEventArgs e)
    {
        // New source: not opened until MediaOpened fires. Empty path (page reuse / no video):
        // no clip to start — drop pending so a later ReplayVideo can't start a stale clip.
        _mediaOpened = false;
        // Each non-null source auto-plays from zero once opened.
        if (VideoPlayer.Source != null)
        {
            //  Play here then opens with the file and fires MediaOpened.
            _pendingReplay = true;
            VideoPlayer.Play();
        }
        else
        {
            // Clearing prevents a replay queued for the previous clip from firing on a later
            // source.
            _pendingReplay = false;
        }
    }

    private void VideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Set before the pending check so replays arriving later take the direct rewind path.
        _mediaOpened = true;
        if (_pendingReplay)
        {
            // Intialize at Playing time with a new source
            // Play() call alone leaves Position at existing-playing last sec
            _pendingReplay = false;
            // Position is reset only after opening, when the media accepts a seek.
            VideoPlayer.Position = TimeSpan.Zero;
            VideoPlayer.Play();
        }
    }
}

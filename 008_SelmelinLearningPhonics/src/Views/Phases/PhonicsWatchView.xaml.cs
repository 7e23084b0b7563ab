using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>
	/// The video page: the intro narration plays first, then the video. When the video ends the
	/// ViewModel decides whether it plays again. A missing or failed video is reported to the
	/// ViewModel — no crash.
	/// </summary>
	public partial class PhonicsWatchView : UserControl
	{
		/// <summary>
		/// Resets only when a different URL arrives, so setting the same URL again does not replay
		/// the intro.
		/// </summary>
		private string? _startedUrl; // the video the intro has already been started for, so a re-render doesn't replay

		public PhonicsWatchView()
		{
			InitializeComponent();
		}

		private PhonicsWatchViewModel? Vm => DataContext as PhonicsWatchViewModel;

		private void View_Loaded(object sender, RoutedEventArgs e)
		{
			Vm?.OnViewLoaded();
			// Fire-and-forget; an exception inside StartWithIntroAsync is not observed here.
			_ = StartWithIntroAsync();
		}

		// The binding has set a new video source — start the intro for it.
		private void VideoPlayer_SourceUpdated(object? sender, DataTransferEventArgs e) => _ = StartWithIntroAsync();

		// Intro → video: the narration plays first, then the video plays.
		// VideoUrl is only set once its file exists, so the intro waits too.
		private async Task StartWithIntroAsync()
		{
			var url = Vm?.VideoUrl;
			// Both Loaded and the source update call this, so the URL check keeps one intro per
			// video.
			if (Vm == null || string.IsNullOrEmpty(url) || url == _startedUrl) return;
			_startedUrl = url;
			// Playback is manual, so the video stays stopped until the intro has finished.
			VideoPlayer.Stop();
			await Vm.PlayIntroAsync();
			// The view may unload while the intro is playing; in that case the video is not
			// started.
			if (!IsLoaded) return;
			VideoPlayer.Play();
		}

		// When the video ends the ViewModel decides whether it loops; a loop restarts the video only.
		private async void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
		{
			if (Vm == null || Vm.IsIntroVisible) return;       // the intro is playing — not the video
			// A loop rewinds to zero and replays the video only, without the intro.
			if (await Vm.HandleMediaEndedAsync() && IsLoaded) { VideoPlayer.Position = TimeSpan.Zero; VideoPlayer.Play(); }
		}

		// A video that fails to play is handed to the ViewModel.
		private void VideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e) => Vm?.HandleMediaFailed();
	}
}

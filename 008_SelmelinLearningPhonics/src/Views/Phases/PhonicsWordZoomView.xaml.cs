using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
	/// <summary>
	/// The word "zoom" phase. The ViewModel supplies the word one letter per item, some marked
	/// red; this view provides the zoom — a quick 1.2x pulse on every red letter, together — via
	/// the ViewModel's <c>ZoomRedRequested</c> hook.
	/// </summary>
	public partial class PhonicsWordZoomView : UserControl
	{
		/// <summary>
		/// One half of the pulse; with AutoReverse a full pulse takes twice this, 600 ms.
		/// </summary>
		private static readonly TimeSpan ZoomHalf = TimeSpan.FromMilliseconds(300); // up + down
		private const double ZoomScale = 1.2;

		public PhonicsWordZoomView()
		{
			InitializeComponent();
			DataContextChanged += (_, _) => AttachVm();
		}

		private PhonicsWordZoomViewModel? Vm => DataContext as PhonicsWordZoomViewModel;

		private void View_Loaded(object sender, RoutedEventArgs e) => AttachVm();

		private void AttachVm()
		{
			if (Vm == null) return;
			// Set before OnViewLoaded so the first zoom request already reaches this view.
			Vm.ZoomRedRequested = ZoomRedLettersAsync;
			Vm.OnViewLoaded();
		}

		// Every RED letter zooms together — a pulse up and back down over ZoomHalf.
		private async Task ZoomRedLettersAsync()
		{
			var boxes = new List<TextBlock>();
			var gen = WordItems.ItemContainerGenerator;
			foreach (var item in WordItems.Items)
			{
				if (item is not PhonicsWordSegment s || !s.IsRed) continue;
				// Items whose containers aren't generated yet, or are still empty, are skipped
				// rather than waited for.
				if (gen.ContainerFromItem(item) is not ContentPresenter cp
					|| VisualTreeHelper.GetChildrenCount(cp) == 0) continue;
				if (VisualTreeHelper.GetChild(cp, 0) is TextBlock tb) boxes.Add(tb);
			}
			// With no red letters it still waits 600 ms, so the step takes the same time either
			// way.
			if (boxes.Count == 0) { await Task.Delay(ZoomHalf + ZoomHalf); return; } // still hold the step's time

			var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
			foreach (var tb in boxes)
			{
				// Each letter gets a fresh transform, replacing any RenderTransform it had before.
				var scale = new ScaleTransform(1, 1);
				tb.RenderTransform = scale;
				var up = new DoubleAnimation(ZoomScale, ZoomHalf)
					{ AutoReverse = true, EasingFunction = ease };
				scale.BeginAnimation(ScaleTransform.ScaleXProperty, up);
				scale.BeginAnimation(ScaleTransform.ScaleYProperty, up);
			}
			// The 50 ms margin lets the reversed animations settle before the next step starts.
			await Task.Delay(ZoomHalf + ZoomHalf + TimeSpan.FromMilliseconds(50));
		}
	}
}

/*
 * Runs the listen phase's red-letter pulse when the ViewModel asks for it. AttachVm hands the
 * ViewModel the PulseRedRequested callback and then calls OnViewLoaded. It runs on both
 * DataContextChanged and Loaded, so that call can happen more than once. PulseRedLettersAsync
 * finds the rendered TextBlock of each red word segment through the ItemsControl's container
 * generator. It then animates each one's colour and scale together and completes once both have
 * played out and reversed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    public partial class PhonicsListenView : UserControl
    {
        // 200 ms up / 200 ms down red pulse.
        private static readonly System.TimeSpan PulseHalf = System.TimeSpan.FromMilliseconds(200);
        private const double PulseDarken = 0.78;  // red (#FF0000) -> ~#C60000
        private const double PulseScale = 1.18;

        public PhonicsListenView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => AttachVm();
        }

        private PhonicsListenViewModel? Vm => DataContext as PhonicsListenViewModel;

        private void View_Loaded(object sender, RoutedEventArgs e) => AttachVm();

        private void AttachVm()
        {
            if (Vm is null)
                return;

            Vm.PulseRedRequested = PulseRedLettersAsync;
            Vm.OnViewLoaded();
        }

        /// <summary>
        /// Pulses every red segment of the word: its colour darkens and it grows,
        /// then both settle back.
        /// </summary>
        private async Task PulseRedLettersAsync()
        {
            var targets = new List<TextBlock>();
            var generator = WordItems.ItemContainerGenerator;
            foreach (var item in WordItems.Items)
            {
                // Only PhonicsWordSegment items with IsRed set are pulsed; other items are
                // skipped.
                if (item is not PhonicsWordSegment segment || !segment.IsRed)
                    continue;
                // Items whose container is not generated yet, or has no visual child, are skipped
                // rather than failing.
                if (generator.ContainerFromItem(item) is not ContentPresenter cp
                    || VisualTreeHelper.GetChildrenCount(cp) == 0)
                    continue;
                if (VisualTreeHelper.GetChild(cp, 0) is TextBlock tb)
                    targets.Add(tb);
            }

            // With no red segment on screen the task completes at once, without the delay.
            if (targets.Count == 0)
                return;

            // Animating a brush only works through its own SolidColorBrush copy.
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            foreach (var tb in targets)
            {
                // A foreground that is not a SolidColorBrush, or is null, starts the pulse from
                // black.
                var baseColor = (tb.Foreground as SolidColorBrush)?.Color ?? Colors.Black;
                var brush = new SolidColorBrush(baseColor);
                tb.Foreground = brush;
                var scale = new ScaleTransform(1, 1);
                tb.RenderTransform = scale;

                var color = new ColorAnimation(Darken(baseColor), PulseHalf)
                {
                    AutoReverse = true,
                    EasingFunction = ease,
                };
                var grow = new DoubleAnimation(PulseScale, PulseHalf)
                {
                    AutoReverse = true,
                    EasingFunction = ease,
                };
                brush.BeginAnimation(SolidColorBrush.ColorProperty, color);
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }

            // 200 + 200 + 50 = 450 ms, so the awaiting caller resumes only after the reversed
            // animations have finished.
            await Task.Delay(PulseHalf + PulseHalf + System.TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// Each channel is scaled by 0.78 and truncated, so 255 becomes 198 (0xC6); FromRgb also
        /// makes the colour fully opaque.
        /// </summary>
        private static Color Darken(Color c) =>
            Color.FromRgb((byte)(c.R * PulseDarken), (byte)(c.G * PulseDarken), (byte)(c.B * PulseDarken));
    }
}

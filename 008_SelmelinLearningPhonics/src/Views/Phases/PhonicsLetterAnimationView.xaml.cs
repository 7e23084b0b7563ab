using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    /// <summary>
    /// LetterAnimationPhase — plays the phase's animations on the word groups
    /// of an <see cref="ItemsControl"/>, driven by the ViewModel's callbacks
    /// (hence the visual-tree walk below):
    ///
    ///  - ResetRequested clears leftover opacity, masks and transforms from a
    ///    prior pass.
    ///  - BlinkGroupRequested fades ONE group's grey word in and back out
    ///    (QuadraticEase, EaseInOut, reverses) while inflating the group
    ///    1 -> 1.15 and back.
    ///  - FillWordRequested sweeps the black words' left->right mask wipe
    ///    (0 -> 1) over the given duration, each group starting after the
    ///    previous ones in proportion to their measured widths, so the groups
    ///    sweep as one continuous word.
    ///  - ZoomWordRequested hides the black words, lights up every grey word
    ///    and scales each group 1 -> 1.1 and back.
    ///
    /// Each call runs UpdateLayout first and walks the visual tree (fine at
    /// phase-trigger frequency, not per frame).
    /// </summary>
    public partial class PhonicsLetterAnimationView : UserControl
    {
        // 250 ms out and 250 ms back, QuadraticEase EaseInOut.
        private const double BlinkScale = 1.15;
        /// <summary>
        /// Zoom lasts 400 ms up and 400 ms back, so a full zoom takes 800 ms.
        /// </summary>
        private const double ZoomScale = 1.1;
        private static readonly System.TimeSpan BlinkHalf = System.TimeSpan.FromMilliseconds(250);
        private static readonly System.TimeSpan ZoomHalf = System.TimeSpan.FromMilliseconds(400);

        public PhonicsLetterAnimationView()
        {
            InitializeComponent();
            // A new DataContext re-wires the callbacks, and Loaded does it again; both paths call
            // OnViewLoaded each time.
            DataContextChanged += (_, _) => AttachVm();
        }

        private PhonicsLetterAnimationViewModel? Vm => DataContext as PhonicsLetterAnimationViewModel;

        private void View_Loaded(object sender, RoutedEventArgs e) => AttachVm();

        private void AttachVm()
        {
            if (Vm is null)
                return;

            Vm.ResetRequested = ResetAll;
            Vm.BlinkGroupRequested = BlinkGroup;
            Vm.FillWordRequested = FillWordAsync;
            Vm.ZoomWordRequested = ZoomWordAsync;
            Vm.OnViewLoaded();
        }

        /// <summary>
        /// Clears the last pass's overlays and scale state so the groups start
        /// the next pass hidden and unscaled.
        /// </summary>
        private void ResetAll()
        {
            // Containers and ActualWidth may be stale until layout runs, so the tree walk would
            // miss new groups.
            GroupItems.UpdateLayout();

            foreach (var (root, grey, black) in CollectGroups())
            {
                ClearOverlay(grey);
                ClearOverlay(black);
                root.RenderTransform = null;
            }
        }

        /// <summary>
        /// Per group: fades the grey word in and back out while the whole group
        /// inflates and settles back.
        /// </summary>
        private void BlinkGroup(int index)
        {
            GroupItems.UpdateLayout();
            var groups = CollectGroups();
            // Out-of-range indices are ignored rather than thrown, including when containers are
            // not yet materialized.
            if (index < 0 || index >= groups.Count) return;

            var (root, grey, black) = groups[index];

            // Opacity 0 -> 1 -> 0.
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var blink = new DoubleAnimation(0, 1, BlinkHalf)
            {
                AutoReverse = true,
                EasingFunction = ease,
            };
            // Drop any reveal mask so the whole word blinks.
            grey.OpacityMask = null;
            grey.BeginAnimation(UIElement.OpacityProperty, blink);

            var scale = new ScaleTransform(1, 1);
            // A fresh transform per blink replaces any zoom or earlier blink transform on the
            // group.
            root.RenderTransform = scale;
            // With no From value, the scale animates from the transform's current value of 1 up to
            // 1.15.
            var inflate = new DoubleAnimation(BlinkScale, BlinkHalf)
            {
                AutoReverse = true,
                EasingFunction = ease,
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, inflate);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, inflate);
        }

        /// <summary>
        /// Sweeps every black word left -> right over the given duration (mask
        /// wipe 0 -> 1, each group's share of the time following its measured
        /// width), then holds the full word until the duration ends.
        /// </summary>
        private async Task FillWordAsync(double durationSec)
        {
            GroupItems.UpdateLayout();

            var groups = CollectGroups();
            if (groups.Count == 0) return;

            // The group Grid widths set each group's share of the sweep, e.g. widths 40 and 60
            // over 2 s give 0.8 s and 1.2 s.
            double total = groups.Sum(g => g.Grid.ActualWidth);
            // If nothing has a width yet, each group counts as 1, so the time is split evenly.
            if (total <= 0) total = groups.Count;

            double offset = 0;
            foreach (var (root, _, black) in groups)
            {
                // A zero-width group falls back to an average share, so offsets can sum past total
                // and the last sweeps can run over durationSec.
                double span = root.ActualWidth > 0 ? root.ActualWidth : total / groups.Count;
                // Begin is the time used by earlier groups; for example, a second group starting
                // after width 40 of 100 in 2 s begins at 0.8 s.
                BeginReveal(black,
                    TimeSpan.FromSeconds(durationSec * offset / total),
                    TimeSpan.FromSeconds(durationSec * span / total));
                offset += span;
            }

            // The caller's await ends at durationSec whatever the sweeps' own timings.
            await Task.Delay(System.TimeSpan.FromSeconds(durationSec));
        }

        /// <summary>
        /// Hides each black word, lights up each grey word and scales every
        /// group up to ZoomScale and back (QuadraticEase EaseInOut).
        /// </summary>
        private async Task ZoomWordAsync()
        {
            GroupItems.UpdateLayout();

            var groups = CollectGroups();

            foreach (var (root, grey, black) in groups)
            {
                ClearOverlay(black);
                LightUp(grey);

                BeginZoom(root);
            }

            // Awaits the full up-and-back zoom (800 ms) plus 50 ms of slack so the next step
            // starts after it settles.
            await Task.Delay(ZoomHalf + ZoomHalf + System.TimeSpan.FromMilliseconds(50));
        }

        /// <summary>
        /// Per group: outer Grid -> (grey word, black word) for every
        /// materialized container, found via the ItemsControl's generator so
        /// the per-group animations can target the visual tree directly.
        /// </summary>
        private List<(Grid Grid, TextBlock Grey, TextBlock Black)> CollectGroups()
        {
            var found = new List<(Grid Grid, TextBlock Grey, TextBlock Black)>();
            var generator = GroupItems.ItemContainerGenerator;
            // Only materialized containers are returned, so list positions can differ from item
            // indices if some are skipped.
            for (int i = 0; i < GroupItems.Items.Count; i++)
            {
                if (generator.ContainerFromIndex(i) is not ContentPresenter cp || VisualTreeHelper.GetChildrenCount(cp) == 0)
                    continue;
                // The template is expected to be a Grid whose children at positions 1 and 2 are
                // the grey and black words; position 0 is not used here.
                if (VisualTreeHelper.GetChild(cp, 0) is not Grid grid || VisualTreeHelper.GetChildrenCount(grid) < 3)
                    continue;
                if (VisualTreeHelper.GetChild(grid, 1) is not TextBlock playerWord)
                    continue;
                if (VisualTreeHelper.GetChild(grid, 2) is not TextBlock traceWord)
                    continue;
                found.Add((grid, playerWord, traceWord));
            }
            return found;
        }

        private static void ClearOverlay(TextBlock tb)
        {
            // Removing the animation first is required, because a running or held opacity
            // animation would override the local value set below.
            tb.BeginAnimation(UIElement.OpacityProperty, null);
            tb.OpacityMask = null;
            tb.Opacity = 0;       // invisible until a later animation shows it
        }

        // Left -> right wipe: a white/transparent gradient mask whose two stops
        // move together from offset 0 to 1, starting at begin and lasting span.
        private static void BeginReveal(TextBlock tb, TimeSpan begin, TimeSpan span)
        {
            var hidden = new GradientStop(Colors.White, 0);
            var shown = new GradientStop(Colors.Transparent, 0);
            // White is opaque in a mask, so the area left of the moving stops is shown and the
            // area to the right stays hidden.
            tb.OpacityMask = new LinearGradientBrush(new GradientStopCollection { hidden, shown })
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
            };
            // A held animation would override the local Opacity of 1.
            tb.BeginAnimation(UIElement.OpacityProperty, null);
            tb.Opacity = 1;
            // Both stops share one animation so they stay at the same offset, giving a hard edge
            // instead of a soft gradient.
            var animation = new DoubleAnimation(0, 1, span) { BeginTime = begin };
            hidden.BeginAnimation(GradientStop.OffsetProperty, animation);
            shown.BeginAnimation(GradientStop.OffsetProperty, animation);
        }

        /// <summary>
        /// Shows a word fully: full opacity, no mask, no running animation.
        /// </summary>
        private static void LightUp(TextBlock tb)
        {
            tb.BeginAnimation(UIElement.OpacityProperty, null);
            tb.OpacityMask = null;
            tb.Opacity = 1;
        }

        // Scales the group up to ZoomScale and back.
        private static void BeginZoom(Grid root)
        {
            var scale = new ScaleTransform(1, 1);
            root.RenderTransform = scale;
            var up = new DoubleAnimation(ZoomScale, ZoomHalf)
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, up);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, up);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// Development view for previewing the sound-check tile board. The groups
/// fill like a waterbucket left-to-right, one after the other, over a given
/// duration. Groups can be blinked and the completed word pulsed on demand.
/// This class is the test rig only.
/// </summary>
public partial class PhonicsDevSoundCheckView : UserControl
{
    private static readonly TimeSpan BlinkHalf = TimeSpan.FromMilliseconds(250);
    private const double BlinkScale = 1.15;

    public PhonicsDevSoundCheckView()
    {
        InitializeComponent();

        // Also attached on Loaded, since the DataContext may be set before or after the view
        // loads.
        DataContextChanged += (_, _) => AttachVm();
    }

    private PhonicsDevSoundCheckViewModel? Vm => DataContext as PhonicsDevSoundCheckViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        AttachVm();
    }

    private void AttachVm()
    {
        if (Vm is null)
        {
            return;
        }

        // Reassigning on every attach points the delegates at this view, even when Loaded and
        // DataContextChanged both fire.
        Vm.ResetRequested = ResetAll;
        Vm.BlinkGroupRequested = BlinkGroup;
        Vm.StretchRequested = Stretch;
        Vm.WordPulseRequested = WordPulse;
    }

    /// <summary>
    /// Collects each generated group's (panel, base word, overlay word) triple.
    /// The group item is a Grid holding the base TextBlock and the overlay
    /// that is revealed left to right; this is the part of the item template
    /// this dev view is allowed to reach into.
    /// </summary>
    private List<(Grid Group, TextBlock Base, TextBlock Overlay)> CollectGroups()
    {
        var list = new List<(Grid, TextBlock, TextBlock)>();
        ItemContainerGenerator gen = GroupItems.ItemContainerGenerator;

        for (int i = 0; i < GroupItems.Items.Count; i++)
        {
            // Containers not yet generated or templated are skipped, so the returned list can be
            // shorter than Items and indexes can shift.
            if (gen.ContainerFromIndex(i) is not ContentPresenter cp ||
                VisualTreeHelper.GetChildrenCount(cp) == 0)
            {
                continue;
            }

            // The template must be a Grid with at least three children; child 1 is the base word
            // and child 2 the overlay.
            if (VisualTreeHelper.GetChild(cp, 0) is not Grid group || VisualTreeHelper.GetChildrenCount(group) < 3)
            {
                continue;
            }

            if (VisualTreeHelper.GetChild(group, 1) is not TextBlock baseText)
            {
                continue;
            }

            if (VisualTreeHelper.GetChild(group, 2) is not TextBlock overlayText)
            {
                continue;
            }

            list.Add((group, baseText, overlayText));
        }

        return list;
    }

    private void ResetAll()
    {
        // Realises item containers first, or CollectGroups may find none to reset.
        GroupItems.UpdateLayout();

        foreach ((Grid group, TextBlock baseText, TextBlock overlay) in CollectGroups())
        {
            ClearOverlay(baseText);
            ClearOverlay(overlay);

            group.RenderTransform = null;
        }
    }

    private void BlinkGroup(int index)
    {
        var groups = CollectGroups();

        // Out-of-range indexes are ignored rather than thrown.
        if (index < 0 || index >= groups.Count)
        {
            return;
        }

        (Grid GroupPanel, TextBlock BaseText, TextBlock _) = groups[index];
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

        // Fades the base in from 0 and back, so it finishes where it started hidden unless
        // something else holds it.
        BaseText.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, BlinkHalf)
        {
            AutoReverse = true,
            EasingFunction = ease
        });

        var scale = new ScaleTransform(1, 1);
        // A fresh transform each time replaces any earlier pulse or blink rather than stacking
        // scales.
        GroupPanel.RenderTransform = scale;

        // No From value, so the scale goes from the transform's current 1 up to BlinkScale and
        // back over twice BlinkHalf.
        var anim = new DoubleAnimation(BlinkScale, BlinkHalf)
        {
            AutoReverse = true,
            EasingFunction = ease
        };

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private void Stretch(double durationSec)
    {
        // Forces measure and arrange so ActualWidth and the generated containers are current
        // before widths are read.
        GroupItems.UpdateLayout();

        var groups = CollectGroups();

        if (groups.Count == 0)
        {
            return;
        }

        double total = groups.Sum(g => g.Group.ActualWidth);

        if (total <= 0)
        {
            total = groups.Count; // equal shares if layout hasn't measured yet
        }

        double cumulative = 0;

        foreach ((Grid group, _, TextBlock overlay) in groups)
        {
            // An unmeasured group takes an equal share, so its width and the fallback total stay
            // consistent.
            double width = group.ActualWidth > 0 ? group.ActualWidth : total / groups.Count;
            // Each group's reveal starts when the groups before it would have finished, so widths
            // 100, 50 and 50 over 4 seconds begin at 0, 2 and 3 seconds and run 2, 1 and 1
            // seconds.
            TimeSpan begin = TimeSpan.FromSeconds(durationSec * cumulative / total);
            TimeSpan span = TimeSpan.FromSeconds(durationSec * width / total);

            BeginReveal(overlay, begin, span);
            cumulative += width;
        }
    }

    private void WordPulse()
    {
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

        foreach ((Grid GroupPanel, TextBlock BaseText, TextBlock Overlay) in CollectGroups())
        {
            ClearOverlay(Overlay);

            // A pulse is a result, not a cancellation - leave the base fully
            // lit rather than fading it back to invisible. The next Reset
            // clears it again.
            BaseText.BeginAnimation(OpacityProperty, null);
            BaseText.OpacityMask = null;
            BaseText.Opacity = 1;

            var scale = new ScaleTransform(1, 1);
            GroupPanel.RenderTransform = scale;

            var anim = new DoubleAnimation(BlinkScale, BlinkHalf)
            {
                AutoReverse = true,
                EasingFunction = ease
            };

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }

    private static void ClearOverlay(TextBlock tb)
    {
        // A bare null BeginAnimation releases the animation's hold, but the
        // property then resolves to its base value - not necessarily the
        // value this block showed (1 after a pulse). Set the resting value
        // explicitly: reset/fill both mean "overlay empty", and WordPulse
        // restores the base itself, so Opacity=0 is always right here.
        tb.BeginAnimation(OpacityProperty, null);
        tb.OpacityMask = null;
        tb.Opacity = 0;
    }

    private static void BeginReveal(TextBlock tb, TimeSpan begin, TimeSpan span)
    {
        var left = new GradientStop(Colors.White, 0);
        // Both stops start at offset 0, so the mask is fully transparent until the animation's
        // BeginTime.
        var right = new GradientStop(Colors.Transparent, 0);

        tb.OpacityMask = new LinearGradientBrush(
            new GradientStopCollection { left, right })
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5)
        };

        // Clear any opacity animation still holding the block, or the mask
        // can never show through it.
        tb.BeginAnimation(OpacityProperty, null);
        tb.Opacity = 1;

        var anim = new DoubleAnimation(0, 1, span) { BeginTime = begin };

        // Both stops move together from offset 0 to 1, so the hard white-to-transparent edge
        // sweeps left to right and uncovers the overlay.
        left.BeginAnimation(GradientStop.OffsetProperty, anim);
        right.BeginAnimation(GradientStop.OffsetProperty, anim);
    }
}

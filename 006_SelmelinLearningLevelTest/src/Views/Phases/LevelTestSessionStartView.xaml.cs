/*
 * Manages focus and step animation for the session start phase. While loaded, it listens to the
 * view model's StepChanged event to play a fade-and-slide. On unload it detaches and stops the
 * view model's advance timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selmelin.Learning.LevelTest.ViewModels.Phases;

namespace Selmelin.Learning.LevelTest.Views.Phases;

public partial class LevelTestSessionStartView : UserControl
{
    private LevelTestSessionStartViewModel? _vm;

    public LevelTestSessionStartView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // The step-slide subscription lives on Loaded/Unloaded rather than the constructor.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LevelTestSessionStartViewModel vm)
        {
            // Resubscribing is skipped when the view reloads with the same view model, and any
            // previous view model is detached, so each step plays the slide once.
            if (!ReferenceEquals(_vm, vm))
            {
                if (_vm is not null)
                {
                    _vm.StepChanged -= PlayStepSlide;
                }

                _vm = vm;
                _vm.StepChanged += PlayStepSlide;
            }
        }

        // Land on the name field.
        NameTextBox.Focus();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.StepChanged -= PlayStepSlide;
            // Stops the view model's advance timer along with the unsubscription, which ties the
            // timer to this view's lifetime.
            _vm.StopAdvanceTimer();
            _vm = null;
        }
    }

    /// <summary>Soft fade + slide between steps (~340 ms).</summary>
    private void PlayStepSlide()
    {
        CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
        TimeSpan duration = TimeSpan.FromMilliseconds(340);

        // Starting a new animation replaces any one still running, so a quick second step restarts
        // 40 units to the left and fully transparent.
        StepShift.BeginAnimation(
            System.Windows.Media.TranslateTransform.XProperty,
            new DoubleAnimation(-40, 0, duration) { EasingFunction = ease });
        StepHost.BeginAnimation(
            OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
    }
}

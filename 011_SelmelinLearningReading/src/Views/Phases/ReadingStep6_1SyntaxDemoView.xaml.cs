/*
 * Moves and presses the syntax demo's pointer hand as the view model's HandTarget and HandPressed
 * properties change. The view holds one PropertyChanged subscription, taken on DataContext change
 * or on load and dropped on unload after telling the view model to stop. Moves run at Loaded
 * dispatcher priority, after pending layout, so the target element's position can be measured.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Reading.ViewModels.Phases;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep6_1SyntaxDemoView : UserControl
{
    /// <summary>
    /// The one view model this view is subscribed to; null after unload.
    /// </summary>
    private ReadingStep6_1SyntaxDemoViewModel? _vm;

    public ReadingStep6_1SyntaxDemoView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Unsubscribes from the old view model before subscribing to the new one.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = e.NewValue as ReadingStep6_1SyntaxDemoViewModel;

        if (_vm is not null)
            _vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// Covers a reload after unload, when the unchanged DataContext raises no DataContextChanged.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_vm is null && DataContext is ReadingStep6_1SyntaxDemoViewModel vm)
        {
            _vm = vm;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    /// <summary>
    /// Stops the demo before dropping the subscription.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _vm?.StopForLeave();
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    // ------------------------------------------------------------- hand -

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ReadingStep6_1SyntaxDemoViewModel.HandTarget):
                MoveHand(_vm?.HandTarget);
                break;
            case nameof(ReadingStep6_1SyntaxDemoViewModel.HandPressed):
                PressHand(_vm?.HandPressed ?? false);
                break;
        }
    }

    // 지정한 단어/버튼 위로 손을 이동한다. 중심 = 요소 중심, 커서 팁 오프셋(10, 6).
    // 손 등장(숨김 상태)일 때는 출현 직전에 바로 좌표를 잡아 슬라이드가 보이지 않게 한다.
    private void MoveHand(object? target)
    {
        // A null target hides the hand at once and cancels any glide.
        if (target is null)
        {
            // BeginAnimation(null)로 진행 중인 애니메이션을 없애고 손을 숨긴다.
            Hand.BeginAnimation(Canvas.LeftProperty, null);
            Hand.BeginAnimation(Canvas.TopProperty, null);
            Hand.Visibility = Visibility.Collapsed;
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            var element = FindElementFor(target);
            if (element is null)
            {
                Hand.Visibility = Visibility.Collapsed;
                return;
            }

            // E.g. a 100 by 40 element at canvas (200, 50) has center (250, 70), so the hand goes
            // to (240, 64).
            var center = element.TranslatePoint(
                new Point(element.ActualWidth / 2.0, element.ActualHeight / 2.0), HandCanvas);

            var targetLeft = center.X - 10.0;
            var targetTop = center.Y - 6.0;
            var ms = _vm?.HandTravelMs ?? 0;

            // A hidden hand or a nonpositive travel time jumps straight there; clearing the
            // animations first lets the local values show instead of held animated ones.
            if (Hand.Visibility != Visibility.Visible || ms <= 0)
            {
                Hand.BeginAnimation(Canvas.LeftProperty, null);
                Hand.BeginAnimation(Canvas.TopProperty, null);
                Canvas.SetLeft(Hand, targetLeft);
                Canvas.SetTop(Hand, targetTop);
                Hand.Visibility = Visibility.Visible;
                return;
            }

            // Both axes glide from the current position with the same duration and ease.
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            Hand.BeginAnimation(Canvas.LeftProperty,
                new DoubleAnimation(targetLeft, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
            Hand.BeginAnimation(Canvas.TopProperty,
                new DoubleAnimation(targetTop, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PressHand(bool pressed)
    {
        // Scales to 0.78 when pressed and back to 1 when released, over 110 ms, with one animation
        // for both axes.
        var anim = new DoubleAnimation(pressed ? 0.78 : 1.0, TimeSpan.FromMilliseconds(110));
        HandScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        HandScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private FrameworkElement? FindElementFor(object target)
    {
        // Buttons and sub-items are searched in ButtonsHost, others in WordsHost, matching a
        // tagged Border whose DataContext is the target itself.
        var inButtons = target is ReadingSyntaxComponentButton || target is ReadingSyntaxSubItem;
        var host = inButtons ? ButtonsHost : WordsHost;
        return FindDescendant(host, fe =>
            fe is Border b
            && (Equals(b.Tag, "word") || Equals(b.Tag, "button") || Equals(b.Tag, "sub"))
            && ReferenceEquals(fe.DataContext, target));
    }

    /// <summary>
    /// Depth-first search returning the first matching descendant, or null; the root is not tested.
    /// </summary>
    private static FrameworkElement? FindDescendant(DependencyObject root, Func<FrameworkElement, bool> match)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && match(fe))
                return fe;

            var found = FindDescendant(child, match);
            if (found is not null)
                return found;
        }

        return null;
    }
}

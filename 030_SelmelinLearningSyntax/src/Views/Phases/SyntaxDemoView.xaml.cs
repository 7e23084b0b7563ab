/*
 * Moves a hand image over word and button elements as the demo view model's HandTarget and
 * HandPressed properties change. The view subscribes to the view model's PropertyChanged when
 * DataContext changes, or at Loaded if nothing is attached yet, and on unload stops the view model
 * and unsubscribes. To move the hand, it finds the element bound to the target, converts that
 * element's centre to canvas coordinates, and then either jumps there or animates over
 * HandTravelMs. Pressing briefly scales the hand down. SyntaxDemoAnim holds two fixed animation
 * durations.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Syntax.ViewModels.Phases;

namespace Selmelin.Learning.Syntax.Views.Phases;

public partial class SyntaxDemoView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when DataContext
    /// changes or the view unloads.
    /// </summary>
    private SyntaxDemoViewModel? _vm;
    public SyntaxDemoView() => InitializeComponent();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = e.NewValue as SyntaxDemoViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// Attaches only when no view model is held yet, so an earlier subscription from
    /// OnDataContextChanged isn't doubled.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 고속 초기 배치는 보이지 않는 상태로 간다 — Loaded 시점엔 FAST 들리기 전이라 손이 단어 옆에 떠있는
        // 문제가 있었다. 손은 FAST 시작 시 오버레이(한 번에 한 단어)로 보인다.
        if (_vm == null && DataContext is SyntaxDemoViewModel vm)
        {
            _vm = vm;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The view model is stopped before unsubscribing, and _vm is cleared so a later Loaded can
        // attach again.
        _vm?.StopForLeave();
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SyntaxDemoViewModel.HandTarget)) MoveHand(_vm?.HandTarget);
        else if (e.PropertyName == nameof(SyntaxDemoViewModel.HandPressed)) PressHand(_vm?.HandPressed == true);
    }

    private void MoveHand(object? target)
    {
        // Hiding happens at once, not deferred; passing null to BeginAnimation drops any running
        // move so it can't continue while hidden.
        if (target == null)
        {
            // 숨김은 버블·버튼 전환보다 먼저 랜드마크에 남겨 버블이 빈 자리를 밟지 않게 한다.
            Hand.BeginAnimation(Canvas.LeftProperty, null);
            Hand.BeginAnimation(Canvas.TopProperty, null);
            Hand.Visibility = Visibility.Collapsed;
            return;
        }
        // Deferred to Loaded priority so newly generated items have been laid out before their
        // positions are read.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var el = FindElementFor(target);
            if (el == null) { Hand.Visibility = Visibility.Collapsed; return; }
            // 손가락 끝(중앙 텍스트 줄 — 손 이미지 안의 고정 위치)이 단어 중심에 오도록.
            var c = el.TranslatePoint(new Point(el.ActualWidth / 2, el.ActualHeight / 2), HandCanvas);
            // Fixed fingertip offset inside the hand image; a word centred at (200, 50) puts the
            // hand's corner at (190, 44).
            const double fx = 10, fy = 6;
            double x = c.X - fx, y = c.Y - fy;
            var travel = _vm?.HandTravelMs ?? 0;
            // A hidden hand or zero travel time jumps straight to the spot; running animations are
            // cleared first, because they would otherwise override SetLeft and SetTop.
            if (Hand.Visibility != Visibility.Visible || travel <= 0)
            {
                Hand.BeginAnimation(Canvas.LeftProperty, null);
                Hand.BeginAnimation(Canvas.TopProperty, null);
                Canvas.SetLeft(Hand, x); Canvas.SetTop(Hand, y);
                Hand.Visibility = Visibility.Visible;
            }
            else
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                Hand.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(x, TimeSpan.FromMilliseconds(travel)) { EasingFunction = ease });
                Hand.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(y, TimeSpan.FromMilliseconds(travel)) { EasingFunction = ease });
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PressHand(bool pressed)
    {
        // Shrinks to 78% when pressed and returns to 100% over 110 ms; one animation drives both
        // axes so the hand keeps its proportions.
        var a = new DoubleAnimation(pressed ? 0.78 : 1.0, TimeSpan.FromMilliseconds(110));
        HandScale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        HandScale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    /// <summary>연기 대상(단어 Border / 연주 버튼) 시각 요소 찾기 — 부분 어간 Border도 같은 모델이면 nl_word(랜드마크 파악용).</summary>
    private FrameworkElement? FindElementFor(object target)
    {
        // Buttons and sub-items are searched in ButtonsHost, all other targets in WordsHost; a
        // match must be a tagged Border whose DataContext is the same object as the target.
        ItemsControl host = target is SyntaxComponentButton or SyntaxSubItem ? ButtonsHost : WordsHost;
        return FindDescendant(host, fe => fe is Border b && (Equals(b.Tag, "word") || Equals(b.Tag, "sub") || Equals(b.Tag, "button")) && ReferenceEquals(fe.DataContext, target));
    }

    /// <summary>
    /// Depth-first, parent before children, returning the first match or null.
    /// </summary>
    private static FrameworkElement? FindDescendant(DependencyObject root, Func<FrameworkElement, bool> match)
    {
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is FrameworkElement fe && match(fe)) return fe;
            if (FindDescendant(c, match) is { } sub) return sub;
        }
        return null;
    }
}

/// <summary>수신자 역할 데모 애니메이션 공용 상수 — 블록 밑줄 그어짐(4칸 기준) / 슬래시 긋기.</summary>
public static class SyntaxDemoAnim
{
    public static Duration UnderlineDraw { get; } = new(TimeSpan.FromMilliseconds(900));
    public static Duration SlashDraw { get; } = new(TimeSpan.FromMilliseconds(400));
}

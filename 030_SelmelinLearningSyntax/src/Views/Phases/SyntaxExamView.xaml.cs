/*
 * Positions a hint bubble (Guide) on an overlay canvas (GuideLayer) so that it points at the
 * answer box, word chunk, split button or button row that the view model names in GuideSpot. It
 * also passes focus, Enter and text edits between the answer boxes and the view model. Changes
 * come from many sources: the data context, layout sizes, box loading and focus, view-model
 * properties and menus opening. Each of these calls QueueGuide, which merges them into one
 * PlaceGuide call on the dispatcher. PlaceGuide either slides the bubble within its current dock
 * or fades it out and shows it again, and _version stops delayed fade callbacks from acting on an
 * older placement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelin.Learning.Syntax.ViewModels.Phases;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>
/// 제출 화면의 보기 쪽 처리: 안내 말풍선의 자리 잡기와 제출 박스 포커스.
/// </summary>
public partial class SyntaxExamView : UserControl
{
    /// <summary>
    /// FadeOut hides the bubble, FadeIn shows it or its words, and Slide moves it within the same
    /// dock.
    /// </summary>
    private static readonly Duration FadeOut = TimeSpan.FromSeconds(0.15),
        FadeIn = TimeSpan.FromSeconds(0.25),
        Slide = TimeSpan.FromSeconds(0.25);
    /// <summary>
    /// LowGap spaces the bubble below an answer box, BenchTailX is the fixed tail offset in the
    /// button-row dock, and SideMargin bounds the horizontal range and the menu-avoiding position.
    /// </summary>
    private const double LowGap = 22, BenchTailX = 48, SideMargin = 40;

    /// <summary>
    /// The view model whose PropertyChanged and button events are currently subscribed. Attach is
    /// the only place that changes it, so those subscriptions stay paired with it.
    /// </summary>
    private SyntaxExamViewModel? _vm;
    /// <summary>
    /// This value can refer to a group whose box is gone. PlaceGuide uses it only while the group
    /// shows a box and still has an entry in _boxes.
    /// </summary>
    private SyntaxChunkGroup? _focused;
    /// <summary>
    /// Maps each group to its most recently loaded answer box. The Unloaded handler removes an
    /// entry only if it still points at the box being unloaded.
    /// </summary>
    private readonly Dictionary<SyntaxChunkGroup, TextBox> _boxes = [];
    /// <summary>
    /// True from the moment a placement is queued until it runs, so repeated requests add no
    /// further dispatcher calls.
    /// </summary>
    private bool _queued;
    // 지금 말풍선이 붙은 자리("bench", "low", "up"). 같은 자리면 미끄러지듯 옮기고,
    // 바뀌면 사라진 뒤 새로 띄운다.
    private string? _dock;
    // HintParts가 다른 목록으로 바뀔 때만 말풍선 글자를 다시 채우고 서서히 보인다.
    private IReadOnlyList<SyntaxGuidePart>? _parts;
    /// <summary>
    /// Raised by every placement and every hide. ShowPlaced compares the value it captured, so a
    /// fade-out that finishes late does not place the bubble at an outdated position.
    /// </summary>
    private int _version;

    public SyntaxExamView()
    {
        InitializeComponent();
        // A new data context swaps the subscriptions, and anything that is not this view model
        // detaches.
        DataContextChanged += (_, e) => Attach(e.NewValue as SyntaxExamViewModel);
        Unloaded += (_, _) => Attach(null);
        // Unloaded detached the view model, so loading again reattaches it and asks for a fresh
        // placement.
        Loaded += (_, _) => { Attach(DataContext as SyntaxExamViewModel); QueueGuide(); };
        // 배치 크기가 바뀌면 자리를 다시 잡는다.
        GuideLayer.SizeChanged += (_, _) => QueueGuide();
        WordsHost.SizeChanged += (_, _) => QueueGuide();
    }

    /// <summary>
    /// 제출 박스가 로드되면 묶음과 이어 두고 묶음의 포커스 요청을 받는다.
    /// </summary>
    private void Box_Loaded(object sender, RoutedEventArgs e)
        {
            // Ignores boxes that are not bound to a chunk group.
            if (sender is not TextBox box || box.DataContext is not SyntaxChunkGroup group) return;
            group.FocusRequested -= OnFocusRequested;
            group.FocusRequested += OnFocusRequested;
            // A box loaded later for the same group replaces the earlier one.
            _boxes[group] = box;
            box.Unloaded += (_, _) =>
            {
                group.FocusRequested -= OnFocusRequested;
                // Skips the removal when a newer box has already taken this group's entry.
                if (_boxes.TryGetValue(group, out TextBox? b) && b == box) _boxes.Remove(group);
            };
            // 박스가 만들어지기 전에 온 포커스 요청은 여기서 받는다.
            if (group.TakeFocusWish()) FocusBox(box);
            QueueGuide();

            void OnFocusRequested(object? _, EventArgs __) => FocusBox(box);
        }

    /// <summary>
    /// 마지막으로 키보드 포커스를 받은 묶음을 안내 기준으로 기억한다.
    /// </summary>
    private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: SyntaxChunkGroup g })
        {
            _focused = g;
            QueueGuide();
        }
    }

    private void Attach(SyntaxExamViewModel? vm)
        {
            // Reattaching the same view model would add a second copy of each handler, so it
            // returns early.
            if (_vm == vm) return;
            if (_vm is not null)
            {
                _vm.PropertyChanged -= OnVmChanged;
                foreach (SyntaxComponentButton b in _vm.ComponentButtons) b.PropertyChanged -= OnButtonChanged;
            }
            _vm = vm;
            if (_vm is not null)
            {
                _vm.PropertyChanged += OnVmChanged;
                foreach (SyntaxComponentButton b in _vm.ComponentButtons) b.PropertyChanged += OnButtonChanged;
            }
        }

    private void OnVmChanged(object? s, PropertyChangedEventArgs e)
        {
            // Only the guide step and its visibility affect placement; other properties are
            // ignored.
            if (e.PropertyName is nameof(SyntaxExamViewModel.GuideSpot) or nameof(SyntaxExamViewModel.IsGuideVisible)) QueueGuide();
        }

    private void OnButtonChanged(object? s, PropertyChangedEventArgs e)
        {
            // 메뉴가 열리거나 닫히면 말풍선이 메뉴를 피해 자리를 다시 잡는다.
            if (e.PropertyName == nameof(SyntaxComponentButton.IsOpen)) QueueGuide();
        }

    /// <summary>
    /// 연달아 들어온 변경을 모아 한 번만 자리를 잡는다.
    /// </summary>
    private void QueueGuide()
        {
            if (_queued) return;
            _queued = true;
            // The flag is cleared before PlaceGuide runs, so a change made during placement can
            // queue one more pass. Loaded priority runs after layout, so ActualWidth and
            // TranslatePoint reflect current sizes.
            Dispatcher.BeginInvoke(() => { _queued = false; PlaceGuide(); }, DispatcherPriority.Loaded);
        }

    /// <summary>
    /// 말풍선의 자리와 꼬리 방향을 현재 안내 단계에 맞춘다.
    /// 같은 자리면 미끄러지듯 옮기고, 자리가 바뀌면 사라진 뒤 새로 띄운다.
    /// </summary>
    private void PlaceGuide()
    {
        SyntaxExamViewModel? vm = _vm;
        // Before the first layout the layer width is 0. A later SizeChanged event queues placement
        // again.
        if (vm is null || !IsLoaded || GuideLayer.ActualWidth <= 0) return;
        if (!vm.IsGuideVisible || vm.GuideSpot == SyntaxGuideSpot.None || vm.HintParts.Count == 0)
        {
            HideGuide();
            return;
        }
        // The test compares references, so a new list with equal contents counts as changed, while
        // items changed inside the same list do not.
        bool partsChanged = !ReferenceEquals(_parts, vm.HintParts);
        if (partsChanged) { _parts = vm.HintParts; Guide.Parts = vm.HintParts; }
        // The width is measured after new parts are assigned, so it matches the text about to
        // show.
        double w = Guide.MeasureWidth();

        // 말풍선이 머물 가로 범위.
        IReadOnlyList<SyntaxChunkGroup> groups = vm.ChunkGroups;
        FrameworkElement? firstEng = EngOf(groups.FirstOrDefault());
        FrameworkElement? lastEng = EngOf(groups.LastOrDefault());
        // The bubble stays between the left edge of the first chunk (or SideMargin) and the larger
        // of two values: the right edge of the last chunk, or the layer width minus SideMargin.
        // For example, a layer 800 wide with the last chunk ending at 700 gives a maxCard of 760.
        double minCard = firstEng is not null ? At(firstEng).X : SideMargin;
        double maxCard = Math.Max(lastEng is not null ? At(lastEng).X + lastEng.ActualWidth : 0,
            GuideLayer.ActualWidth - SideMargin);

        string dock;
        (SyntaxGuideTail tail, double tailX, double x, double top) target;
        switch (vm.GuideSpot)
        {
            case SyntaxGuideSpot.Buttons:
                dock = "bench";
                target.tail = SyntaxGuideTail.Down;
                target.top = At(RoleBar).Y - 16 - 54;  // 버튼 줄 위로 간격(16)과 말풍선 높이(54)만큼 올린다.
                target.x = SideMargin;
                target.tailX = BenchTailX;
                // Only the button-row dock can collide with an open component menu, so it is the
                // only case that checks for one.
                target.x = AvoidOpenMenu(target.x, target.top, w);
                break;
            case SyntaxGuideSpot.Box:
                dock = "low";
                target.tail = SyntaxGuideTail.Up;
                // 포커스된 박스, 없으면 안내 대상 묶음의 박스, 그마저 없으면 처음 보이는 박스.
                SyntaxChunkGroup? anchor = _focused is { ShowBox: true }
                        && _boxes.ContainsKey(_focused) ? _focused : vm.GuideTarget;
                // If the chosen anchor has no visible box, the first visible box in the map is
                // used. If no box is visible at all, the bubble hides.
                TextBox? first = anchor is not null && _boxes.TryGetValue(anchor, out TextBox? b)
                        && b.IsVisible ? b : _boxes.Values.FirstOrDefault(b2 => b2.IsVisible);
                if (first is null) { HideGuide(); return; }
                Point p = At(first);
                // Places the top below the box by LowGap, minus 16 so that the upward tail reaches
                // toward the box.
                target.top = p.Y + first.ActualHeight + LowGap - 16;
                (target.x, target.tailX) = Fit(p.X + first.ActualWidth / 2, w, minCard, maxCard);
                break;
            default:
                dock = "up";
                target.tail = SyntaxGuideTail.Down;
                target.top = At(GuideSlot).Y;
                FrameworkElement? box = vm.GuideSpot == SyntaxGuideSpot.Gap ? FirstGap() : EngOf(vm.GuideTarget);
                // With nothing to point at, the bubble starts at minCard with its tail centred.
                if (box is null) { target.x = minCard; target.tailX = w / 2; break; }
                double bt = At(box).X + box.ActualWidth / 2;
                (target.x, target.tailX) = Fit(bt, w, minCard, maxCard);
                break;
        }
        int version = ++_version;

        // 자리가 같으면 미끄러지듯 옮기고, 바뀌면 사라진 뒤 새로 띄운다.
        if (_dock is null || _dock != dock || Guide.Tail != target.tail)
        {
            // Fades out only a bubble that was docked and visible. A hidden or new bubble is
            // placed at once.
            bool wasShown = _dock is not null && Guide.Opacity > 0.01;
            _dock = dock;
            if (wasShown)
            {
                DoubleAnimation fade = Ease(Guide.Opacity, 0, FadeOut);
                fade.Completed += (_, _) => ShowPlaced();
                Guide.BeginAnimation(OpacityProperty, fade);
            }
            else ShowPlaced();
            return;
        }

        Guide.BeginAnimation(SyntaxGuideBubble.BodyWidthProperty, Ease(Guide.BodyWidth, w, Slide));
        Guide.BeginAnimation(SyntaxGuideBubble.TailXProperty, Ease(Guide.TailX, target.tailX, Slide));
        // Canvas offsets are NaN until first set. In that case the animation starts at the target,
        // so nothing slides in from the corner.
        Guide.BeginAnimation(Canvas.LeftProperty, Ease(double.IsNaN(Canvas.GetLeft(Guide)) ? target.x : Canvas.GetLeft(Guide), target.x, Slide));
        Guide.BeginAnimation(Canvas.TopProperty, Ease(double.IsNaN(Canvas.GetTop(Guide)) ? target.top : Canvas.GetTop(Guide), target.top, Slide));
        // New words fade in while the body resizes.
        if (partsChanged) Guide.WordsElement.BeginAnimation(OpacityProperty, Ease(0, 1, FadeIn));

        // 목표 지점을 가리키면서 [left, right] 범위에 들어가는 왼쪽 위치와 꼬리 위치.
        static (double x, double tailX) Fit(double target, double w, double left, double right)
        {
            const double Inset = 34; // 꼬리가 몸통 가장자리에서 떨어지는 최소 거리.
            // Example with target 300, w 200, range 40 to 760: lo becomes max(40, 134) = 134,
            // which keeps the tail Inset (34) from the right edge.
            double lo = Math.Max(left, target - (w - Inset));
            lo = Math.Min(lo, target - Inset);
            // Then the body's right edge is kept at or before right, and lo is never negative. If
            // both limits cannot hold, the right limit wins.
            lo = Math.Max(Math.Min(lo, right - w), 0);
            // The tail is clamped to the body minus Inset on each side and returned relative to
            // lo. In the example this gives (134, 166). A target of 100 gives (40, 60).
            double tailX = Math.Min(Math.Max(target, lo + Inset), lo + w - Inset);
            return (lo, tailX - lo);
        }

        // 새 자리에 놓고 서서히 띄운다. 그 사이 다시 놓였으면(판이 바뀌면) 두지 않는다.
        void ShowPlaced()
        {
            // A newer placement or hide has happened since this fade started.
            if (version != _version) return;
            // Clearing the animations releases their held values, so the local values set below
            // take effect.
            Guide.BeginAnimation(SyntaxGuideBubble.BodyWidthProperty, null);
            Guide.BeginAnimation(SyntaxGuideBubble.TailXProperty, null);
            Guide.BeginAnimation(Canvas.LeftProperty, null);
            Guide.BeginAnimation(Canvas.TopProperty, null);
            Guide.Tail = target.tail;
            Guide.BodyWidth = w;
            Guide.TailX = target.tailX;
            Canvas.SetLeft(Guide, target.x);
            Canvas.SetTop(Guide, target.top);
            Guide.BeginAnimation(OpacityProperty, Ease(0, 1, FadeIn));
        }
    }

    /// <summary>
    /// 말풍선을 서서히 숨긴다.
    /// </summary>
    private void HideGuide()
        {
            // Clearing the dock makes the next placement fade in rather than slide from a hidden
            // spot.
            _version++;
            _dock = null;
            Guide.BeginAnimation(OpacityProperty, Ease(Guide.Opacity, 0, FadeOut));
        }

    /// <summary>
    /// 열린 버튼 메뉴와 겹치면 말풍선을 메뉴 왼쪽, 자리가 없으면 오른쪽으로 비킨다.
    /// </summary>
    private double AvoidOpenMenu(double x, double top, double w)
    {
        // An open menu is found as a visible Canvas bound to an open button, and its first child
        // is the menu panel. Only the first overlapping menu moves the bubble.
        foreach (Canvas menu in Descendants<Canvas>(ButtonsHost))
        {
            if (!menu.IsVisible || menu.DataContext is not SyntaxComponentButton { IsOpen: true }
                || menu.Children.Count == 0 || menu.Children[0] is not FrameworkElement panel) continue;
            Point p = At(panel);
            double left = p.X, right = p.X + panel.ActualWidth;
            // The bubble's bottom uses the same 54 height and 16 gap as the button-row placement.
            double bottom = top + 54 + 16;
            // Adds 8 on each side horizontally, so a bubble that merely touches the panel counts
            // as overlapping.
            bool overlaps = x + w > left - 8 && x < right + 8 && bottom > p.Y && top < p.Y + panel.ActualHeight;
            if (!overlaps) continue;
            double toLeft = left - 16 - w;
            // The bubble moves left of the panel when that still leaves SideMargin; otherwise it
            // moves 16 past the panel's right edge.
            return toLeft >= SideMargin ? toLeft : right + 16;
        }
        return x;
    }

    /// <summary>안내 층 기준의 왼쪽 위 좌표.</summary>
    private Point At(FrameworkElement e) => e.TranslatePoint(new Point(0, 0), GuideLayer);

    /// <summary>묶음의 "Eng" 요소. 없거나 보이지 않으면 null.</summary>
    private FrameworkElement? EngOf(SyntaxChunkGroup? g)
        {
            // The result is null when the group has no generated ContentPresenter or no template.
            if (g is null || WordsHost.ItemContainerGenerator.ContainerFromItem(g) is not ContentPresenter cp ||
                cp.ContentTemplate is null) return null;
            return cp.ContentTemplate.FindName("Eng", cp) as FrameworkElement is { IsVisible: true } e ? e : null;
                }

    /// <summary>처음 보이는 나누기 버튼.</summary>
    private FrameworkElement? FirstGap() => Descendants<Button>(WordsHost)
        .FirstOrDefault(b => b.IsVisible && AutomationProperties.GetName(b) == "여기서 나누기");

    /// <summary>
    /// Walks the visual tree depth-first, yielding each match before its own descendants.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(root, i);
                if (c is T t) yield return t;
                foreach (T d in Descendants<T>(c)) yield return d;
            }
        }

    /// <summary>
    /// 끝으로 갈수록 느려지는 애니메이션.
    /// </summary>
    private static DoubleAnimation Ease(double from, double to, Duration d) => new DoubleAnimation(from, to, d)
    {
        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
    };

    /// <summary>
    /// Focus is deferred to Loaded priority so it applies after the box is laid out, and the caret
    /// goes to the end of the text.
    /// </summary>
    private static void FocusBox(TextBox box) => box.Dispatcher.BeginInvoke(() =>
    {
        box.Focus();
        Keyboard.Focus(box);             // 키보드 포커스도 함께 잡는다.
        box.CaretIndex = box.Text.Length;
    }, DispatcherPriority.Loaded);

    private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter is marked handled so the box does not also process it, and the group is
            // submitted through the view model.
            if (e.Key != Key.Enter || sender is not TextBox { DataContext: SyntaxChunkGroup g }) return;
            e.Handled = true;
            (DataContext as SyntaxExamViewModel)?.Enter(g);
        }

    /// <summary>
    /// Every edit, including ones set through binding, notifies the view model.
    /// </summary>
    private void Box_TextChanged(object sender, TextChangedEventArgs e) =>
        (DataContext as SyntaxExamViewModel)?.AnswerChanged();

}

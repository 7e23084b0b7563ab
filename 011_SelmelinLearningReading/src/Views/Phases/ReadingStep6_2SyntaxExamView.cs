/*
 * Positions an animated hint bubble (Guide) on GuideLayer over the exam's English chunks, split
 * buttons, answer boxes or role bar, according to the view model's GuideSpot. View-model and
 * button property changes, size changes, box loads and box focus all call QueueGuide, which merges
 * them into one PlaceGuide pass at Loaded priority. PlaceGuide picks a dock, a tail direction and
 * coordinates. If the dock or tail changed, it fades the bubble out and then jumps it to the new
 * place; otherwise it slides the bubble there. Answer boxes are tracked per chunk group so that
 * focus requests and Enter keys reach the right group.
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
using Selmelin.Learning.Reading.ViewModels.Phases;

namespace Selmelin.Learning.Reading.Views.Phases
{
    public partial class ReadingStep6_2SyntaxExamView : UserControl
    {
        /// <summary>
        /// These are layout constants in device-independent pixels. SideMargin is the left bound
        /// when there is no English chunk, and BenchTailX is the fixed tail offset for the bench
        /// dock.
        /// </summary>
        private const double LowGap = 22.0;
        private const double BenchTailX = 48.0;
        private const double SideMargin = 40.0;
        private static readonly Duration FadeOut = TimeSpan.FromSeconds(0.15);
        private static readonly Duration FadeIn = TimeSpan.FromSeconds(0.25);
        private static readonly Duration Slide = TimeSpan.FromSeconds(0.25);

        /// <summary>
        /// Attach keeps the PropertyChanged handlers on this view model and on its ComponentButtons
        /// in step with this field.
        /// </summary>
        private ReadingStep6_2SyntaxExamViewModel _vm;
        /// <summary>
        /// Holds the loaded answer box for each chunk group. On Unload an entry is removed only if
        /// it still holds that same box, so a newer box for the group is kept.
        /// </summary>
        private readonly Dictionary<ReadingSyntaxChunkGroup, TextBox> _boxes = new Dictionary<ReadingSyntaxChunkGroup, TextBox>();
        /// <summary>
        /// This is the group whose box last got keyboard focus. For the Box spot it is preferred
        /// over GuideTarget while it still shows a loaded box.
        /// </summary>
        private ReadingSyntaxChunkGroup _focused;
        /// <summary>
        /// True while a PlaceGuide call is waiting on the dispatcher.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// Holds the dock of the last placement, or null when the bubble is hidden or has never
        /// been shown. Any change of dock forces a fade-and-jump instead of a slide.
        /// </summary>
        private string _dock;
        /// <summary>
        /// Holds the last hint list given to the bubble, compared by reference to detect new
        /// content.
        /// </summary>
        private IReadOnlyList<ReadingSyntaxGuidePart> _parts;
        /// <summary>
        /// Bumped by every placement and every hide, so a fade-out's pending Move callback can tell
        /// that it has been superseded.
        /// </summary>
        private int _version;

        public ReadingStep6_2SyntaxExamView()
        {
            InitializeComponent();
            // A DataContext of any other type only detaches.
            DataContextChanged += (_, e) => Attach(e.NewValue as ReadingStep6_2SyntaxExamViewModel);
            // After Unload, _vm is null, so the Attach call on the next Loaded subscribes again
            // even with the same DataContext.
            Unloaded += (_, _) => Attach(null);
            Loaded += (_, _) =>
            {
                Attach(DataContext as ReadingStep6_2SyntaxExamViewModel);
                QueueGuide();
            };
            // Size changes move the targets, so the bubble must be placed again.
            GuideLayer.SizeChanged += (_, _) => QueueGuide();
            WordsHost.SizeChanged += (_, _) => QueueGuide();
        }

        private void Box_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox box) || !(box.DataContext is ReadingSyntaxChunkGroup group))
            {
                return;
            }

            // This handler is captured per box, so the group's FocusRequested focuses this
            // particular box. It is detached in the box's Unloaded handler below.
            EventHandler onFocusRequested = (_, _) => FocusBox(box);
            group.FocusRequested -= onFocusRequested;
            group.FocusRequested += onFocusRequested;
            // A later load for the same group replaces the earlier box.
            _boxes[group] = box;
            box.Unloaded += (_, _) =>
            {
                group.FocusRequested -= onFocusRequested;
                if (_boxes.TryGetValue(group, out var remembered) && ReferenceEquals(remembered, box))
                {
                    _boxes.Remove(group);
                }
            };
            // If TakeFocusWish returns true for the group, the newly loaded box is focused
            // straight away.
            if (group.TakeFocusWish())
            {
                FocusBox(box);
            }

            QueueGuide();
        }

        private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox box && box.DataContext is ReadingSyntaxChunkGroup group)
            {
                // The Box-spot guide uses this to follow the box the learner is typing in.
                _focused = group;
                QueueGuide();
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscriptions from the old view model and its ComponentButtons
        /// to the new one. Passing null only detaches.
        /// </summary>
        private void Attach(ReadingStep6_2SyntaxExamViewModel vm)
        {
            // Returning early here avoids adding a second set of handlers for the same instance.
            if (ReferenceEquals(_vm, vm))
            {
                return;
            }

            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmChanged;
                foreach (var button in _vm.ComponentButtons)
                {
                    button.PropertyChanged -= OnButtonChanged;
                }
            }

            _vm = vm;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmChanged;
                foreach (var button in _vm.ComponentButtons)
                {
                    button.PropertyChanged += OnButtonChanged;
                }
            }
        }

        private void OnVmChanged(object s, PropertyChangedEventArgs e)
        {
            // Only properties that change the guide's target or visibility trigger a new
            // placement.
            if (e.PropertyName == "GuideSpot" || e.PropertyName == "IsGuideVisible")
            {
                QueueGuide();
            }
        }

        private void OnButtonChanged(object s, PropertyChangedEventArgs e)
        {
            // Opening or closing a menu can make it overlap the bench-docked bubble (see
            // AvoidOpenMenu).
            if (e.PropertyName == "IsOpen")
            {
                QueueGuide();
            }
        }

        /// <summary>
        /// Merges bursts of requests into one PlaceGuide call. Loaded priority runs after layout,
        /// so ActualWidth and TranslatePoint see the updated arrangement.
        /// </summary>
        private void QueueGuide()
        {
            if (_queued)
            {
                return;
            }

            _queued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The flag is cleared before placing, so any request raised during PlaceGuide
                // queues another pass.
                _queued = false;
                PlaceGuide();
            }));
        }

        private void PlaceGuide()
        {
            // Nothing can be measured until the control is loaded and the layer has a width.
            if (!(_vm is ReadingStep6_2SyntaxExamViewModel vm) || !IsLoaded || GuideLayer.ActualWidth <= 0)
            {
                return;
            }

            if (!vm.IsGuideVisible || vm.GuideSpot == ReadingSyntaxGuideSpot.None || vm.HintParts.Count == 0)
            {
                HideGuide();
                return;
            }

            // The list is compared by reference: a new list instance counts as new content and
            // triggers the fade-in of the words below.
            var contentChanged = !ReferenceEquals(_parts, vm.HintParts);
            if (contentChanged)
            {
                _parts = vm.HintParts;
                Guide.Parts = vm.HintParts;
            }

            var w = Guide.MeasureWidth();
            var groups = vm.ChunkGroups;
            // left and right bound the bubble to the span from the first to the last English
            // chunk. right is at least the layer width minus SideMargin, and left falls back to
            // SideMargin when there are no chunks.
            var eng0 = EngOf(groups.FirstOrDefault());
            var eng1 = EngOf(groups.LastOrDefault());
            var left = eng0 == null ? SideMargin : At(eng0).X;
            var right = Math.Max(eng1 == null ? 0 : At(eng1).X + eng1.ActualWidth, GuideLayer.ActualWidth - SideMargin);
            string dock;
            ReadingSyntaxGuideTail tail;
            double x, tailX, top;
            switch (vm.GuideSpot)
            {
                case ReadingSyntaxGuideSpot.Buttons:
                    dock = "bench";
                    tail = ReadingSyntaxGuideTail.Down;
                    // The bubble sits above RoleBar with its tail pointing down: its top is the
                    // bar's top minus the body height and the tail height.
                    top = At(RoleBar).Y - ReadingSyntaxGuideBubble.TailHeight - ReadingSyntaxGuideBubble.BodyHeight;
                    x = SideMargin;
                    tailX = BenchTailX;
                    x = AvoidOpenMenu(x, top, w);
                    break;
                case ReadingSyntaxGuideSpot.Box:
                    dock = "low";
                    tail = ReadingSyntaxGuideTail.Up;
                    // Uses the focused group's box if it is visible, otherwise GuideTarget's box.
                    // If neither is visible, the first visible box is used.
                    var boxGroup = _focused != null && _focused.ShowBox && _boxes.ContainsKey(_focused)
                        ? _focused
                        : vm.GuideTarget;
                    var box = (boxGroup != null && _boxes.TryGetValue(boxGroup, out var focusedBox) && focusedBox.IsVisible
                        ? focusedBox
                        : _boxes.Values.FirstOrDefault(b => b.IsVisible));
                    if (box == null)
                    {
                        HideGuide();
                        return;
                    }

                    var at = At(box);
                    // The bubble goes below the box with its tail pointing up, aimed at the box's
                    // horizontal middle.
                    top = at.Y + box.ActualHeight + LowGap - 16;
                    (x, tailX) = Fit(at.X + box.ActualWidth / 2, w, left, right);
                    break;
                default:
                    dock = "up";
                    tail = ReadingSyntaxGuideTail.Down;
                    top = At(GuideSlot).Y;
                    // The Gap spot aims at the first visible split button; other spots aim at the
                    // target group's English element.
                    var target = vm.GuideSpot == ReadingSyntaxGuideSpot.Gap ? FirstGap() : EngOf(vm.GuideTarget);
                    if (target == null)
                    {
                        // With no target, the bubble starts at left with its tail at its middle.
                        x = left;
                        tailX = w / 2;
                        break;
                    }

                    (x, tailX) = Fit(At(target).X + target.ActualWidth / 2, w, left, right);
                    break;
            }

            // Captured for the Move closure. Any later PlaceGuide or HideGuide bumps _version,
            // which makes a pending Move return early.
            var version = ++_version;
            if (_dock == null || _dock != dock || Guide.Tail != tail)
            {
                // The bubble counts as visible only if it was docked and has not already faded
                // out; otherwise it jumps at once.
                var visible = _dock != null && Guide.Opacity > 0.01;
                _dock = dock;
                if (visible)
                {
                    var fade = Ease(Guide.Opacity, 0, FadeOut);
                    fade.Completed += (_, _) => Move();
                    Guide.BeginAnimation(OpacityProperty, fade);
                }
                else
                {
                    Move();
                }

                return;
            }

            // Same dock and tail, so width, tail offset and position animate from their current
            // values. A NaN Canvas.Left or Canvas.Top (never set) starts the slide at the target,
            // so the bubble appears in place.
            Guide.BeginAnimation(ReadingSyntaxGuideBubble.BodyWidthProperty, Ease(Guide.BodyWidth, w, Slide));
            Guide.BeginAnimation(ReadingSyntaxGuideBubble.TailXProperty, Ease(Guide.TailX, tailX, Slide));
            Guide.BeginAnimation(Canvas.LeftProperty, Ease(Canvas.GetLeft(Guide) is double keptLeft && !double.IsNaN(keptLeft) ? keptLeft : x, x, Slide));
            Guide.BeginAnimation(Canvas.TopProperty, Ease(Canvas.GetTop(Guide) is double keptTop && !double.IsNaN(keptTop) ? keptTop : top, top, Slide));
            if (contentChanged)
            {
                // New content in the same place fades the words in from transparent.
                Guide.WordsElement.BeginAnimation(OpacityProperty, Ease(0, 1, FadeIn));
            }

            // Clears the running animations so the local values set next take effect, then fades
            // in from the current opacity.
            void Move()
            {
                if (version != _version)
                {
                    return;
                }

                Guide.BeginAnimation(ReadingSyntaxGuideBubble.BodyWidthProperty, null);
                Guide.BeginAnimation(ReadingSyntaxGuideBubble.TailXProperty, null);
                Guide.BeginAnimation(Canvas.LeftProperty, null);
                Guide.BeginAnimation(Canvas.TopProperty, null);
                Guide.Tail = tail;
                Guide.Width = w;
                Guide.BodyWidth = w;
                Guide.TailX = tailX;
                Canvas.SetLeft(Guide, x);
                Canvas.SetTop(Guide, top);
                Guide.BeginAnimation(OpacityProperty, Ease(Guide.Opacity, 1, FadeIn));
            }
        }

        /// <summary>
        /// Bumping _version cancels any pending Move, and a null _dock makes the next placement
        /// jump instead of slide.
        /// </summary>
        private void HideGuide()
        {
            ++_version;
            _dock = null;
            Guide.BeginAnimation(OpacityProperty, Ease(Guide.Opacity, 0, FadeOut));
        }

        /// <summary>
        /// Returns the bubble's left edge x and its tail offset from x, aiming the tail at target.
        /// x is kept within [left, right−w] and never below 0, and the tail stays at least TailEdge
        /// from either edge of the bubble. Example with TailEdge 20, target 100, w 200, left 40 and
        /// right 600: x = max(40, −80) = 40, then min(40, 80) = 40, then max(min(40, 400), 0) = 40.
        /// The tail is min(max(100, 60), 220) = 100, so the result is (40, 60).
        /// </summary>
        private static (double X, double TailX) Fit(double target, double w, double left, double right)
        {
            var pad = ReadingSyntaxGuideBubble.TailEdge;
            var x = Math.Max(left, target - (w - pad));
            x = Math.Min(x, target - pad);
            x = Math.Max(Math.Min(x, right - w), 0);
            var tail = Math.Min(Math.Max(target, x + pad), x + w - pad);
            return (x, tail - x);
        }

        /// <summary>
        /// Checks visible canvases under ButtonsHost whose DataContext is an open component button,
        /// taking each one's first child as its menu. The first menu that overlaps the bubble
        /// decides the new x.
        /// </summary>
        private double AvoidOpenMenu(double x, double top, double w)
        {
            foreach (var canvas in Descendants<Canvas>(ButtonsHost))
            {
                if (!canvas.IsVisible)
                {
                    continue;
                }

                var button = canvas.DataContext as ReadingSyntaxComponentButton;
                if (button == null || !button.IsOpen || canvas.Children.Count == 0 || !(canvas.Children[0] is FrameworkElement menu))
                {
                    continue;
                }

                var at = At(menu);
                var menuTop = at.Y;
                var menuBottom = at.Y + menu.ActualHeight;
                var menuLeft = at.X;
                var menuRight = at.X + menu.ActualWidth;
                // Despite its name, this value is the bubble's lower edge: top plus the body
                // height and the tail height.
                var bubbleTop = top + ReadingSyntaxGuideBubble.BodyHeight + ReadingSyntaxGuideBubble.TailHeight;
                // Horizontal separation needs an 8 px clearance; vertical separation needs none.
                var separated = x + w <= menuLeft - 8 || x >= menuRight + 8 || bubbleTop <= menuTop || top >= menuBottom;
                if (separated)
                {
                    continue;
                }

                // Moves the bubble 16 px left of the menu if that keeps it at or right of
                // SideMargin, otherwise 16 px right of the menu. Example with SideMargin 40 and a
                // menu spanning 300–500: w 200 gives 300 − 16 − 200 = 84 ≥ 40, so x = 84. w 260
                // gives 24, which is below 40, so x = 516.
                return menuLeft - 16 - w >= SideMargin ? menuLeft - 16 - w : menuRight + 16;
            }

            return x;
        }

        /// <summary>
        /// Returns an element's top-left corner in GuideLayer coordinates, the space all placement
        /// math uses.
        /// </summary>
        private Point At(FrameworkElement e) => e.TranslatePoint(new Point(0, 0), GuideLayer);

        /// <summary>
        /// Finds the element named Eng in the group's item template. Returns null if the group has
        /// no generated container or template, or if Eng is hidden.
        /// </summary>
        private FrameworkElement EngOf(ReadingSyntaxChunkGroup g)
        {
            if (g == null || !(WordsHost.ItemContainerGenerator.ContainerFromItem(g) is ContentPresenter presenter) || presenter.ContentTemplate == null)
            {
                return null;
            }

            return presenter.ContentTemplate.FindName("Eng", presenter) is FrameworkElement element && element.IsVisible ? element : null;
        }

        /// <summary>
        /// Returns the first visible button in the words area with this automation name, used as
        /// the split-gap target.
        /// </summary>
        private FrameworkElement FirstGap() => Descendants<Button>(WordsHost)
            .FirstOrDefault(b => b.IsVisible && AutomationProperties.GetName(b) == "여기서 나누기");

        /// <summary>
        /// Walks the visual tree depth-first in pre-order and lazily yields every descendant of
        /// type T, not counting the root itself.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            var n = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(root, i);
                if (c is T t)
                {
                    yield return t;
                }

                foreach (var d in Descendants<T>(c))
                {
                    yield return d;
                }
            }
        }

        private static DoubleAnimation Ease(double from, double to, Duration d) => new DoubleAnimation(from, to, d) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

        /// <summary>
        /// Focusing is deferred to Loaded priority so it happens after the box is laid out. The
        /// caret is placed after any existing text.
        /// </summary>
        private static void FocusBox(TextBox box)
        {
            box.Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                Keyboard.Focus(box);
                box.CaretIndex = box.Text.Length;
            }), DispatcherPriority.Loaded);
        }

        private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || !(sender is TextBox box) || !(box.DataContext is ReadingSyntaxChunkGroup group))
            {
                return;
            }

            // Marking Enter as handled stops further routing of the key, and the box's group is
            // passed to the view model.
            e.Handled = true;
            (DataContext as ReadingStep6_2SyntaxExamViewModel)?.Enter(group);
        }

        /// <summary>
        /// Every text change, including programmatic ones, notifies the view model.
        /// </summary>
        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as ReadingStep6_2SyntaxExamViewModel)?.AnswerChanged();
        }
    }
}

/*
 * Lets the learner drag word cards onto slots in the matching step. Each slot border registers
 * itself in a list when it loads. Pressing an unmatched card plays its sound, captures the mouse
 * and starts a drag. Once the pointer passes the system drag distance, the card follows the
 * pointer and the free slot under it is highlighted. On release the view model's TryDrop decides
 * the match: a match styles the slot as correct, and a miss flashes the slot red and slides the
 * card back. The drag fields are shared across these handlers for the length of one press.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.VocaPhonics.ViewModels.Phases;

namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsStep2_MatchView
{
    public VocaPhonicsStep2_MatchView() => InitializeComponent();

    private VocaPhonicsStep2_MatchViewModel? Vm => DataContext as VocaPhonicsStep2_MatchViewModel;

    /// <summary>
    /// Holds slot borders without duplicates, because Loaded can fire again when a slot is re-added
    /// to the visual tree.
    /// </summary>
    private readonly System.Collections.Generic.List<Border> _slotBorders = new();

    private void Slot_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is Border bd && !_slotBorders.Contains(bd))
            _slotBorders.Add(bd);
    }

    private Border? _dragCard;
    /// <summary>
    /// The pointer position at press time in Root coordinates; move and release offsets are
    /// measured from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Becomes true once the pointer leaves the drag threshold and stays true until the next press,
    /// which separates a click from a drag.
    /// </summary>
    private bool _dragged;
    private Border? _hoverSlot;


    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border bd) return;
        if (bd.DataContext is not MatchCard card) return;
        if (card.IsMatched) return;
        // Cards cannot be picked up while the start overlay is visible or before a matching view
        // model is bound.
        if (Vm == null || Vm.IsStartVisible) return;

        _dragCard = bd;
        _dragStart = e.GetPosition(Root);
        _dragged = false;

        // 播放卡片发音
        card.IsDragging = true;
        Vm?.PlayCardCommand.Execute(card);

        // 设置拖拽变换
        bd.RenderTransform = new TranslateTransform();
        // The card's parent is raised so the dragged card draws above its siblings;
        // LostMouseCapture sets it back to 0.
        var parentPanel = System.Windows.Media.VisualTreeHelper.GetParent(bd) as UIElement;
        if (parentPanel != null)
            Panel.SetZIndex(parentPanel, 10);

        bd.CaptureMouse();
        e.Handled = true;
    }

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCard == null || sender != _dragCard) return;

        if (e.LeftButton != MouseButtonState.Pressed) return;

        var currentPos = e.GetPosition(Root);
        var dx = currentPos.X - _dragStart.X;
        var dy = currentPos.Y - _dragStart.Y;
        // Small moves inside the system drag distance on both axes are ignored until the first
        // time either axis exceeds it.
        if (!_dragged && Math.Abs(dx) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dy) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        _dragged = true;

        if (_dragCard.RenderTransform is TranslateTransform t)
        {
            // The offset equals the pointer's total displacement, so the card stays under the
            // pointer.
            t.X = dx;
            t.Y = dy;
        }

        // 检测鼠标下方的格子
        var slotUnder = SlotUnder(currentPos);
        // Borders are changed only when the hovered slot changes; the previous slot is restored
        // first.
        if (slotUnder != _hoverSlot)
        {
            if (_hoverSlot != null) RestoreSlotBorder(_hoverSlot);
            _hoverSlot = slotUnder;
            if (_hoverSlot != null)
            {
                _hoverSlot.BorderBrush = (Brush)FindResource("StudentPhWordTx")!;
                _hoverSlot.BorderThickness = new Thickness(3);
            }
        }
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragCard == null || sender != _dragCard) return;

        var bd = _dragCard;
        // _dragCard is cleared before capture is released, so the LostMouseCapture handler that
        // fires on release does not slide the card back a second time.
        _dragCard = null;
        bd.ReleaseMouseCapture();

        if (bd.DataContext is not MatchCard card) return;

        // The sound already played on press, so a plain click only drops the transform.
        if (!_dragged)
        {
            // 普通点击：发音后弹回
            bd.RenderTransform = null;
            return;
        }

        // 拖拽结束：判定目标格子
        var pos = e.GetPosition(Root);
        var slotUnder = SlotUnder(pos);

        if (_hoverSlot != null)
        {
            RestoreSlotBorder(_hoverSlot);
            _hoverSlot = null;
        }

        // A release outside any free slot skips this block and falls through to SlideBack.
        if (slotUnder?.DataContext is MatchSlot slot)
        {
            var matched = Vm?.TryDrop(card, slot) ?? false;
            if (matched)
            {
                // 放入成功 — 设格子样式为正确
                slotUnder.BorderBrush = (Brush)FindResource("StudentPhCorrectTx")!;
                slotUnder.BorderThickness = new Thickness(2);
                // 卡片留在槽位由 ViewModel 处理，清除变换
                bd.RenderTransform = null;
                return;
            }
            else
            {
                // 放错了 — 滑回 + 格子闪红
                FlashWrong(slotUnder);
            }
        }

        // 滑回原位
        SlideBack(bd);
    }

    /// <summary>鼠标捕获丢失时重置状态（如捕获被其他控件抢走）</summary>
    private void Card_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender is not Border bd) return;
        if (bd.DataContext is MatchCard card) card.IsDragging = false;
        var parentPanel = System.Windows.Media.VisualTreeHelper.GetParent(bd) as UIElement;
        if (parentPanel != null)
            Panel.SetZIndex(parentPanel, 0);
        if (_dragCard == bd)
        {
            _dragCard = null;
            if (_hoverSlot != null) { RestoreSlotBorder(_hoverSlot); _hoverSlot = null; }
            SlideBack(bd);
        }
    }

    // --- 检测指针所在的格子 ---
    private Border? SlotUnder(Point rootPoint)
    {
        // Hidden and filled slots are skipped; the first registered slot whose bounds, mapped into
        // Root coordinates, contain the point wins.
        foreach (var kvp in _slotBorders)
        {
            var bd = kvp;
            if (!bd.IsVisible) continue;

            // 如果格子已经有卡片（已匹配），不允许再落
            if (bd.DataContext is MatchSlot slot0 && slot0.IsFilled) continue;

            var origin = bd.TransformToAncestor(Root);
            var bounds = origin.TransformBounds(new Rect(bd.RenderSize));
            if (bounds.Contains(rootPoint)) return bd;
        }
        return null;
    }

    // --- 滑回原位（220ms）---
    private static void SlideBack(Border bd)
    {
        var t = bd.RenderTransform as TranslateTransform;
        // Without a translate transform there is nothing to animate back.
        if (t == null) { bd.RenderTransform = null; return; }

        var dur2 = new Duration(TimeSpan.FromMilliseconds(220));
        var easing = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var animX = new System.Windows.Media.Animation.DoubleAnimation(0, dur2) { EasingFunction = easing };
        var animY = new System.Windows.Media.Animation.DoubleAnimation(0, dur2) { EasingFunction = easing };
        // Clearing the transform after the Y animation ends returns the card to its plain layout
        // position.
        animY.Completed += (_, _) => bd.RenderTransform = null;
        t.BeginAnimation(TranslateTransform.XProperty, animX);
        t.BeginAnimation(TranslateTransform.YProperty, animY);
    }

    // --- 错误闪红 600ms ---
    private async void FlashWrong(Border bd)
    {
        // 闪红
        bd.BorderBrush = (Brush)FindResource("StudentPhWordRedTx")!;
        bd.BorderThickness = new Thickness(3);
        // After the delay the border is restored only if the slot is still empty, so a slot filled
        // meanwhile keeps its correct style.
        await System.Threading.Tasks.Task.Delay(600);
        // 恢复默认（除非已经填上了卡片）
        if (bd.DataContext is MatchSlot slot && !slot.IsFilled)
            RestoreSlotBorder(bd);
    }

    // --- 还原格子边框样式 ---
    private void RestoreSlotBorder(Border bd)
    {
        bd.BorderBrush = (Brush)FindResource("StudentCardLine")!;
        bd.BorderThickness = new Thickness(2);
    }
}

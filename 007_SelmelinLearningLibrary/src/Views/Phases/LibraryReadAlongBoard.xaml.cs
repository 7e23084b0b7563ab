/*
 * Shows one read-along activity in two switchable layouts, A and B, driven by property changes
 * from a read-along view model. Attach subscribes to the view model and to each of its lines, and
 * the relevant changes queue Refresh on the dispatcher, which updates the marks, the status pill
 * and their brushes. One status row is shared and is moved into the slot of whichever layout is
 * visible. In layout B, ReadAlongBandMover places a band over the current row and scrolls the list
 * to keep that row in view. It jumps on its first placement and animates after that.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Library.ViewModels.Phases;

namespace Selmelin.Learning.Library.Views.Phases;


/// <summary>
/// 문장낭독 보드. 같은 활동을 A/B 두 모습으로 보인다 —
///   A 자막 위 문장 보드   /   B 줄 목록 + 따라가는 띠.
/// 레이아웃은 두 벌, 상태 줄 하나만 공용.
/// </summary>
public partial class LibraryReadAlongBoard : UserControl
{
    public const string TypeA = "A";
    public const string TypeB = "B";

    private static readonly Duration Rise =
        new(TimeSpan.FromSeconds(0.45));
    private static readonly System.Windows.Media.Animation.IEasingFunction Ease =
        new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
    private const string TurnText = "읽으세요.";
    /// <summary>
    /// RiseUp starts the subtitle this far below its rest position, or from the band text's height
    /// if that is larger.
    /// </summary>
    private const double RiseFrom = 36.0;

    // 마지막으로 고른 모습.
    public static string? LastType { get; private set; }

    private LibraryReadAlongViewModel? _vm;
    private readonly ReadAlongBandMover _moverB;

    public LibraryReadAlongBoard()
    {
        InitializeComponent();
        _moverB = new ReadAlongBandMover(LineListB, ViewportB, BandB, BandShiftB, MoverShiftB);

        DataContextChanged += OnDataContextChanged;
        LineListB.SizeChanged += (_, _) => QueueMoveB();
        ViewportB.SizeChanged += (_, _) => QueueMoveB();
        // Unloading drops the subscriptions so that view model events stop reaching the board, and
        // Loaded attaches them again.
        Unloaded += (_, _) => Attach(null);
        Loaded += (_, _) => Attach(DataContext as LibraryReadAlongViewModel);
        // This runs after _moverB exists, because applying B calls _moverB.Reset.
        ApplyType(LastType);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        Attach(e.NewValue as LibraryReadAlongViewModel);

    /// <summary>
    /// The old view model and its lines are unsubscribed before the new one is taken. Only lines
    /// present at attach time get OnLineChanged.
    /// </summary>
    private void Attach(LibraryReadAlongViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            foreach (var line in _vm.Lines)
                line.PropertyChanged -= OnLineChanged;
        }

        _vm = vm;
        if (_vm == null) return;

        _vm.PropertyChanged += OnVmChanged;
        foreach (var line in _vm.Lines)
            line.PropertyChanged += OnLineChanged;
        // Reset makes the next band placement jump instead of animate.
        _moverB.Reset();
        Refresh();
        QueueMoveB();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LibraryReadAlongViewModel.CurrentIndex):
                // RiseUp은 Loaded 우선순위로 바인딩 갱신 뒤에 돈다.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    RiseUp);
                // This is queued at normal priority, so it runs after the Loaded-priority RiseUp
                // has been posted.
                Dispatcher.BeginInvoke(Refresh);
                QueueMoveB();
                break;
            case nameof(LibraryReadAlongViewModel.StatusKind):
                Dispatcher.BeginInvoke(Refresh);
                QueueMoveB();
                break;
        }
    }

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryReadAlongLine.Look) ||
            e.PropertyName == nameof(LibraryReadAlongLine.IsSecondTry))
            Dispatcher.BeginInvoke(Refresh);
    }

    // 두 벌을 갈아 보는 스위처.
    private void OnTypeA(object sender, RoutedEventArgs e) => ApplyType(TypeA);
    private void OnTypeB(object sender, RoutedEventArgs e) => ApplyType(TypeB);

    /// <summary>스위처 버튼과 같은 코드를 지난다.</summary>
    public void ShowType(string type) => ApplyType(type);

    private void ApplyType(string? type)
    {
        LastType = type;
        bool isB = type == TypeB;
        LayoutA.Visibility = isB ? Visibility.Collapsed : Visibility.Visible;
        LayoutB.Visibility = isB ? Visibility.Visible : Visibility.Collapsed;

        TypeAButton.Tag = isB ? null : "On";
        TypeBButton.Tag = isB ? "On" : null;

        Move(StatusRow, isB ? StatusSlotB : StatusSlotA);
        // 정렬과 여백이 두 자리에서 달라 여기서 바꾼다.
        StatusRow.HorizontalAlignment = isB ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        StatusRow.Margin = isB ? new Thickness(24, 0, 0, 0) : new Thickness(0, 14, 0, 14);

        if (isB)
        {
            _moverB.Reset();
            QueueMoveB();
        }
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so the row is cleared from its current
    /// ContentControl before it is placed. Nothing happens if the row is already in the target
    /// slot.
    /// </summary>
    private static void Move(FrameworkElement row, ContentControl slot)
    {
        if (ReferenceEquals(slot.Content, row)) return;
        if (row.Parent is ContentControl from) from.Content = null;
        slot.Content = row;
    }

    private void RiseUp()
    {
        // The rise is skipped at the end and in layout B.
        if (_vm == null || _vm.IsEnd || LastType == TypeB) return;
        // With band text 50 high, the rise starts 50 below. With band text 20 high, it starts 36
        // below.
        double from = Math.Max(RiseFrom, BandText.ActualHeight);
        BandTextShift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(from, 0, Rise) { EasingFunction = Ease });
    }

    /// <summary>
    /// Loaded priority lets layout finish first, so Move reads measured containers and actual
    /// heights.
    /// </summary>
    private void QueueMoveB()
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (_vm != null && LastType == TypeB) _moverB.Move(_vm);
            }));
    }

    private void Refresh()
    {
        if (_vm == null) return;

        Subtitle.Visibility = _vm.IsEnd ? Visibility.Collapsed : Visibility.Visible;
        StatusRow.Visibility = _vm.IsEnd ? Visibility.Collapsed : Visibility.Visible;

        // With no current line, the look counts as "Upcoming", which hides all three marks.
        string look = _vm.CurrentLine?.Look ?? "Upcoming";
        MicMark.Visibility = Show(look == "Turn");
        ScoreMark.Visibility = Show(look == "Scored");
        RetryMark.Visibility = Show(look == "Retry");
        BandB.BorderBrush = look == "Retry"
            ? (Brush)FindResource("RrARetryEdge")
            : Brushes.Transparent;

        bool turn = _vm.StatusKind == "Turn";
        // The pill shows for Turn, Paused and NoAudio. Turn shows the fixed prompt and the mic,
        // and the other two show StatusTitle and the speaker.
        bool calm = _vm.StatusKind is "Paused" or "NoAudio";
        Pill.Visibility = Show(turn || calm);
        PillTitle.Text = turn ? TurnText : _vm.StatusTitle;
        PillMic.Visibility = Show(turn);
        PillSpeaker.Visibility = Show(!turn);

        var ink = (Brush)FindResource(turn ? "RrABandInk" : "RrAOnPicture");
        Pill.Background = (Brush)FindResource(turn ? "RrAPillTurn" : "RrAPillCalm");
        Pill.BorderBrush = turn ? Brushes.Transparent : (Brush)FindResource("RrAGlassLine");
        Pill.BorderThickness = new Thickness(turn ? 0 : 1);
        PillTitle.Foreground = ink;
        PillMic.Stroke = ink;
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>B 모습에서 현재 줄을 따라 띠를 옮기고 목록을 넘긴다.</summary>
public sealed class ReadAlongBandMover
{
    private static readonly Duration Soft =
        new(TimeSpan.FromSeconds(0.7));
    private static readonly Duration PageTurn =
        new(TimeSpan.FromSeconds(0.9));
    private static readonly System.Windows.Media.Animation.IEasingFunction Ease =
        new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
    private const double BottomRoom = 24;
    private const double RowGap = 4;

    private readonly ItemsControl _list;
    private readonly FrameworkElement _viewport;
    private readonly FrameworkElement _band;
    private readonly TranslateTransform _bandShift;
    private readonly TranslateTransform _moverShift;
    private double _offset;
    /// <summary>
    /// This stays false until the first complete Move, so the first placement is set directly
    /// without animation.
    /// </summary>
    private bool _placed;

    public ReadAlongBandMover(ItemsControl list, FrameworkElement viewport,
        FrameworkElement band, TranslateTransform bandShift, TranslateTransform moverShift)
    {
        _list = list;
        _viewport = viewport;
        _band = band;
        _bandShift = bandShift;
        _moverShift = moverShift;
    }

    public void Reset()
    {
        _placed = false;
        _offset = 0;
    }

    public void Move(LibraryReadAlongViewModel vm)
    {
        if (vm.Lines.Count == 0) return;

        int index = Math.Clamp(vm.CurrentIndex, 0, vm.Lines.Count - 1);
        var container = _list.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
        // A row that is not generated or not yet measured leaves everything unchanged. A later
        // queued move tries again.
        if (container == null || container.ActualHeight <= 0) return;

        double bandTop = container.TranslatePoint(new(), _list).Y;
        // RowGap is trimmed so the band does not cover the gap below the row.
        double bandHeight = Math.Max(0, container.ActualHeight - RowGap);
        double view = _viewport.ActualHeight;
        double maxOffset = Math.Max(0, _list.ActualHeight - view);
        double offset = _offset;

        // At the end, the list scrolls to the bottom. Example: with view 300, offset 0 and a row
        // at 280 that is 40 high, 320 is greater than 276, so the offset moves to the top of the
        // previous row.
        if (vm.IsEnd)
            offset = maxOffset;
        else if (bandTop < offset || bandTop + bandHeight > offset + view - BottomRoom)
        {
            // 현재 줄이 보이는 칸을 벗어나면 바로 위 줄을 맨 위에 둔다.
            double top = index > 0
                 && _list.ItemContainerGenerator.ContainerFromIndex(index - 1) is
                     FrameworkElement above
                    ? above.TranslatePoint(new(), _list).Y
                    : 0;
            offset = top;
        }

        // The offset snaps to the first row top at or after it and is capped at maxOffset. With
        // rows at 0, 60, 120 and 180 and an offset of 130, the result is 180.
        offset = Math.Min(SnapToRow(Math.Clamp(offset, 0, maxOffset)), maxOffset);

        bool animate = _placed;
        Slide(_bandShift, TranslateTransform.YProperty, bandTop, Soft, animate);
        Slide(_band, FrameworkElement.HeightProperty, bandHeight, Soft, animate);

        // The page turn restarts only when the offset changes by more than half a pixel, or on
        // first placement.
        if (Math.Abs(offset - _offset) > 0.5 || !_placed)
        {
            _offset = offset;
            Slide(_moverShift, TranslateTransform.YProperty, -offset, PageTurn, animate);
        }

        // The band fades out at the end and when there is no audio.
        double opacity = vm.IsEnd || vm.StatusKind == "NoAudio" ? 0 : 1;
        Slide(_band, UIElement.OpacityProperty, opacity, Soft, animate);
        _placed = true;
    }

    private double SnapToRow(double offset)
    {
        if (offset <= 0) return 0;
        for (int i = 0; i < _list.Items.Count; i++)
        {
            if (_list.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container) continue;
            double top = container.TranslatePoint(new(), _list).Y;
            if (top >= offset - 0.5) return top;
        }
        return offset;
    }

    /// <summary>
    /// This either animates to the value or removes any running animation and sets the value
    /// directly. The removal is needed because an active animation would override the local value.
    /// </summary>
    private static void Slide(IAnimatable target, DependencyProperty property, double to,
        Duration duration, bool animate)
    {
        if (animate)
        {
            target.BeginAnimation(property,
                new DoubleAnimation(to, duration) { EasingFunction = Ease });
            return;
        }
        target.BeginAnimation(property, null);
        ((DependencyObject)target).SetValue(property, to);
    }
}

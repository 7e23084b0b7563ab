/*
 * Splits the view model's translation rows into pages that fit the left column's height, and
 * slides the sheet when the shown spread changes. Paginate predicts each row's height from
 * measured word and slash widths, stores it in the row's ReservedHeight, and passes the page start
 * indices to the view model's SetPages. Every trigger goes through PaginateSoon, which defers the
 * pass until layout has run. Row_SizeChanged stores real row heights in _grown, and later passes
 * use them. Chunk text boxes are fitted to their cells, widen to the row's edge while focused, and
 * send Enter to the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Library.ViewModels.Phases;

namespace Selmelin.Learning.Library.Views.Phases;

public partial class LibraryTranslateSheet
{
    /// <summary>
    /// Gap counted between adjacent words in width sums; it is also one of the terms of LineHeight.
    /// </summary>
    private const double SpaceWidth = 8;
    private const double SlashSize = 28;
    /// <summary>
    /// Padding added to the measured slash glyph width.
    /// </summary>
    private const double SlashExtra = 11;
    /// <summary>
    /// Horizontal room taken from the column width before any wrapping is computed.
    /// </summary>
    private const double RowSide = 82;
    /// <summary>
    /// Added once inside each row's height and once more per row during pagination.
    /// </summary>
    private const double RowTopBottom = 10;
    private const double RowGap = 10;
    /// <summary>
    /// Chunk wrapping gets this many slash widths less room than word wrapping.
    /// </summary>
    private const int SpareSlashes = 2;

    /// <summary>
    /// Replaced on each DataContext change; null when the context is not a
    /// LibraryTranslateViewModel.
    /// </summary>
    private LibraryTranslateViewModel _vm;

    public static readonly DependencyProperty LeftInsetProperty =
        DependencyProperty.Register(nameof(LeftInset), typeof(Thickness), typeof(LibraryTranslateSheet), new PropertyMetadata(default(Thickness)));

    public static readonly DependencyProperty RightInsetProperty =
        DependencyProperty.Register(nameof(RightInset), typeof(Thickness), typeof(LibraryTranslateSheet), new PropertyMetadata(default(Thickness)));

    public static readonly DependencyProperty ShowColumnRuleProperty =
        DependencyProperty.Register(nameof(ShowColumnRule), typeof(bool), typeof(LibraryTranslateSheet), new PropertyMetadata(false));

    public static readonly DependencyProperty ColumnRuleBrushProperty =
        DependencyProperty.Register(nameof(ColumnRuleBrush), typeof(Brush), typeof(LibraryTranslateSheet), new PropertyMetadata(Brushes.Transparent));

    /// <summary>
    /// This property and the two below repaginate from scratch when changed, through OnSizeChanged.
    /// </summary>
    public static readonly DependencyProperty WordFontSizeProperty =
        DependencyProperty.Register(nameof(WordFontSize), typeof(double), typeof(LibraryTranslateSheet), new PropertyMetadata(25.0, OnSizeChanged));

    public static readonly DependencyProperty WordRowHeightProperty =
        DependencyProperty.Register(nameof(WordRowHeight), typeof(double), typeof(LibraryTranslateSheet), new PropertyMetadata(38.0, OnSizeChanged));

    public static readonly DependencyProperty BoxHeightProperty =
        DependencyProperty.Register(nameof(BoxHeight), typeof(double), typeof(LibraryTranslateSheet), new PropertyMetadata(46.0, OnSizeChanged));

    public Thickness LeftInset
    {
        get => (Thickness)GetValue(LeftInsetProperty);
        set => SetValue(LeftInsetProperty, value);
    }

    public Thickness RightInset
    {
        get => (Thickness)GetValue(RightInsetProperty);
        set => SetValue(RightInsetProperty, value);
    }

    public bool ShowColumnRule
    {
        get => (bool)GetValue(ShowColumnRuleProperty);
        set => SetValue(ShowColumnRuleProperty, value);
    }

    public Brush ColumnRuleBrush
    {
        get => (Brush)GetValue(ColumnRuleBrushProperty);
        set => SetValue(ColumnRuleBrushProperty, value);
    }

    public double WordFontSize
    {
        get => (double)GetValue(WordFontSizeProperty);
        set => SetValue(WordFontSizeProperty, value);
    }

    public double WordRowHeight
    {
        get => (double)GetValue(WordRowHeightProperty);
        set => SetValue(WordRowHeightProperty, value);
    }

    public double BoxHeight
    {
        get => (double)GetValue(BoxHeightProperty);
        set => SetValue(BoxHeightProperty, value);
    }

    // Extra width a box takes on each side of its cell.
    private const double BoxSide = 5;

    /// <summary>
    /// With the defaults, 38 + 8 + 46 + 10 = 102 per wrapped line.
    /// </summary>
    private double LineHeight => WordRowHeight + SpaceWidth + BoxHeight + RowTopBottom;

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sheet = (LibraryTranslateSheet)d;
        // Emptying _starts stops the next pass from being skipped as unchanged. Learned heights
        // are dropped because they were measured at the old sizes.
        sheet._starts = [];
        sheet._grown.Clear();
        sheet.PaginateSoon();
    }

    // The element to animate on a SpreadIndex change; the columns when unset.
    public UIElement TurnTarget
    {
        get => (UIElement)GetValue(TurnTargetProperty);
        set => SetValue(TurnTargetProperty, value);
    }

    public static readonly DependencyProperty TurnTargetProperty =
        DependencyProperty.Register(nameof(TurnTarget), typeof(UIElement), typeof(LibraryTranslateSheet));

    /// <summary>
    /// -1 means no spread has been shown yet, so the first SpreadIndex value is recorded without a
    /// turn.
    /// </summary>
    private int _shownSpread = -1;

    // Learned row heights: a row measured taller than predicted records
    // that height and repaginates.
    private readonly Dictionary<int, double> _grown = new();

    /// <summary>
    /// Page starts last sent to SetPages; an empty list forces the next pass to publish.
    /// </summary>
    private List<int> _starts = [];

    public LibraryTranslateSheet()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the old view model before subscribing to the new one keeps exactly
        // one handler on the current one.
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as LibraryTranslateViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        _shownSpread = -1;
        _grown.Clear();
        _starts = [];
        PaginateSoon();
    }

    private void OnVmChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LibraryTranslateViewModel.SpreadIndex) || _vm == null) return;
        // Any spread change that WE didn't just paginate (a new paper, a
        // pagination reset) turns the sheet too - the cut to the first
        // page would be jarring.
        if (_shownSpread >= 0 && _vm.SpreadIndex != _shownSpread)
        {
            TurnPage(_vm.SpreadIndex > _shownSpread);
        }
        // Recorded after the comparison so the next change is measured against this spread.
        _shownSpread = _vm.SpreadIndex;
    }

    private void Columns_SizeChanged(object sender, SizeChangedEventArgs e) => PaginateSoon();

    private void PaginateSoon() =>
        Dispatcher.BeginInvoke(Paginate, System.Windows.Threading.DispatcherPriority.Loaded);

    // The left column's height is the page capacity. Pages are whole rows
    // taken until the next would overflow it.
    private void Paginate()
    {
        // Skips passes before the column has a real size.
        if (_vm == null || LeftRows.ActualHeight < 10 || LeftRows.ActualWidth < 10) return;
        // Uses the narrower column, or the left one if the right is not laid out yet. For example,
        // left 600 and right 580 give 580 - 82 = 498.
        var width = Math.Min(LeftRows.ActualWidth,
            RightRows.ActualWidth > 10 ? RightRows.ActualWidth : LeftRows.ActualWidth) - RowSide;
        var capacity = LeftRows.ActualHeight;

        // The first page always starts at row 0, so even zero lines give [0].
        var starts = new List<int> { 0 };
        double used = 0;
        for (int i = 0; i < _vm.Lines.Count; i++)
        {
            var height = HeightOf(_vm.Lines[i], width);
            _vm.Lines[i].ReservedHeight = height;
            var next = height + RowTopBottom;
            // The used > 0 guard gives a row taller than the capacity its own page instead of
            // leaving an empty one. With capacity 500 and rows of 212, rows 0 and 1 use 424, and
            // row 2 would reach 636, so it starts page two.
            if (used > 0 && used + next > capacity)
            {
                starts.Add(i);
                used = 0;
            }
            used += next;
        }
        // An unchanged layout publishes nothing, so repeated passes leave the pages and spread
        // alone.
        if (starts.SequenceEqual(_starts)) return;
        _starts = starts;
        _vm.SetPages(starts);
        // Records the spread left after SetPages, so OnVmChanged compares later changes against
        // it.
        _shownSpread = _vm.SpreadIndex;
    }

    // One row's height: the more lines of its chunk wrap (chunks sharing a
    // capacity of width - 2 * slash width) and its word wrap.
    private double HeightOf(LibraryTranslateLine line, double width)
    {
        // Word widths are consumed in order: each chunk takes as many widths as it has
        // space-separated words. For chunks "the cat" and "sat" with widths 40, 45, 35 and slash
        // 20, the spans are 40 + 45 + 8 + 20 = 113 and 35.
        var words = line.Words.Select(Measure).ToArray();
        var slashWidth = MeasureSlash() + SlashExtra;
        var columns = new List<double>();
        for (int chunk = 0, j = 0; chunk < line.Source.EngChunks.Length; chunk++)
        {
            var count = line.Source.EngChunks[chunk].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            var span = words.Skip(j).Take(count).Sum() + SpaceWidth * Math.Max(0, count - 1)
                       + (chunk < line.Source.EngChunks.Length - 1 ? slashWidth : 0);
            columns.Add(span);
            j += count;
        }
        // Each word followed by a space width, except the last word.
        var halves = Enumerable.Range(0, words.Length)
            .Select(i => words[i] + (i < words.Length - 1 ? SpaceWidth : 0));
        // The row needs whichever wrapping gives more lines.
        var lines = Math.Max(Lines(columns, width - SpareSlashes * slashWidth), Lines(halves, width));
        // Two lines at the defaults give 10 + 2 * 102 = 214.
        var current = RowTopBottom + lines * LineHeight;
        // A learned height replaces the prediction only when it is larger.
        return _grown.TryGetValue(line.Index, out var grown) ? Math.Max(current, grown) : current;
    }

    /// <summary>
    /// Greedy fill: a unit that does not fit starts a new line, and a unit wider than the width
    /// still sits alone on one line. Empty input gives 1. For width 100 and units 60, 50, 30, the
    /// result is 2 lines.
    /// </summary>
    private static int Lines(IEnumerable<double> units, double width)
    {
        int lines = 1;
        double used = 0;
        foreach (var unit in units)
        {
            if (used > 0 && used + unit > width)
            {
                lines++;
                used = 0;
            }
            used += unit;
        }
        return lines;
    }

    private double Measure(string text) => Formatted(text, WordFontSize, FontWeights.Normal).WidthIncludingTrailingWhitespace;
    private double MeasureSlash() => Formatted("/", SlashSize, FontWeights.SemiBold).WidthIncludingTrailingWhitespace;

    private FormattedText Formatted(string text, double size, FontWeight weight) => new(
        text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface((FontFamily)FindResource("LibraryBookFont"), FontStyles.Normal, weight, FontStretches.Normal),
        size, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    // A row taller than the capacity the pagination allowed for it grew
    // (the split approximation stranding a rule at worst): record the real
    // height and repaginate so the overflow moves on.
    private void Row_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only active rows whose height changed are considered.
        if (sender is not FrameworkElement element
            || element.DataContext is not LibraryTranslateLine line
            || !line.IsActive
            || !e.HeightChanged) return;
        // With no entry yet, granted is 0, so an active row's first laid-out height is always
        // recorded. After that, only growth beyond it is recorded.
        var granted = _grown.TryGetValue(line.Index, out var g) ? g : 0;
        // The 0.5 tolerance ignores layout rounding.
        if (e.NewSize.Height <= granted + 0.5) return;
        _grown[line.Index] = e.NewSize.Height;
        PaginateSoon();
    }

    // Each box takes its cell's width; the focused box may grow to its
    // row's edge.
    private void Box_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box
            || box.DataContext is not LibraryTranslateChunk chunk) return;
        // Removing before adding keeps a single subscription if Loaded fires again.
        chunk.FocusRequested -= OnFocusRequested;
        chunk.FocusRequested += OnFocusRequested;
        box.Unloaded += (_, _) => chunk.FocusRequested -= OnFocusRequested;
        // The cell may resize after Loaded; refit the box then too.
        if (box.Parent is Canvas { Parent: Border cell })
            cell.SizeChanged += (_, _) => FitBox(box);
        FitBox(box);
        // A pending focus request is honoured as soon as the box is loaded.
        if (chunk.TakeFocusWish()) FocusBox(box, chunk);

        void OnFocusRequested(object s, EventArgs args) => FocusBox(box, chunk);
    }

    // The box spans its cell plus BoxSide on each side; its width is
    // capped to that only while it doesn't hold focus.
    private static void FitBox(System.Windows.Controls.TextBox box)
    {
        if (box.Parent is not Canvas { Parent: Border cell }) return;
        // A 120-wide cell gives a 130-wide box.
        var width = cell.ActualWidth + BoxSide * 2;
        box.MinWidth = width;
        // While the box is focused, MaxWidth keeps the widened value set by Box_GotKeyboardFocus.
        if (!box.IsKeyboardFocusWithin) box.MaxWidth = width;
    }

    // Let the focused box grow rightward to its row's edge and raise its
    // host above its neighbours.
    private void Box_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        var host = ChunkHost(box);
        if (host == null) return;
        var row = (Panel)VisualTreeHelper.GetParent(host);
        var left = box.TranslatePoint(new Point(0, 0), row).X;   // the box's left edge in the row
        // Never narrower than the fitted MinWidth.
        box.MaxWidth = Math.Max(box.MinWidth, row.ActualWidth - left);
        // Raising the host lets the widened box draw over later items; losing focus resets it to
        // 0.
        Panel.SetZIndex(host, 10);
    }

    private void Box_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox box) return;
        box.MaxWidth = box.MinWidth;
        // Scrolling to the start shows the beginning of the text again in the narrowed box.
        box.ScrollToHome();
        var host = ChunkHost(box);
        if (host != null) Panel.SetZIndex(host, 0);
    }

    /// <summary>
    /// Walks up the visual tree until the parent is an items-host WrapPanel that directly contains
    /// the current element, and returns that element. Returns null when no such panel exists.
    /// </summary>
    private static FrameworkElement ChunkHost(DependencyObject from)
    {
        DependencyObject child = from;
        DependencyObject? parent = VisualTreeHelper.GetParent(from);
        while (parent != null)
        {
            if (parent is System.Windows.Controls.WrapPanel panel && panel.IsItemsHost && panel.Children.Contains(child as UIElement))
                return child as FrameworkElement;
            child = parent;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    private void FocusBox(System.Windows.Controls.TextBox box, LibraryTranslateChunk chunk)
    {
        // Clear any pending focus wish, then focus the box with the caret
        // at the end.
        chunk.TakeFocusWish();
        // Focus and caret placement are queued at Input priority, not run immediately.
        Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter
            || sender is not System.Windows.Controls.TextBox { DataContext: LibraryTranslateChunk chunk }) return;
        // Marking Enter handled keeps the TextBox from processing it.
        e.Handled = true;
        _vm?.Enter(chunk);
    }

    // Slide the target in from the side of the turn and fade it in. Taps
    // during a turn just start the animation over.
    private void TurnPage(bool forward)
    {
        var target = TurnTarget ?? Columns;

        var slide = target.RenderTransform as TranslateTransform;
        // A missing or frozen transform cannot be animated, so a fresh one is installed.
        if (slide is null || slide.IsFrozen) target.RenderTransform = slide = new TranslateTransform();
        // Forward turns slide in from the right, backward turns from the left.
        var offset = forward ? 70.0 : -70.0;
        slide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(500))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        target.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)));
    }
}

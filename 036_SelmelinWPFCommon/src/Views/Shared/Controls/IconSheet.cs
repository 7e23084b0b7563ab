/*
 * Loads the icon geometries from this assembly's Resources/Icons.xaml on first use and draws one
 * of them at a chosen pixel height. TryGet resolves a key to its geometry and its width in sheet
 * units; a missing width means square. OdIcon calls TryGet when Key changes and caches the pair.
 * It sizes itself as height × width ÷ 512, then centers and scales the geometry from sheet units
 * to pixels when rendering. Height is Px when that is positive, else the Size preset.
 */
namespace Selmelin.WPF.Common.Views.Shared.Controls;

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// 아이콘 기하도형을 모은 단일 리소스 사전 Resources/Icons.xaml.
/// 처음 쓸 때 한 번 읽고 <c>Icon.{키}</c>로 꺼낸다. 폭이 높이와 다른 아이콘은 <c>Icon.{키}.W</c>에 폭을 둔다.
/// </summary>
public static class IconSheet
{
    /// <summary><see cref="IconSheet"/>안의 아이콘은 모두 이 높이 기준으로 그려졌다.</summary>
    public const double SheetHeight = 512;

    public const double SmallPx = 18;
    public const double MediumPx = 24;
    public const double LargePx = 32;

    static readonly object Gate = new();
    static ResourceDictionary? _sheet;

    /// <summary>
    /// Double-checked: the outer test skips the lock once loaded, and the inner one stops two
    /// threads that both saw null from loading twice.
    /// </summary>
    static ResourceDictionary Sheet
    {
        get
        {
            if (_sheet is not null)
                return _sheet;
            lock (Gate)
            {
                if (_sheet is not null)
                    return _sheet;
                // Uses this library's own assembly name so the pack URI resolves here even when
                // the caller lives in another assembly.
                var asm = typeof(IconSheet).Assembly.GetName().Name;
                _sheet = new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/{asm};component/Resources/Icons.xaml",
                        UriKind.Absolute),
                };
                return _sheet;
            }
        }
    }

    /// <summary>geometry와 그 묘화폭(따로 없으면 <see cref="SheetHeight"/>).</summary>
    public static bool TryGet(string key, out Geometry geometry, out double width)
    {
        // The out values are set before any return, so a failed lookup still hands back empty
        // geometry and a square width.
        geometry = Geometry.Empty;
        width = SheetHeight;
        if (string.IsNullOrWhiteSpace(key))
            return false;
        // A missing key gives null from the indexer, which fails this pattern just like a
        // non-Geometry entry.
        if (Sheet[$"Icon.{key}"] is not Geometry g)
            return false;
        geometry = g;
        // The width is taken only if stored as a positive double; otherwise the icon stays square
        // at 512.
        if (Sheet[$"Icon.{key}.W"] is double w && w > 0)
            width = w;
        return true;
    }

    /// <summary>키 이름에서 <c>Icon.</c>을 뗀 것—<c>chevron.down</c>꼴.</summary>
    public static IReadOnlyList<string> Keys =>
        Sheet.Keys.OfType<string>()
            .Where(k => k.StartsWith("Icon.", StringComparison.Ordinal)
                        && !k.EndsWith(".W", StringComparison.Ordinal))
            .Select(k => k[5..])
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Any value other than Small or Large, including undefined enum values, maps to Medium (24).
    /// </summary>
    public static double PxOf(IconSize size) => size switch
    {
        IconSize.Small => SmallPx,
        IconSize.Large => LargePx,
        _ => MediumPx,
    };
}

/// <summary>
/// 단일 아이콘 묘화면에서 기하도형 하나를 꺼내 직접 그리는 가벼운 요소.
/// 높이는 <see cref="Px"/> 또는 <see cref="Size"/>로 정하고, 폭은 시트의 폭 비율을 따른다.
/// </summary>
public sealed class OdIcon : FrameworkElement
{
    /// <summary>
    /// Only Key has a change callback, because only it replaces the cached shape; Size and Px just
    /// trigger measure and render.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.Register(nameof(Key), typeof(string), typeof(OdIcon),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsRender,
                OnShapeChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(IconSize), typeof(OdIcon),
            new FrameworkPropertyMetadata(IconSize.Medium,
                FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PxProperty =
        DependencyProperty.Register(nameof(Px), typeof(double), typeof(OdIcon),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares TextElement.Foreground and inherits it, so an icon inside content that sets a text
    /// color picks that color up.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(OdIcon),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.Inherits
                | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Matches the state for the default empty Key, whose value never fires OnShapeChanged.
    /// </summary>
    Geometry _shape = Geometry.Empty;
    double _sheetWidth = IconSheet.SheetHeight;

    public OdIcon()
    {
        // Hit testing is off so clicks reach the element underneath.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        // 놓인 칸 안에서 가운데 정렬한다.
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public IconSize Size
    {
        get => (IconSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>명시 픽셀(NaN=<see cref="Size"/>의 값).</summary>
    public double Px
    {
        get => (double)GetValue(PxProperty);
        set => SetValue(PxProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    static void OnShapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (OdIcon)d;
        // TryGet writes straight into the cached fields; on false they are set back to empty and
        // square.
        if (!IconSheet.TryGet((string)e.NewValue, out icon._shape, out icon._sheetWidth))
        {
            icon._shape = Geometry.Empty;
            icon._sheetWidth = IconSheet.SheetHeight;
        }
    }

    double HeightPx
    {
        get
        {
            // NaN, zero or negative Px falls back to Size; for example, Px = 0 with Size Medium
            // gives 24.
            if (!double.IsNaN(Px) && Px > 0)
                return Px;
            return IconSheet.PxOf(Size);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double h = HeightPx;
        // availableSize is ignored. Example: h = 24 and sheet width 640 give 24 × 640 ÷ 512 = 30
        // wide by 24 high.
        return new Size(h * _sheetWidth / IconSheet.SheetHeight, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // An empty shape draws nothing but still occupies its measured size.
        if (_shape.IsEmpty())
            return;
        double h = HeightPx;
        double scale = h / IconSheet.SheetHeight;
        double drawnWidth = h * _sheetWidth / IconSheet.SheetHeight;
        // Centers within a larger arranged size. Example: RenderSize 40×40 and drawn 30×24 give
        // left 5, top 8.
        double left = (RenderSize.Width - drawnWidth) / 2;
        double top = (RenderSize.Height - h) / 2;

        // Translate is pushed before scale, so points are first scaled from sheet units and then
        // shifted in pixels. The two Pops match the two pushes.
        dc.PushTransform(new TranslateTransform(left, top));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // The shape is filled with Foreground and has no outline; a null Foreground leaves it
        // invisible.
        dc.DrawGeometry(Foreground, null, _shape);
        dc.Pop();
        dc.Pop();
    }
}

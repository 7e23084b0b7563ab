/*
 * Draws a speech bubble: a rounded rectangle of fixed height with a triangular tail on the top
 * edge, the bottom edge, or none, and one line of text mixing bold key words with semibold ones.
 * Changing Parts rebuilds the text runs, while changing Tail, TailX or BodyWidth rebuilds the
 * outline geometry and width. MeasureWidth reports how wide the text wants to be on one line, so a
 * caller can feed it back into BodyWidth.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Selmelin.Learning.Syntax.ViewModels.Phases;

namespace Selmelin.Learning.Syntax.Views.Phases;

/// <summary>시험 가이드 말풍선 — 굵은 낱말이 섞인 한 줄과, 가리키는 곳으로 향한 꼬리.</summary>
public partial class SyntaxGuideBubble : UserControl
{
    /// <summary>
    /// Setting Parts rebuilds the inline runs; null is treated as empty.
    /// </summary>
    public static readonly DependencyProperty PartsProperty =
        DependencyProperty.Register(nameof(Parts), typeof(IReadOnlyList<SyntaxGuidePart>),
            typeof(SyntaxGuideBubble), new PropertyMetadata(null, (d, _) => ((SyntaxGuideBubble)d).RebuildWords()));

    /// <summary>
    /// Each of Tail, TailX and BodyWidth redraws the outline when it changes. The defaults are a
    /// down tail, a tail at x 48, and a width of 400.
    /// </summary>
    public static readonly DependencyProperty TailProperty =
        DependencyProperty.Register(nameof(Tail), typeof(SyntaxGuideTail),
            typeof(SyntaxGuideBubble), new PropertyMetadata(SyntaxGuideTail.Down, (d, _) => ((SyntaxGuideBubble)d).Redraw()));

    public static readonly DependencyProperty TailXProperty =
        DependencyProperty.Register(nameof(TailX), typeof(double),
            typeof(SyntaxGuideBubble), new PropertyMetadata(48d, (d, _) => ((SyntaxGuideBubble)d).Redraw()));

    public static readonly DependencyProperty BodyWidthProperty =
        DependencyProperty.Register(nameof(BodyWidth), typeof(double),
            typeof(SyntaxGuideBubble), new PropertyMetadata(400d, (d, _) => ((SyntaxGuideBubble)d).Redraw()));

    /// <summary>
    /// The body is 54 high and the tail adds 16. The tail base is 28 wide (14 each side), and the
    /// corners have a radius of 16.
    /// </summary>
    private const double BodyHeight = 54;
    private const double TailHeight = 16;
    private const double TailHalf = 14;
    private const double Radius = 16;

    public SyntaxGuideBubble()
    {
        InitializeComponent();
        // Height is always 54 + 16 = 70, so the control keeps the same size whichever way the tail
        // points, including None.
        Height = BodyHeight + TailHeight;
        // Draws once with the defaults, since the property callbacks fire only on change.
        Redraw();
    }

    public IReadOnlyList<SyntaxGuidePart> Parts
    {
        get => (IReadOnlyList<SyntaxGuidePart>)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    public SyntaxGuideTail Tail
    {
        get => (SyntaxGuideTail)GetValue(TailProperty);
        set => SetValue(TailProperty, value);
    }

    public double TailX
    {
        get => (double)GetValue(TailXProperty);
        set => SetValue(TailXProperty, value);
    }

    public double BodyWidth
    {
        get => (double)GetValue(BodyWidthProperty);
        set => SetValue(BodyWidthProperty, value);
    }

    /// <summary>글을 한 줄에 다 담는 너비.</summary>
    public double MeasureWidth()
    {
        // Measures with unbounded width so the text never wraps, then rounds up to whole pixels.
        Body.Measure(new Size(double.PositiveInfinity, BodyHeight));
        return Math.Ceiling(Body.DesiredSize.Width);
    }

    public UIElement WordsElement => Words;

    private void RebuildWords()
    {
        Words.Inlines.Clear();
        foreach (var part in Parts ?? Array.Empty<SyntaxGuidePart>())
            Words.Inlines.Add(new Run(part.Text) { FontWeight = part.IsKey ? FontWeights.ExtraBold : FontWeights.SemiBold });
    }

    private void Redraw()
    {
        // An upward tail pushes the body down 16 so the tail fills the top strip; otherwise the
        // body sits at the top and a down tail uses the strip below.
        var y = Tail == SyntaxGuideTail.Up ? TailHeight : 0;
        Body.Margin = new Thickness(0, y, 0, 0);
        Body.Height = BodyHeight;
        // Width is at least 32, which is two corner radii.
        Width = Math.Max(BodyWidth, Radius * 2);
        // Keeps the tail clear of the rounded corners. At width 400, tx lies in [30, 370], so
        // TailX 10 becomes 30. At width 32, the upper bound is lifted to 30, so tx is always 30.
        var tx = Math.Clamp(TailX, TailHalf + Radius, Math.Max(TailHalf + Radius, Width - Radius - TailHalf));
        Shape.Data = Geometry.Parse(PathOf(y, Width, tx));
    }

    /// <summary>둥근 사각형 윤곽에 꼬리를 위(Up)나 아래(Down)에 세모로 붙인다. None 이면 꼬리 없음.</summary>
    private string PathOf(double y, double w, double tx)
    {
        // Invariant culture keeps '.' as the decimal mark that Geometry.Parse expects; "0.#" keeps
        // at most one decimal.
        static string F(double n) => n.ToString("0.#", CultureInfo.InvariantCulture);
        double r = Radius, h = BodyHeight, th = TailHalf;
        // The outline is traced clockwise from the end of the top-left corner. An up tail
        // interrupts the top edge with its tip at y−16 = 0.
        var path = $"M{F(r)},{F(y)}";
        if (Tail == SyntaxGuideTail.Up)
            path += $" H{F(tx - th)} L{F(tx)},{F(y - TailHeight)} L{F(tx + th)},{F(y)}";
        path += $" H{F(w - r)} A{F(r)},{F(r)} 0 0 1 {F(w)},{F(y + r)} V{F(y + h - r)} A{F(r)},{F(r)} 0 0 1 {F(w - r)},{F(y + h)}";
        // A down tail is drawn while the bottom edge runs leftwards, so it visits tx+14 first; its
        // tip is at y+54+16 = 70.
        if (Tail == SyntaxGuideTail.Down)
            path += $" H{F(tx + th)} L{F(tx)},{F(y + h + TailHeight)} L{F(tx - th)},{F(y + h)}";
        path += $" H{F(r)} A{F(r)},{F(r)} 0 0 1 0,{F(y + h - r)} V{F(y + r)} A{F(r)},{F(r)} 0 0 1 {F(r)},{F(y)} Z";
        return path;
    }
}

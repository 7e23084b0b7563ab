/*
 * Draws a speech-bubble control: a rounded rectangle with a curved tail pointing up or down, with
 * guide text laid out inside. Changing Parts rebuilds the text runs. Changing Tail, TailX or
 * BodyWidth regenerates the outline path and assigns it to Shape. The control's height is fixed at
 * body plus tail, and the tail direction decides whether the body sits at the top or is pushed
 * down to leave room above it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Selmelin.Learning.Reading.ViewModels.Phases;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingSyntaxGuideBubble : UserControl
{
    public static readonly DependencyProperty PartsProperty =
        DependencyProperty.Register(nameof(Parts), typeof(IReadOnlyList<ReadingSyntaxGuidePart>),
            typeof(ReadingSyntaxGuideBubble), new PropertyMetadata(null, (d, _) => ((ReadingSyntaxGuideBubble)d).RebuildWords()));

    public static readonly DependencyProperty TailProperty =
        DependencyProperty.Register(nameof(Tail), typeof(ReadingSyntaxGuideTail),
            typeof(ReadingSyntaxGuideBubble), new PropertyMetadata(ReadingSyntaxGuideTail.Down, (d, _) => ((ReadingSyntaxGuideBubble)d).Redraw()));

    public static readonly DependencyProperty TailXProperty =
        DependencyProperty.Register(nameof(TailX), typeof(double),
            typeof(ReadingSyntaxGuideBubble), new PropertyMetadata(48d, (d, _) => ((ReadingSyntaxGuideBubble)d).Redraw()));

    public static readonly DependencyProperty BodyWidthProperty =
        DependencyProperty.Register(nameof(BodyWidth), typeof(double),
            typeof(ReadingSyntaxGuideBubble), new PropertyMetadata(400d, (d, _) => ((ReadingSyntaxGuideBubble)d).Redraw()));

    public const double BodyHeight = 54;

    public const double TailHeight = 16;

    private const double TailHalf = 14;

    private const double Radius = 16;

    public ReadingSyntaxGuideBubble()
    {
        // InitializeComponent has to run first because Redraw writes to Body and Shape; the first
        // Redraw draws the default downward tail at 48 across a 400-wide body.
        InitializeComponent();
        Height = BodyHeight + TailHeight;
        Redraw();
    }

    public IReadOnlyList<ReadingSyntaxGuidePart> Parts
    {
        get => (IReadOnlyList<ReadingSyntaxGuidePart>)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    public ReadingSyntaxGuideTail Tail
    {
        get => (ReadingSyntaxGuideTail)GetValue(TailProperty);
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

    public double MeasureWidth()
    {
        // Infinite width lets the body report its unwrapped width; Ceiling rounds up to a whole
        // pixel, so 212.3 becomes 213.
        Body.Measure(new Size(double.PositiveInfinity, BodyHeight));
        return System.Math.Ceiling(Body.DesiredSize.Width);
    }

    public UIElement WordsElement => Words;

    private void RebuildWords()
    {
        Words.Inlines.Clear();
        // A null Parts leaves the text empty; key parts are extra bold and the rest semibold.
        foreach (var part in Parts ?? System.Array.Empty<ReadingSyntaxGuidePart>())
        {
            Words.Inlines.Add(new Run(part.Text)
            {
                FontWeight = part.IsKey ? FontWeights.ExtraBold : FontWeights.SemiBold
            });
        }
    }

    private void Redraw()
    {
        // An upward tail occupies the top TailHeight of the control, so the body and outline shift
        // down by that amount.
        var yOffset = Tail == ReadingSyntaxGuideTail.Up ? TailHeight : 0;
        Body.Margin = new Thickness(0, yOffset, 0, 0);
        Body.Height = BodyHeight;
        Width = System.Math.Max(BodyWidth, Radius * 2);
        // Keeps the tail clear of the rounded corners: with Width 400, tx lies in 30 to 370, so
        // TailX 390 draws at 370; when the body is narrower than 60, the Max pins tx at 30.
        var tx = System.Math.Clamp(TailX, TailHalf + Radius, System.Math.Max(TailHalf + Radius, Width - Radius - TailHalf));
        Shape.Data = Geometry.Parse(PathOf(0, yOffset, Width, BodyHeight, Tail, tx));
    }

    private static string PathOf(double x, double y, double w, double h, ReadingSyntaxGuideTail tail, double tx)
    {
        // Invariant culture keeps '.' as the decimal mark, so commas stay coordinate separators in
        // the path text.
        string F(double n) => n.ToString("0.#", CultureInfo.InvariantCulture);
        var r = Radius;
        var th = TailHalf;
        // The outline runs clockwise from the end of the top-left corner; each tail is two cubic
        // curves meeting at a tip TailHeight beyond the edge, on a base 2 × TailHalf wide.
        var path = $"M{F(x + r)},{F(y)}";
        if (tail == ReadingSyntaxGuideTail.Up)
        {
            path += $" H{F(tx - th)} C{F(tx - th + 6)},{F(y)} {F(tx - 3)},{F(y - TailHeight * 0.62)} {F(tx)},{F(y - TailHeight)} " +
                    $"C{F(tx + 3)},{F(y - TailHeight * 0.62)} {F(tx + th - 6)},{F(y)} {F(tx + th)},{F(y)}";
        }
        path += $" H{F(x + w - r)} A{F(r)},{F(r)} 0 0 1 {F(x + w)},{F(y + r)} V{F(y + h - r)} " +
                $"A{F(r)},{F(r)} 0 0 1 {F(x + w - r)},{F(y + h)}";
        // The bottom edge is traced right to left, so the downward tail starts at tx + th.
        if (tail == ReadingSyntaxGuideTail.Down)
        {
            path += $" H{F(tx + th)} C{F(tx + th - 6)},{F(y + h)} {F(tx + 3)},{F(y + h + TailHeight * 0.62)} {F(tx)},{F(y + h + TailHeight)} " +
                    $"C{F(tx - 3)},{F(y + h + TailHeight * 0.62)} {F(tx - th + 6)},{F(y + h)} {F(tx - th)},{F(y + h)}";
        }
        path += $" H{F(x + r)} A{F(r)},{F(r)} 0 0 1 {F(x)},{F(y + h - r)} V{F(y + r)} A{F(r)},{F(r)} 0 0 1 {F(x + r)},{F(y)} Z";
        return path;
    }

    public const double TailEdge = 34;
}

using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Rainbow;

/// <summary>
/// Ocean patch for the rainbow scene: periodic sun glints (4-point star flashes) on the water.
/// Self-contained vector art (a hand-tuned glint pattern sprinkled to scale). <c>GlintCount</c> dials density.
/// </summary>
public sealed class RainbowSeaLayer : SceneLayer
{
    public static readonly DependencyProperty GlintCountProperty = DependencyProperty.Register(
        nameof(GlintCount), typeof(int), typeof(RainbowSeaLayer),
        new PropertyMetadata(14, (d, _) => ((RainbowSeaLayer)d)._glints = null));
    public int GlintCount { get => (int)GetValue(GlintCountProperty); set => SetValue(GlintCountProperty, value); }

    private const double W = 1920, H = 1016;
    private double[][]? _glints;     // [x, y, scale, period(s), phase(s)]
    private double _t;

    // Hand-tuned glint pattern so the layer looks deliberate at any GlintCount: spread across the water, varied scale/phase/speed.
    private static readonly double[][] Curated =
    [
        [150, 146, 0.8, 8, 0.0], [236, 406, 0.6, 9, 3.1], [760, 484, 0.7, 7.5, 5.2], [1050, 468, 0.9, 8.5, 1.4],
        [1612, 496, 1.0, 7, 2.6], [1760, 626, 0.8, 8, 6.0], [1880, 456, 0.6, 9, 4.3], [1540, 796, 0.9, 7.5, 0.8],
        [1700, 886, 0.7, 8.5, 3.8], [1840, 756, 0.6, 7, 5.7], [1000, 886, 0.7, 9, 2.0], [440, 876, 0.6, 8, 6.6],
        [1360, 876, 0.8, 7.5, 4.8], [120, 816, 0.6, 9, 1.9],
    ];
    private static readonly Geometry Star = Freeze(Geometry.Parse("M0,-11 L1.5,-1.5 L11,0 L1.5,1.5 L0,11 L-1.5,1.5 L-11,0 L-1.5,-1.5 Z"));
    private static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromRgb(255, 253, 246)));

    protected override bool Advance(double t) { _t = t; return true; }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // A zero size before layout would give a degenerate transform, so painting is skipped.
        if (sx <= 0 || sy <= 0) return;
        // This is rebuilt lazily after a GlintCount change clears it.
        _glints ??= Build(GlintCount);
        foreach (double[] g in _glints)
        {
            // The phase offset staggers glints that share a period. For example, t=10, phase 3.1,
            // period 9 gives p≈0.46, so that glint is dark.
            double p = Frac((_t + g[4]) / g[3]);
            if (p >= 0.24) continue; // dark for most of its cycle
            // Over p from 0 to 0.12 the opacity ramps from 0 to 1, then back to 0 by 0.24. At
            // p=0.06 alpha is 0.5.
            double alpha = p < 0.12 ? p / 0.12 : 1 - (p - 0.12) / 0.12;
            // The size runs from 0.6 to 1.0 of the glint's scale on the way in and from 1.0 to 0.7
            // on the way out.
            double k = (p < 0.12 ? 0.6 + 0.4 * (p / 0.12) : 1 - 0.3 * ((p - 0.12) / 0.12)) * g[2]; // grows, then shrinks
            dc.PushTransform(new MatrixTransform(k * sx, 0, 0, k * sy, g[0] * sx, g[1] * sy));
            dc.PushOpacity(alpha);
            dc.DrawGeometry(Fill, null, Star);
            dc.Pop(); dc.Pop();
        }
    }

    /// <summary>The curated glint pattern (so it looks deliberate), plus extra random glints if more is asked for.</summary>
    private static double[][] Build(int count)
    {
        // A count of zero or less yields no glints. A count below the curated length keeps the
        // first entries in their listed order.
        var list = Curated.Take(Math.Max(0, count)).ToList();
        if (count > Curated.Length)
        {
            // The fixed seed makes the extra glints' scale, period and phase the same on every
            // build.
            var r = new Random(81);
            foreach (Point pt in Scatter(count - Curated.Length, 0, 0, W, H, 80))
                list.Add([pt.X, pt.Y, 0.6 + r.NextDouble() * 0.4, 7 + r.NextDouble() * 2, r.NextDouble() * 9]);
        }
        return list.ToArray();
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private static double Frac(double v) => v - Math.Floor(v);
}

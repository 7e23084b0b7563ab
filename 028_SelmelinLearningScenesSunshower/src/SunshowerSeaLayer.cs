/*
 * Animates sun glints and expanding ripples over the sea by mapping fixed positions on a 1920 by
 * 1016 canvas onto the layer's actual size. Advance only stores the time, and Paint works out
 * every glint and ring from that time. The ripple table is built lazily on the first paint after
 * DropCount changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunshower;

/// <summary>
/// Just the sea's glints and ripples.
/// </summary>
public sealed class SunshowerSeaLayer : SceneLayer
{
    /// <summary>How many of <see cref="Glints"/> show.</summary>
    public static readonly DependencyProperty GlintCountProperty =
        DependencyProperty.Register(nameof(GlintCount), typeof(int), typeof(SunshowerSeaLayer), new PropertyMetadata(16));

    /// <summary>The ripple count; changing it drops the cached ripples.</summary>
    public static readonly DependencyProperty DropCountProperty =
        DependencyProperty.Register(nameof(DropCount), typeof(int), typeof(SunshowerSeaLayer), new PropertyMetadata(8, (d, _) =>
        {
            ((SunshowerSeaLayer)d)._drops = null;
        }));

    public int GlintCount
    {
        get => (int)GetValue(GlintCountProperty);
        set => SetValue(GlintCountProperty, value);
    }

    public int DropCount
    {
        get => (int)GetValue(DropCountProperty);
        set => SetValue(DropCountProperty, value);
    }

    // x, y, scale, period in seconds, phase in seconds.
    private static readonly double[][] Glints =
    [
        new[] {1620d, 456, 1.0, 7, 0}, new[] {1700d,  496, 0.7,  8, 2.2}, new[] {1790d, 446, 0.9, 7.5, 4.1}, new[] {1860d, 536, 0.6,  9, 1.3},
        new[] {1650d, 576, 0.8, 8.5, 5.6}, new[] {1760d, 616, 1.0,  7, 3.2}, new[] {1880d, 656, 0.7,  8, 6.4}, new[] {1610d, 676, 0.6,  9, 0.7},
        new[] {1720d, 726, 0.8, 7.5, 4.8}, new[] {1840d, 766, 0.6, 8.5, 2.9}, new[] {1380d,  46, 0.7,  8, 1.8}, new[] {1520d,  56, 0.9, 7.5, 5.1},
        new[] {1680d,  36, 0.7,  9, 3.6}, new[] {1860d,  76, 0.8,  8, 0.4}, new[] {1890d, 236, 0.6, 8.5, 6.9}, new[] {1890d, 356, 0.7, 7.5, 2.5},
    ];

    private static readonly Geometry Star = Freeze(Geometry.Parse("M0,-11 L1.5,-1.5 L11,0 L1.5,1.5 L0,11 L-1.5,1.5 L-11,0 L-1.5,-1.5 Z"));
    private static readonly Brush White = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Pen Outer = Freeze(new Pen(White, 2));
    private static readonly Pen Inner = Freeze(new Pen(White, 1.6));

    // The canvas the glints and ripples are laid out in.
    private const double W = 1920d;
    private const double H = 1016d;

    private double[][]? _drops;
    private double _t;

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        // A zero-sized layer gives a scale of 0 and draws nothing.
        double sx = ActualWidth / W, sy = ActualHeight / H;
        if (sx <= 0 || sy <= 0) return;

        // The fixed seed in Build means that a rebuild with the same count gives back the same
        // ripples.
        _drops ??= Build(DropCount);
        foreach (var d in _drops)
        {
            // Each ripple has two rings, and the inner one runs 0.35 s behind the outer.
            Ring(dc, d, 0, 22, Outer, sx, sy);
            Ring(dc, d, 0.35, 13, Inner, sx, sy);
        }
        // A negative GlintCount shows no glints, and any count above 16 shows all of them.
        foreach (var g in Glints.Take(Math.Max(0, GlintCount)))
        {
            // Example: the first glint at t = 0.84 has p = 0.84 / 7 = 0.12, which is its peak.
            // Each glint is visible for 24% of its period.
            double p = Frac((_t + g[4]) / g[3]);
            if (p >= 0.24) continue;
            // Opacity rises from 0 to 1 as p goes from 0 to 0.12, then falls back to 0 at 0.24.
            double live = p < 0.12 ? p / 0.12 : 1 - (p - 0.12) / 0.12;
            // Size grows from 0.6 to 1 times the glint's scale, then shrinks to 0.7.
            double k = (p < 0.12 ? 0.6 + 0.4 * p / 0.12 : 1 - 0.3 * (p - 0.12) / 0.12) * g[2];
            dc.PushTransform(new MatrixTransform(k * sx, 0, 0, k * sy, g[0] * sx, g[1] * sy));
            dc.PushOpacity(live);
            dc.DrawGeometry(White, null, Star);
            // The opacity is popped first, then the transform, in reverse order of the pushes.
            dc.Pop(); dc.Pop();
        }
    }

    // One ring: shows for the first 26% of its loop, easing out from .15 to full size,
    // fading in to .8 over 5% and back out by the end.
    private void Ring(DrawingContext dc, double[] d, double lag, double radius, Pen pen, double sx, double sy)
    {
        double p = Frac((_t + d[4] - lag) / d[3]);
        if (p >= 0.26) return;
        // Example: at p = 0.13, k = 0.15 + 0.85 × 0.75 = 0.7875.
        double k = 0.15 + 0.85 * (1 - Math.Pow(1 - p / 0.26, 2));
        double live = p < 0.05 ? 0.8 * p / 0.05 : 0.8 * (1 - (p - 0.05) / 0.21);
        dc.PushOpacity(live);
        dc.DrawEllipse(null, pen, new Point(d[0] * sx, d[1] * sy), radius * k * d[2] * sx, radius * k * d[2] * sy);
        dc.Pop();
    }

    // x, y, scale, period in seconds, phase in seconds.
    private static double[][] Build(int count)
    {
        // Scale falls in 0.6–1.0, period in 6–10 s and phase in 0–10 s.
        var rnd = new Random(54);
        return Scatter(count, 0, 0, W, H, 53)
            .Select(p => new[] { p.X, p.Y, 0.6 + rnd.NextDouble() * 0.4, 6 + rnd.NextDouble() * 4, rnd.NextDouble() * 10 })
            .ToArray();
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    /// <summary>
    /// Stays in [0, 1) for negative input as well, so -0.3 gives 0.7. This matters when lag is
    /// larger than the time plus phase.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

/*
 * Draws twinkling four-pointed white glints in a 1920×1016 design space scaled to the layer's
 * actual size. The glints are built once from fixed seeds and cached until GlintCount changes.
 * Advance only stores the time, and Paint derives each glint's visibility and size from it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Summer;

/// <summary>Summer water: scattered ocean glints.</summary>
public sealed class SummerSeaLayer : SceneLayer
{
    public static readonly DependencyProperty GlintCountProperty =
        DependencyProperty.Register(nameof(GlintCount), typeof(int), typeof(SummerSeaLayer),
            new PropertyMetadata(22, (d, _) => ((SummerSeaLayer)d)._glints = null));

    public int GlintCount { get => (int)GetValue(GlintCountProperty); set => SetValue(GlintCountProperty, value); }

    private const double W = 1920, H = 1016;

    /// <summary>
    /// Each entry holds x, y, size factor, cycle period and phase offset.
    /// </summary>
    private double[][]? _glints;
    private double _t;

    protected override bool Advance(double t) { _t = t; return true; }

    private static readonly Geometry Star = Freeze(Geometry.Parse("M0,-11 L1.5,-1.5 L11,0 L1.5,1.5 L0,11 L-1.5,1.5 L-11,0 L-1.5,-1.5 Z"));
    private static readonly Brush White = Freeze(new SolidColorBrush(Colors.White));

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        if (sx <= 0 || sy <= 0) return;

        _glints ??= Build(GlintCount);
        foreach (double[] g in _glints)
        {
            double life = Frac((_t + g[4]) / g[3]);
            // A glint shows only during the first 24% of its cycle. For example, with period 8 and
            // phase 0, t=1 gives life 0.125 and the glint is drawn, while t=3 gives 0.375 and it
            // is skipped.
            if (life >= 0.24) continue;
            // Opacity rises from 0 to 1 over life 0–0.12, then falls back to 0 by 0.24.
            double alpha = life < 0.12 ? life / 0.12 : 1.0 - (life - 0.12) / (0.24 - 0.12);
            // Size grows from 0.6 to 1.0 of the glint's factor, then shrinks to 0.7.
            double size = (life < 0.12 ? 0.6 + 0.4 * life / 0.12 : 1.0 - 0.3 * (life - 0.12) / 0.12) * g[2];
            dc.PushTransform(new MatrixTransform(size * sx, 0, 0, size * sy, g[0] * sx, g[1] * sy));
            dc.PushOpacity(alpha);
            dc.DrawGeometry(White, null, Star);
            dc.Pop(); dc.Pop();
        }
    }

    private static double[][] Build(int count)
    {
        // The fixed seed gives the same sizes, periods and phases on every rebuild.
        var rnd = new Random(14);
        var left = Scatter(Math.Min(count, 40), 1440, 16, 470, 920, 13);
        // The first call yields up to 40 glints and this one up to 20 more, so counts above 60 are
        // capped.
        var right = Scatter(Math.Max(0, Math.Min(count, 60) - 40), 0, 16, 1440, 920, 15);
        return left.Concat(right)
            .Select(p => new[] { p.X, p.Y, 0.6 + rnd.NextDouble() * 0.6, 6.5 + rnd.NextDouble() * 3.0, rnd.NextDouble() * 9.0 })
            .ToArray();
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private static double Frac(double v) => v - Math.Floor(v);
}

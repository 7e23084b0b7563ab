/*
 * Paints a seeded field of soft snowflakes laid out on a 1920×1016 design canvas and scaled to the
 * layer's size. Advance only stores the time. Paint builds the flake array lazily and rebuilds it
 * after FlakeCount changes, because the change callback clears the cache. For each flake, Paint
 * derives a repeating 0–1 progress from time, phase and period. That progress drives drift, fall,
 * shrinking and fading, and every flake is drawn as a halo twice the size of its core, clipped to
 * the layer bounds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WinRect = System.Windows.Rect;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Snowy;

/// <summary>雪海精灵：多片大雪花左右缓慢飘落，下落中渐小并淡入淡出。</summary>
public sealed class SnowySeaLayer : SceneLayer
{
    private const double W = 1920, H = 1016;
    /// <summary>
    /// Index order used by Paint: 0 X, 1 Y, 2 base radius, 3 direction (1 right, 0 left), 4 period,
    /// 5 phase.
    /// </summary>
    private double[][]? _flakes;   // {X, Y, size, dir(右飘/左飘), period, phase}
    private double _t;

    public static readonly DependencyProperty FlakeCountProperty =
        DependencyProperty.Register(nameof(FlakeCount), typeof(int), typeof(SnowySeaLayer),
            new PropertyMetadata(200, (d, _) => ((SnowySeaLayer)d)._flakes = null));
    private static readonly System.Windows.Media.Brush Core = Freeze(new SolidColorBrush(Colors.White));
    private static readonly System.Windows.Media.Brush Halo = Freeze(Soft());
    public int FlakeCount { get => (int)GetValue(FlakeCountProperty); set => SetValue(FlakeCountProperty, value); }

    protected override bool Advance(double t) { _t = t; return true; }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // Skips painting, and building, while the layer has no size.
        if (sx <= 0 || sy <= 0) return;
        _flakes ??= Build(FlakeCount);
        dc.PushClip(new RectangleGeometry(new WinRect(0, 0, ActualWidth, ActualHeight)));
        foreach (var f in _flakes)
        {
            // Example: t=10, phase 3, period 8 gives 13/8=1.625, so raw is 0.625.
            double raw = Frac((_t + f[5]) / f[4]);
            double driftX = (f[3] > 0 ? 44 : -30) * raw;     // → / ← 缓漂
            double fall = (f[3] > 0 ? 36 : 40) * raw;        // 本段 36~40 px
            // Scale goes from 1.3 at the cycle start to 0.6 at its end.
            double grow = 1.3 - 0.7 * raw;                   // 透视：顶大底小
            // Fades in to 0.9 by raw 0.15, eases to 0.85 at 0.8, then fades to 0 at 1. At raw
            // 0.625 this is about 0.863.
            double opacity = raw < 0.15 ? 0.9 * raw / 0.15 : raw < 0.8 ? 0.9 - 0.05 * (raw - 0.15) / 0.65 : 0.85 * (1 - (raw - 0.8) / 0.2);
            var p = new Point((f[0] + driftX) * sx, (f[1] + fall) * sy);
            double size = f[2] * grow;
            dc.PushOpacity(opacity);
            dc.DrawEllipse(Halo, null, p, size * 2 * sx, size * 2 * sy);
            dc.DrawEllipse(Core, null, p, size * sx, size * sy);
            dc.Pop();
        }
        // Pops the clip; each flake's opacity push was already popped inside the loop.
        dc.Pop();
    }

    private static double[][] Build(int count)
    {
        // A fixed seed gives the same sizes, directions and timings on every rebuild.
        var rnd = new Random(32);
        return Scatter(count, -40, -34, 1980, 980, 31)
            .Select(p => new[] { p.X, p.Y, 2 + rnd.NextDouble() * 2.4,
                                 rnd.NextDouble() < 0.7 ? 1 : 0,         // 右飘 / 左飘
                                 7 + rnd.NextDouble() * 4, rnd.NextDouble() * 11 })
            .ToArray();
    }

    private static RadialGradientBrush Soft()
    {
        var b = new RadialGradientBrush();
        b.GradientStops.Add(new GradientStop(Color.FromArgb(128, 255, 255, 255), 0.0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0));
        return b;
    }

    /// <summary>
    /// Frozen so the static brushes can be shared by all instances.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    /// <summary>
    /// Stays in [0,1) for negatives too: -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Doldrums;

/// <summary>
/// The ink rings. Each scattered spot sends out three concentric rings, half a second
/// apart, that grow and fade once per period; positions are laid out on a 1920x1016
/// reference frame and scaled to the layer's size.
/// </summary>
public sealed class DoldrumsSeaLayer : SceneLayer
{
    public static readonly DependencyProperty RingCountProperty =
        DependencyProperty.Register(nameof(RingCount), typeof(int), typeof(DoldrumsSeaLayer),
            new PropertyMetadata(3, (d, _) => ((DoldrumsSeaLayer)d)._rings = null));

    public int RingCount { get => (int)GetValue(RingCountProperty); set => SetValue(RingCountProperty, value); }

    private const double W = 1920, H = 1016;

    private static readonly Brush Line = Freeze(new SolidColorBrush(Color.FromRgb(0x7F, 0xA6, 0xBC)));
    private static readonly Pen[] Pens = { Freeze(new Pen(Line, 1.6)), Freeze(new Pen(Line, 1.4)), Freeze(new Pen(Line, 1.2)) };
    private static readonly double[] Radii = { 54, 38, 22 };

    // Life is the share of each period during which a ring is visible.
    private const double Life = 0.3, From = 0.10, To = 1.00;

    private double[][]? _rings;   // x, y, period, phase
    private double _t;

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        var sx = ActualWidth / W;
        var sy = ActualHeight / H;
        // A zero-sized layer returns before the layout is built or anything is drawn.
        if (sx <= 0 || sy <= 0) return;
        _rings ??= Build(RingCount);

        foreach (var ring in _rings)
        for (int k = 0; k < 3; k++)
        {
            // Ring k lags by 0.5k seconds. Periods run 12 to 18 s and phases 0 to 18 s, so spots
            // stay out of step.
            var p = Frac((_t + ring[3] - 0.5 * k) / ring[2]);
            // With Life 0.3, a 12 s period shows each ring for 3.6 s and hides it for the rest.
            if (p >= Life) continue;
            // Ease-out growth: the scale runs from 0.10 at p = 0 to 1.00 at p = Life, fast at
            // first.
            var s = From + (To - From) * (1 - Math.Pow(1 - p / Life, 2));
            // Opacity rises to 0.70 over the first 0.04 of the period, then falls linearly to 0 at
            // p = Life.
            var a = p < 0.04 ? 0.70 * p / 0.04 : 0.70 * (1 - (p - 0.04) / (Life - 0.04));
            dc.PushOpacity(a);
            dc.DrawEllipse(null, Pens[k], new Point(ring[0] * sx, ring[1] * sy), Radii[k] * s * sx, Radii[k] * s * sy);
            dc.Pop();
        }
    }

    private static double[][] Build(int count)
    {
        // A fixed seed gives the same periods and phases on every rebuild.
        var rnd = new Random(62);
        return Scatter(count, 60, 40, 1800, 936, 61)
            .Select(p => new[] { p.X, p.Y, 12 + rnd.NextDouble() * 6, rnd.NextDouble() * 18 })
            .ToArray();
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private static double Frac(double v) => v - Math.Floor(v);
}

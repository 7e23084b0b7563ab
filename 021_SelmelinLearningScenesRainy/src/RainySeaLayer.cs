using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Rainy;

/// <summary>
/// Expanding ripples over a rain-ruffled sea.
/// </summary>
public sealed class RainySeaLayer : Selmelin.Learning.Scenes.Engine.SceneLayer
{
    /// <summary>
    /// Changing the count drops the cached layout so the next Paint rebuilds it.
    /// </summary>
    public static readonly DependencyProperty DropCountProperty =
        DependencyProperty.Register(nameof(DropCount), typeof(int), typeof(RainySeaLayer),
            new PropertyMetadata(300, static (d, _) => ((RainySeaLayer)d)._drops = null));

    public int DropCount { get => (int)GetValue(DropCountProperty); set => SetValue(DropCountProperty, value); }

    /// <summary>
    /// Drop positions and radii are laid out in this reference size and scaled to the actual size
    /// on each axis, so rings stretch into ellipses when the aspect differs.
    /// </summary>
    private const double W = 1920, H = 1016;
    // Frozen pens; each ring's fade is applied with PushOpacity.
    private static readonly Pen Outer = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(234, 242, 248))), 2));
    private static readonly Pen Inner = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(234, 242, 248))), 1.6));

    // Per drop: [x, y, scale, period, phase seed].
    private double[][] _drops;
    private double _t;

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // A layer not yet laid out has zero size, so it draws nothing.
        if (sx <= 0 || sy <= 0) return;
        _drops ??= Build(DropCount);
        foreach (var d in _drops)
        {
            Ring(dc, d, 0.0, 22, Outer, sx, sy);   // the drop's own strike
            Ring(dc, d, 0.35, 13, Inner, sx, sy);   // a second ring, trailing by 0.35s
        }
    }

    private void Ring(DrawingContext dc, double[] d, double lag, double radius, Pen pen, double sx, double sy)
    {
        // Fold into one cycle first.
        double ph = Frac((_t + d[4] - lag) / d[3]);
        // The ring is a strike, not a sustained ripple: it is spent by ph=0.26.
        if (ph >= 0.26) return;
        // u: 0 at the strike, 1 at the edge.
        double u = 1 - Math.Pow(1 - ph / 0.26, 2);
        // The radius is never zero, so a fresh strike shows as a small ring rather than a point.
        double scale = 0.15 + 0.85 * u;                        // 15% of full, easing home over the window
        // A short fade-in at the start of the burst, then a linear fade-out.
        double op = ph < 0.05 ? 0.75 * ph / 0.05 : 0.75 * (1 - (ph - 0.05) / (0.26 - 0.05));
        // The opacity peaks at 0.75 when ph is 0.05 and reaches zero at 0.26.
        dc.PushOpacity(op);
        dc.DrawEllipse(null, pen,
            new Point(d[0] * sx, d[1] * sy),
            radius * scale * d[2] * sx, radius * scale * d[2] * sy);
        dc.Pop();
    }

    // ---- construct ------------------------------------------------------------
    private static double[][] Build(int count)
    {
        // The fixed seed gives the same drop layout on every rebuild.
        var rnd = new Random(24);
        return Scatter(count, 0, 0, W, H, 23)
            .Select(p => new[] { p.X, p.Y, 0.7 + rnd.NextDouble() * 0.5, 6 + rnd.NextDouble() * 4, rnd.NextDouble() * 10 })
            .ToArray();
    }
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    // Floor, not truncation: keeps negative inputs in [0,1).
    private static double Frac(double v) => v - Math.Floor(v);
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Clear;

/// <summary>
/// A clear night sky. Four-point stars briefly fade in and swell at their
/// fixed homes, and pale clouds cross slowly behind them. Everything is a
/// closed-form function of seconds since entry, so the scene can be held open
/// for any length of time without drift.
///
/// All geometry and brushes are <c>Freeze()</c>d and all positions are
/// computed per frame.
/// </summary>
public sealed class ClearSeaLayer : SceneLayer
{
    // Authored at a 1920×1016 viewport. Glints are [x, y, scale, period,
    // phase]; clouds [y, width, height, alpha, period, phase].
    private const double W = 1920, H = 1016;

    private static readonly double[][] Curated =
    {
        new[] { 150d, 146, 0.80, 8.0, 0.0 }, new[] { 236d, 406, 0.60, 9.0, 3.1 },
        new[] { 760d, 484, 0.70, 7.5, 5.2 }, new[] { 1050d, 468, 0.90, 8.5, 1.4 },
        new[] { 1612d, 496, 1.00, 7.0, 2.6 }, new[] { 1760d, 626, 0.80, 8.0, 6.0 },
        new[] { 1880d, 456, 0.60, 9.0, 4.3 }, new[] { 1540d, 796, 0.90, 7.5, 0.8 },
        new[] { 1700d, 886, 0.70, 8.5, 3.8 }, new[] { 1840d, 756, 0.60, 7.0, 5.7 },
        new[] { 1000d, 886, 0.70, 9.0, 2.0 }, new[] { 440d, 876, 0.60, 8.0, 6.6 },
        new[] { 1360d, 876, 0.80, 7.5, 4.8 }, new[] { 120d, 816, 0.60, 9.0, 1.9 },
    };

    // Large, pale clouds drifting slowly across the whole view, behind every
    // star. Low alpha with soft radial edges.
    private static readonly double[][] Clouds =
    {
        new[] { 56d, 1000, 560d, 0.15, 170d, -95d },
        new[] { 496d, 760, 420d, 0.12, 210d, -40d },
        new[] { 236d, 1200, 640d, 0.10, 190d, -160d },
    };

    public static readonly DependencyProperty GlintCountProperty =
        DependencyProperty.Register(
            nameof(GlintCount), typeof(int), typeof(ClearSeaLayer),
            new PropertyMetadata(14, (d, _) => ((ClearSeaLayer)d)._glints = null));

    /// <summary>
    /// How many glints fill the sky: the curated set first, then a
    /// deterministic, seeded scatter for any beyond it.
    /// </summary>
    public int GlintCount
    {
        get => (int)GetValue(GlintCountProperty);
        set => SetValue(GlintCountProperty, value);
    }

    public static readonly DependencyProperty CloudCountProperty =
        DependencyProperty.Register(
            nameof(CloudCount), typeof(int), typeof(ClearSeaLayer),
            new PropertyMetadata(3));

    /// <summary>Clouds drifting behind the stars (max 3).</summary>
    public int CloudCount
    {
        get => (int)GetValue(CloudCountProperty);
        set => SetValue(CloudCountProperty, value);
    }

    private double[][] _glints;

    // Freeze() returns void, so these go through Freeze<T>() which returns its
    // argument — that is what makes them well-typed initializers of <c>Brush</c>
    // fields rather than "cannot convert void to Brush" one-liners.
    private static readonly Geometry Star = MakeStar();
    private static readonly Brush StarFill = Freeze(
        new SolidColorBrush(Color.FromRgb(255, 253, 246)));

    // Built once and reused by every Paint().
    private static readonly Brush[] CloudFills =
        Clouds.Select(c => Freeze(Shade(c[3]))).ToArray();
    private double _t;

    /// <summary>
    /// The 4-point star glyph, centred on the origin.
    /// </summary>
    private static Geometry MakeStar()
    {
        var g = Geometry.Parse(
            "M0,-11 L1.5,-1.5 L11,0 L1.5,1.5 L0,11 L-1.5,1.5 L-11,0 L-1.5,-1.5 Z");
        g.Freeze();
        return g;
    }

    private static RadialGradientBrush Shade(double alpha) =>
        new()
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
            GradientStops =
            {
                new GradientStop(Color.FromArgb((byte)(alpha * 255), 10, 40, 72), 0),
                new GradientStop(Color.FromArgb(0, 10, 40, 72), 1),
            },
        };

    private static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Deterministic and seeded: the curated set first (so the default scene
    /// is reproducible), then a generated spread for more glints. Rebuilt
    /// lazily after the count changes.
    /// </summary>
    private static double[][] BuildGlints(int count)
    {
        // A count of zero or less yields no glints. Counts up to 14 use only a prefix of the
        // curated set.
        var glints = Curated.Take(Math.Max(0, count)).ToList();
        if (count > Curated.Length)
        {
            // The fixed seed makes the extra glints the same on every run.
            var rng = new Random(71);
            foreach (Point p in Scatter(count - Curated.Length, 0, 0, W, H, 70))
                glints.Add(new[] { p.X, p.Y, 0.6 + (rng.NextDouble() * 0.4),
                                   7d + (rng.NextDouble() * 2), rng.NextDouble() * 9 });
        }

        return glints.ToArray();
    }

    private static double Frac(double v) => v - Math.Floor(v);

    protected override bool Advance(double t)
    {
        // Pure function of elapsed time: every cycle is periodic, so there is
        // no state to reset.
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        // Authored coordinates are scaled to the actual size on each axis separately, so the scene
        // stretches rather than letterboxes.
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // Before layout, or at zero size, there is nothing to draw, and the clip and transforms
        // are never pushed.
        if (sx <= 0 || sy <= 0)
            return;

        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        // The loop is capped at the table length, so a CloudCount above 3 draws only three clouds.
        // A zero or negative count draws none.
        for (var i = 0; i < Math.Min(CloudCount, Clouds.Length); i++)
        {
            double[] c = Clouds[i];
            // Each period: glide in from off the left edge, through the view,
            // and out past the right edge.
            double p = Frac((_t - c[5]) / c[4]);
            // The path covers 3500 authored units, from x = -1300 to 2200. A 1200-wide cloud
            // therefore starts fully off the left edge and ends past the right edge of the
            // 1920-wide view.
            double cx = -1300 + 3500 * p, cy = c[0];
            dc.DrawEllipse(CloudFills[i], null,
                new Point((cx + (c[1] / 2)) * sx, (cy + (c[2] / 2)) * sy),
                c[1] / 2 * sx, c[2] / 2 * sy);
        }

        // Glints are rebuilt here, after a GlintCount change nulls the cache.
        _glints ??= BuildGlints(GlintCount);

        foreach (double[] gl in _glints)
        {
            // Adding the phase lets the glints flash out of step with each other. Frac keeps p in
            // [0, 1) even for negative sums.
            double p = Frac((_t + gl[4]) / gl[3]);
            // A glint is visible for only the first 24% of its period and skips drawing for the
            // rest. With an 8 s period, that is about 1.9 s lit and 6.1 s dark.
            if (p >= 0.24)
                continue;
            // Linear fade: alpha rises 0→1 over p in [0, 0.12) and falls back to 0 at p = 0.24.
            // For example, p = 0.06 gives 0.5 and p = 0.18 gives 0.5.
            double a = p < 0.12 ? p / 0.12 : 1 - ((p - 0.12) / 0.12);

            // The size swells from 0.6 to 1.0 of the glint's scale while fading in, then shrinks
            // to 0.7 while fading out, so each star never appears at zero size.
            double bloom = (p < 0.12 ? 0.6 + (0.4 * p / 0.12)
                                     : 1 - (0.3 * (p - 0.12) / 0.12)) * gl[2];
            dc.PushTransform(new MatrixTransform(bloom * sx, 0, 0,
                                                 bloom * sy,
                                                 gl[0] * sx,
                                                 gl[1] * sy));
            dc.PushOpacity(a);
            dc.DrawGeometry(StarFill, null, Star);
            // Pops must mirror the pushes in reverse order: opacity, then transform, then clip.
            dc.Pop(); // opacity
            dc.Pop(); // transform
        }

        dc.Pop(); // clip
    }
}

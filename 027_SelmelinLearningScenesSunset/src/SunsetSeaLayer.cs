/*
 * Paints light streaks along the horizon. The streaks are generated once per process by a
 * fixed-seed generator in 1920×1016 design units, and paint scales them to the layer's actual
 * size. Advance only records the time. When Shimmer is on, Paint uses that time to pulse each
 * streak's opacity on its own period and phase; when it is off, every streak holds a steady
 * opacity.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunset;

/// <summary>The ripple streaks drifting along the horizon glow, laid out once from a fixed seed on a
/// 1920×1016 design canvas and scaled to the layer's size.</summary>
public sealed class SunsetSeaLayer : SceneLayer
{
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public static readonly DependencyProperty ShimmerProperty =
        DependencyProperty.Register(nameof(Shimmer), typeof(bool), typeof(SunsetSeaLayer),
            new PropertyMetadata(true));

    private const double W = 1920, H = 1016;

    /// <summary>x, y, width, base opacity, shimmer period, shimmer phase.</summary>
    private static readonly double[][] Streaks = BuildStreaks();

    private static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromRgb(255, 213, 151)));
    private static readonly Brush Glow = Freeze(new SolidColorBrush(Color.FromArgb(64, 255, 200, 120)));

    private double _t;

    public bool Shimmer { get => (bool)GetValue(ShimmerProperty); set => SetValue(ShimmerProperty, value); }

    /// <summary>
    /// Returns Shimmer, so a layer with shimmer off reports false even though it still records the
    /// time.
    /// </summary>
    protected override bool Advance(double t)
    {
        _t = t;
        return Shimmer;
    }

    protected override void Paint(DrawingContext dc)
    {
        // A zero size gives a zero scale, and painting is skipped.
        double sx = ActualWidth / W, sy = ActualHeight / H;
        if (sx <= 0 || sy <= 0) return;

        foreach (double[] s in Streaks)
        {
            // The shimmer factor swings between 0.3 and 1.0 over the streak's period s[4], offset
            // by phase s[5], and Frac wraps the phase into [0,1). For example, at t = s[5] the
            // cosine is 1, giving 0.65 − 0.35 = 0.3. The steady value 0.65 is the midpoint.
            double opacity = s[3] * (Shimmer
                ? 0.65 - 0.35 * Math.Cos(2 * Math.PI * Frac((_t - s[5]) / s[4]))
                : 0.65);

            dc.PushOpacity(opacity);
            // A halo padded 3 design units on each side and 9 units tall is drawn under the 3-unit
            // core streak. Both draws share one opacity push, which Pop undoes.
            dc.DrawRoundedRectangle(Glow, null,
                new Rect((s[0] - 3) * sx, (s[1] - 3) * sy, (s[2] + 6) * sx, 9 * sy),
                4 * sx, 4 * sy);
            dc.DrawRoundedRectangle(Fill, null,
                new Rect(s[0] * sx, s[1] * sy, s[2] * sx, 3 * sy),
                1.5 * sx, 1.5 * sy);
            dc.Pop();
        }
    }

    private static double[][] BuildStreaks()
    {
        // Linear congruential generator.
        long seed = 7;
        // A Park–Miller minimal-standard step, so seed 7 yields the same layout every run. The
        // state stays in 1..2^31−2, so (seed − 1)/(2^31 − 2) lies in [0, 1). The product stays
        // below 2^46 and fits in a long.
        double Rnd() { seed = (seed * 16807) % 2147483647; return (seed - 1) / 2147483646.0; }

        var list = new List<double[]>();
        for (int i = 0; i < 13; i++)
        {
            // Gives 13 rows, 20 units apart, from y = 548 to y = 788. The row reach radiusX peaks
            // at 740 for the row at y = 668 (dist 0) and falls to about 212 at both outer rows
            // (dist ≈ 0.92).
            double y = 612 + i * 20 - 64;
            double dist = Math.Abs(y - 668) / 130;
            double radiusX = 120 + 620 * (1 - dist * dist);

            double x = W + Rnd() * 30;
            // Streaks are laid right to left, starting just past the right edge and continuing
            // until x passes W − radiusX. ctr starts at 1 or a little more and falls toward 0, so
            // streaks nearer the edge are longer (18 to about 98 units) and brighter. Each entry
            // stores its left end, a y jittered by ±3, length, base opacity, a period of 5–8 s and
            // a phase of 0 to −8 s.
            while (x > W - radiusX)
            {
                double ctr = (x - (W - radiusX)) / radiusX;
                double len = 18 + 80 * ctr * (0.6 + 0.4 * Rnd());
                x -= len;
                list.Add(new[]
                {
                    x, y + (Rnd() - 0.5) * 6, len,
                    0.25 + 0.65 * ctr * (1 - dist * 0.6),
                    5 + Rnd() * 3,
                    -Rnd() * 8,
                });
                // Leaves a gap of 22–68 units before the next streak.
                x -= 22 + Rnd() * 46;
            }
        }
        return list.ToArray();
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private static double Frac(double v) => v - Math.Floor(v);
}

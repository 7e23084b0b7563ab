using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunrise;

/// <summary>
/// Horizontal streaks of light on the sea, laid out in rows about a center line and optionally shimmering over time.
/// </summary>
public sealed class SunriseSeaLayer : SceneLayer
{
    public static readonly DependencyProperty ShimmerProperty =
        DependencyProperty.Register(nameof(Shimmer), typeof(bool), typeof(SunriseSeaLayer), new PropertyMetadata(true));

    public bool Shimmer
    {
        get => (bool)GetValue(ShimmerProperty);
        set => SetValue(ShimmerProperty, value);
    }

    // Design size the streak coordinates are given in.
    private const double W = 1920d;
    private const double H = 1016d;

    private const int CenterLine = 481;
    private const double BandSpread = 64;
    private const double BandNormalizer = 66;
    private const int StreakCount = 11;
    private const double SpaceSwing = 500;
    private const double SpaceNarrowest = 100;
    private const double LengthSwing = 80;
    private const double MinLength = 18;
    private const double MinOpacity = 0.3;
    private const double MaxOpacity = 0.95;
    private const double OpacityFalloff = 0.6;
    private const double MinLeadIn = 22;
    private const double LeadInJitter = 46;
    private const double MinShimmerPeriod = 5;
    private const double ShimmerPeriodJitter = 3;

    private double _t;

    /// <summary>
    /// Built from a fixed seed: each row starts just off the left edge, and along a row the streaks get shorter and fainter,
    /// with rows farther from the center line running shorter and fainter too.
    /// </summary>
    private static readonly double[][] Streaks = BuildStreaks();

    private static double[][] BuildStreaks()
    {
        long seed = 13;

        double Rnd()
        {
            // Park–Miller generator: the seed stays in 1..2147483646, so Rnd returns values in [0,
            // 1]. The fixed seed gives the same layout on every run.
            seed = seed * 16807 % 2147483647;
            return (seed - 1d) / 2147483646d;
        }

        var list = new List<double[]>();
        for (var n = 0; n < StreakCount; n++)
        {
            // Rows run from y 421 to 541 in steps of 12, so row 5 sits at 481, on the center line.
            var cy = CenterLine + 4 + n * 12 - BandSpread;
            // The outermost rows give bandT = 60/66 ≈ 0.91, which keeps space at least about 187
            // and the opacity factor above zero.
            var bandT = Math.Abs(cy - CenterLine) / BandNormalizer;
            var space = SpaceNarrowest + SpaceSwing * (1d - (bandT * bandT));
            // Each row starts up to 30 units left of zero, so its first streak is partly clipped
            // at the left edge.
            var start = -Rnd() * 30d;
            while (start < space)
            {
                // r falls from about 1 at the row start to 0 at space, which shortens and fades
                // the streaks along the row.
                var r = 1d - start / space;
                var len = MinLength + LengthSwing * r * (0.6 + 0.4 * Rnd());
                list.Add(new[]
                {
                    start,
                    cy + (Rnd() - 0.5) * 5d,
                    len,
                    MinOpacity + (MaxOpacity - MinOpacity) * r * (1d - bandT * OpacityFalloff),
                    MinShimmerPeriod + ShimmerPeriodJitter * Rnd(),
                    -Rnd() * 8d,                 // shimmer phase offset, seconds
                });
                // The gap after each streak is 22 to 68 units, so streaks never overlap within a
                // row.
                start += len + MinLeadIn + LeadInJitter * Rnd();
            }
        }

        return list.ToArray();
    }

    // The streak color #FFF1C4, and a soft 30% #FFF4D2 glow behind it.
    private static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xC4)));
    private static readonly Brush Glow = Freeze(new SolidColorBrush(Color.FromArgb(0x4C, 0xFF, 0xF4, 0xD2)));

    private static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    private static double Frac(double v) => v - Math.Floor(v);

    protected override bool Advance(double t)
    {
        _t = t;
        return Shimmer;
    }

    protected override void Paint(DrawingContext dc)
    {
        var sx = ActualWidth / W;
        var sy = ActualHeight / H;
        // This skips drawing before layout, when the size is zero and every rectangle would
        // collapse.
        if (sx <= 0 || sy <= 0) return;

        foreach (var s in Streaks)
        {
            // The multiplier cycles between 0.3 and 1.0 over each streak's 5 to 8 second period.
            // With shimmer off it holds at 0.65, the mean of that range.
            var opacity = s[3] * (Shimmer ? 0.65 - 0.35 * Math.Cos(Math.Tau * Frac((_t - s[5]) / s[4])) : 0.65);

            dc.PushOpacity(opacity);
            // The glow extends 3 units past the streak on every side, so it is 6 units longer and
            // 9 units tall, around a 3-unit bar.
            dc.DrawRoundedRectangle(Glow, null, new Rect((s[0] - 3) * sx, (s[1] - 3) * sy, (s[2] + 6) * sx, 9 * sy), 4 * sx, 4 * sy);
            dc.DrawRoundedRectangle(Fill, null, new Rect(s[0] * sx, s[1] * sy, s[2] * sx, 3 * sy), 1.5 * sx, 1.5 * sy);
            dc.Pop();
        }
    }
}

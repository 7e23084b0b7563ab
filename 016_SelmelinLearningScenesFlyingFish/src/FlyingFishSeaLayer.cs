/*
 * Draws up to seven flying fish in fixed lanes laid out on a 1920 by 1016 design canvas, scaled to
 * the layer's actual size. Advance only stores the scene time, and Paint derives every lane's
 * state from that time alone. Each lane repeats a cycle: a short leap, drawn as shadow, wings and
 * body, and then a ripple at the landing point that overlaps the end of the leap. Shared frozen
 * geometries, brushes and pens are reused by every instance.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.FlyingFish;

/// <summary>
/// A <see cref="SceneLayer"/> that draws flying fish: each in its own lane leaps across the
/// sea's surface with a shadow beneath it, and leaves a ripple where it lands.
/// </summary>
public sealed class FlyingFishSeaLayer : SceneLayer
{
    /// <summary>
    /// Design-space size; Paint divides the actual size by these to get sx and sy.
    /// </summary>
    private const double W = 1920;
    private const double H = 1016;
    /// <summary>
    /// Horizontal distance covered in one leap, and also the ripple's x offset from the lane start.
    /// </summary>
    private const double Flight = 280;

    /// <summary>
    /// Thresholds are fractions of a lane's period: the fish moves until LeapIn, and then fades
    /// over FadeOut, reaching zero exactly at FlightEnd (0.09 + 0.005).
    /// </summary>
    private const double FlightEnd = 0.095;
    private const double LeapIn = 0.09;
    private const double FadeInEnd = 0.01;
    private const double FadeOut = 0.005;
    private const double FishTop = 0.55;
    private const double FishSpan = 0.45;
    private const double ShadowGap = 10;
    private const double ShadowOpacity = 0.3;
    /// <summary>
    /// The ripple starts just before the fade ends and lasts until WaterEnd; 0.15 - 0.089 = 0.061
    /// is the divisor in Paint.
    /// </summary>
    private const double CatchStart = 0.089;
    private const double WaterEnd = 0.15;
    private const double RippleIn = 0.1;
    private const double RippleOpacity = 0.8;
    private const double RippleMin = 0.1;
    private const double Span = 16;

    public static readonly DependencyProperty FishCountProperty = DependencyProperty.Register(
        nameof(FishCount), typeof(int), typeof(FlyingFishSeaLayer), new PropertyMetadata(2));

    // x, y, period, time offset
    private static readonly double[][] Lanes =
    {
        new double[] { 330, 484, 18, -2 },
        new double[] { 1010, 460, 20, -11 },
        new double[] { 320, 896, 16, -7 },
        new double[] { 1100, 898, 22, -15 },
        new double[] { 1600, 476, 19, -5 },
        new double[] { 420, 46, 21, -13 },
        new double[] { 1400, 926, 17, -9 },
    };

    private static readonly Geometry Wings = Freeze(Geometry.Parse("M12,-1 L20,-15 L25,-1 Z M12,1 L20,15 L25,1 Z"));
    private static readonly Geometry Body = Freeze(Geometry.Parse("M0,0 C8,-3.5 26,-3.5 34,0 C26,3.5 8,3.5 0,0 Z M0,0 L-9,-6 L-6,0 L-9,6 Z"));
    private static readonly Geometry Shadow = Freeze(Geometry.Parse("M0,0 C8,-3 26,-3 34,0 C26,3 8,3 0,0 Z M12,-1 L20,-15 L25,-1 Z M12,1 L20,15 L25,1 Z M0,0 L-9,-6 L-6,0 L-9,6 Z"));

    private static readonly Brush WingFill = Freeze(new SolidColorBrush(Color.FromArgb(217, 191, 230, 247)));
    private static readonly Brush BodyFill = Freeze(new SolidColorBrush(Color.FromRgb(47, 111, 154)));
    private static readonly Brush ShadowFill = Freeze(new SolidColorBrush(Color.FromArgb(230, 14, 74, 102)));
    private static readonly Brush White = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Pen Outer = Freeze(new Pen(White, 2));
    private static readonly Pen Inner = Freeze(new Pen(White, 1.6));

    /// <summary>
    /// Last time passed to Advance, read by Paint.
    /// </summary>
    private double _t;

    /// <summary>How many of the fish lanes to draw (there are seven).</summary>
    public int FishCount
    {
        get => (int)GetValue(FishCountProperty);
        set => SetValue(FishCountProperty, value);
    }

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W;
        double sy = ActualHeight / H;
        // Skips drawing while the layer has no size, for example before layout.
        if (sx <= 0 || sy <= 0)
        {
            return;
        }

        // Negative counts draw nothing, and counts above seven stop at the lane table's end.
        foreach (double[] lane in System.Linq.Enumerable.Take(Lanes, Math.Max(0, FishCount)))
        {
            double x0 = lane[0];
            double y0 = lane[1];
            // For example, lane 0 at t = 0 gives (0 + 2) / 18 ≈ 0.111, which falls in the ripple
            // window but past the flight window.
            double phase = Frac((_t - lane[3]) / lane[2]);

            if (phase < FlightEnd)
            {
                // p stays at 1 during the fade-out, so the fish holds still at the end of its arc;
                // y peaks at 1 mid-leap.
                double p = Math.Min(phase, LeapIn) / LeapIn;
                double x = Flight * p;
                double y = Math.Sin(Math.PI * p);
                double scale = FishTop + FishSpan * y;
                // Linear fade-in and fade-out; at phase 0.005 or 0.0925, vis is 0.5.
                double vis = phase < FadeInEnd ? phase / FadeInEnd : phase < LeapIn ? 1 : 1 - (phase - LeapIn) / FadeOut;
                // The shadow grows and lightens as the fish rises, with opacity going from 0.3 at
                // the surface to 0.18 at the peak.
                Draw(dc, Shadow, ShadowFill, x0 + x, y0 + ShadowGap * y, 0.6 + 0.25 * y, vis * (ShadowOpacity - 0.12 * y), sx, sy);
                double fy = y0 - 26 * y;
                Draw(dc, Wings, WingFill, x0 + x, fy, scale, vis, sx, sy);
                Draw(dc, Body, BodyFill, x0 + x, fy, scale, vis, sx, sy);
            }

            if (phase >= CatchStart && phase < WaterEnd)
            {
                // rp runs from 0 to 1 across the ripple window.
                double rp = (phase - CatchStart) / 0.061;
                // Opacity ramps up to 0.8 at rp 0.1, then falls linearly to 0 at rp 1.
                double op = rp < RippleIn ? RippleOpacity * rp / RippleIn : RippleOpacity * (1 - (rp - RippleIn) / (1 - RippleIn));
                // Ease-out growth from 0.1 to 1; at rp 0.5 it is 0.1 + 0.9 × 0.75 = 0.775.
                double v = RippleMin + (1 - RippleMin) * (1 - Math.Pow(1 - rp, 2));
                Point c = new((x0 + Flight) * sx, y0 * sy);
                dc.PushOpacity(op);
                dc.DrawEllipse(null, Outer, c, 24 * v * sx, 24 * v * sy);
                dc.DrawEllipse(null, Inner, c, 13 * v * sx, 13 * v * sy);
                dc.Pop();
            }
        }
    }

    // Scale a glyph by 'scale', shifted back 16 units from its anchor, then scale it to the layer.
    private static void Draw(DrawingContext dc, Geometry g, Brush fill, double x, double y, double scale, double op, double sx, double sy)
    {
        if (op <= 0)
        {
            return;
        }

        // Scales the glyph about its origin, then places that origin Span × scale units left of x,
        // all mapped into layer pixels.
        dc.PushTransform(new MatrixTransform(scale * sx, 0, 0, scale * sy, (x - Span * scale) * sx, y * sy));
        dc.PushOpacity(op);
        dc.DrawGeometry(fill, null, g);
        dc.Pop();
        dc.Pop();
    }

    private static T Freeze<T>(T f)
        where T : Freezable
    {
        // Freezing makes the shared static objects immutable.
        f.Freeze();
        return f;
    }

    /// <summary>
    /// Fractional part in [0, 1), also for negative input: -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

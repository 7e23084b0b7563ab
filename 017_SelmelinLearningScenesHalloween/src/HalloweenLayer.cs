/*
 * Two WPF scene layers for a Halloween scene. HalloweenLayer holds no animation state of its own:
 * on each tick it passes the time to a shared HalloweenWeather object, picking the tick method by
 * Part, and leaves drawing to that object. HalloweenSeaLayer stores only the latest time and works
 * out every ghost's position, bob and opacity from it while painting. Ghost positions live in a
 * fixed 1920×1016 design space that is scaled to the layer's actual size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Halloween;

/// <summary>
/// Layer that advances and draws one part (sea, boat or pier) of the shared
/// Halloween weather state. Nothing is animated while no weather is set.
/// </summary>
public sealed class HalloweenLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(HalloweenWeather), typeof(HalloweenLayer));

    /// <summary>
    /// AffectsRender makes a change of Part trigger a repaint, while Weather is registered without
    /// that option.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(HalloweenPart), typeof(HalloweenLayer),
            new FrameworkPropertyMetadata(HalloweenPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public HalloweenWeather? Weather
    {
        get => (HalloweenWeather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    public HalloweenPart Part
    {
        get => (HalloweenPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    protected override bool Advance(double t)
    {
        var weather = Weather;
        // Returning false signals that nothing advanced while no weather object is attached.
        if (weather is null)
            return false;

        // Sea, and any other Part value, gets the size-aware Tick with the layer's actual
        // dimensions, while the boat and pier ticks take only the time.
        if (Part == HalloweenPart.Boat)
            weather.TickBoat(t);
        else if (Part == HalloweenPart.Pier)
            weather.TickPier(t);
        else
            weather.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}

/// <summary>
/// Layer of ghosts drifting across the scene: each ghost eases along its lane,
/// bobs up and down, fades in and out, and is drawn with a shadow and a halo.
/// </summary>
public sealed class HalloweenSeaLayer : SceneLayer
{
    public static readonly DependencyProperty GhostCountProperty =
        DependencyProperty.Register(nameof(GhostCount), typeof(int), typeof(HalloweenSeaLayer),
            new PropertyMetadata(2));

    public int GhostCount
    {
        get => (int)GetValue(GhostCountProperty);
        set => SetValue(GhostCountProperty, value);
    }

    /// <summary>
    /// W and H are the design size that positions are scaled from, and Travel is the horizontal
    /// distance a ghost covers in one cycle.
    /// </summary>
    private const double W = 1920, H = 1016, Travel = 420;

    // { startX, depthY, period, phase } per ghost.
    private static readonly double[][] Lanes =
    [
        [300, 484, 34, -6],
        [980, 462, 38, -21],
        [300, 898, 32, -14],
        [1080, 898, 36, -27],
        [1470, 476, 40, -9]
    ];

    private static readonly Geometry Body = Freeze(Geometry.Parse(
        "M-15,6 C-15,-18 15,-18 15,6 L15,18 L10,13 L5,18 L0,13 L-5,18 L-10,13 L-15,18 Z"));

    private static readonly Geometry Face = Freeze(Geometry.Parse(
        "M-8.1,-2 a2.6,3.6 0 1 0 5.2,0 a2.6,3.6 0 1 0 -5.2,0 " +
        "M2.9,-2 a2.6,3.6 0 1 0 5.2,0 a2.6,3.6 0 1 0 -5.2,0 " +
        "M-2.6,6 a2.6,2 0 1 0 5.2,0 a2.6,2 0 1 0 -5.2,0"));

    private static readonly Brush BodyFill = Freeze(new SolidColorBrush(Color.FromArgb(230, 238, 240, 255)));
    private static readonly Brush FaceFill = Freeze(new SolidColorBrush(Color.FromRgb(26, 20, 48)));
    private static readonly Brush ShadowFill = Freeze(new SolidColorBrush(Color.FromArgb(89, 0, 0, 8)));
    private static readonly Brush Halo = Freeze(Soft());

    private double _t;

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        if (sx <= 0 || sy <= 0)
            return;

        // A negative GhostCount draws nothing, and Take caps the count at the five lanes.
        foreach (var lane in Lanes.Take(Math.Max(0, GhostCount)))
        {
            // c is progress through the lane's cycle, in [0,1). For lane 0 at t=11: (11+6)/34 =
            // 0.5.
            double c = Frac((_t - lane[3]) / lane[2]);
            // Smoothstep easing: at c=0.5, cs=0.5, so x = 300 + 210 = 510.
            double cs = c * c * (3 - 2 * c);
            double x = lane[0] + Travel * cs;
            double bob = Bob(c);
            // Opacity ramps from 0 to 0.8 over the first 7% of the cycle and back down over the
            // last 7%. For example, c=0.035 gives 0.4.
            double fade = c < 0.07 ? 0.8 * c / 0.07 : c > 0.93 ? 0.8 * (1 - c) / 0.07 : 0.8;
            double y = lane[1] + bob;

            dc.PushOpacity(fade);
            // The shadow stays on the lane's depth line, so it does not bob, and it is placed in
            // screen coordinates before the transform is pushed.
            dc.DrawEllipse(ShadowFill, null, new Point(x * sx, (lane[1] + 21) * sy), 16 * sx, 5 * sy);
            // Scales, then moves the origin to the ghost, so that the halo, body and face drawn
            // around (0,0) in design units end up in place. The two pushes are matched by the two
            // Pops below.
            dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, x * sx, (y - 2) * sy));
            dc.DrawEllipse(Halo, null, new Point(0, 0), 28, 28);
            dc.DrawGeometry(BodyFill, null, Body);
            dc.DrawGeometry(FaceFill, null, Face);
            dc.Pop();
            dc.Pop();
        }
    }

    private static double Bob(double p)
    {
        double[] keys = [0, -10, 6, -8, 0];
        // Four eased segments run between five keys. For p=0.3: seg=1, f=0.2 eases to 0.104,
        // giving -10 + 16×0.104 = -8.336.
        int seg = Math.Min(3, (int)(p * 4));
        double f = p * 4 - seg;
        f = f * f * (3 - 2 * f);
        return keys[seg] + ((keys[seg + 1] - keys[seg]) * f);
    }

    private static RadialGradientBrush Soft()
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(85, 220, 225, 255), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 220, 225, 255), 1));
        return brush;
    }

    /// <summary>
    /// Freezing makes the static brushes and geometries unmodifiable, so every instance can share
    /// them.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Frac stays in [0,1) for negative inputs too, for example -0.2 gives 0.8.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

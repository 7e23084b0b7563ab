/*
 * Two scene layers. StarryLayer passes ticking and drawing to a shared StarryWeather, choosing the
 * lamp path or the size-based path by Part. StarrySeaLayer stores the latest time and draws a
 * lazily built star table, scaled from a 1920x1016 reference to its actual size. Changing
 * StarCount clears the table so the next Paint rebuilds it.
 */
using Selmelin.Learning.Scenes.Engine;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Starry;

/// <summary>
/// Starry 场景图层：按 Part 把推进与绘制交给共享的 StarryWeather；灯光部分只推进灯，其余按图层尺寸推进。
/// </summary>
public sealed class StarryLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(StarryWeather), typeof(StarryLayer));

    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(StarryPart), typeof(StarryLayer),
            new FrameworkPropertyMetadata(StarryPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public StarryWeather? Weather { get => (StarryWeather?)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
    public StarryPart Part { get => (StarryPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    protected override bool Advance(double t)
    {
        // With no weather set, nothing is ticked and Advance returns false.
        var w = Weather; if (w == null) return false;
        if (Part == StarryPart.Lamp) w.TickLamp(t);
        else w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}

/// <summary>
/// 星空层: 在夜空上散布固定的一组星星, 每颗按各自的周期与相位闪烁, 并随图层尺寸缩放。
/// </summary>
public sealed class StarrySeaLayer : SceneLayer
{
    public static readonly DependencyProperty StarCountProperty =
        DependencyProperty.Register(nameof(StarCount), typeof(int), typeof(StarrySeaLayer),
            new PropertyMetadata(40, (d, _) => ((StarrySeaLayer)d)._stars = null));
    public int StarCount { get => (int)GetValue(StarCountProperty); set => SetValue(StarCountProperty, value); }

    // 参考画布 960x508 @2: 星星分散在夜空上, 用星/光晕两套笔刷各显示其颜色
    private const double W = 1920, H = 1016;
    /// <summary>
    /// Each row holds x, y, radius, brush index, period and phase, with period and phase in the
    /// same units as t.
    /// </summary>
    private double[][]? _stars;
    private static readonly Brush[] Core =
    {
        Freeze(new SolidColorBrush(Color.FromRgb(221, 232, 255))),
        Freeze(new SolidColorBrush(Color.FromRgb(159, 227, 255))),
    };
    private static readonly Brush[] Halo = { Freeze(Soft(221, 232, 255)), Freeze(Soft(159, 227, 255)) };
    private double _t;

    protected override bool Advance(double t) { _t = t; return true; }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // A zero size, such as before layout, draws nothing and leaves the table unbuilt.
        if (sx <= 0 || sy <= 0) return;
        _stars ??= Build(StarCount);
        foreach (var s in _stars) // 闪烁: x,y,r,型, 周期, 相位
        {
            // k is the position within the star's cycle; for example t=10, phase 2, period 4 gives
            // 12/4=3, so k=0.
            double k = Frac((_t + s[5]) / s[4]);
            // Opacity rises from 0.18 to 1 over the first 14% of the cycle, falls back to 0.18 by
            // 30%, then holds; k=0.07 gives 0.59.
            double a = k < 0.14 ? 0.18 + 0.82 * k / 0.14 : k < 0.30 ? 1 - 0.82 * (k - 0.14) / 0.16 : 0.18;
            int ti = (int)s[3];
            var p = new Point(s[0] * sx, s[1] * sy);
            dc.PushOpacity(a);
            // The halo radius is three times the core radius, and x and y scale separately, so
            // stars stretch with the layer's aspect ratio.
            dc.DrawEllipse(Halo[ti], null, p, s[2] * 3.0 * sx, s[2] * 3.0 * sy);
            dc.DrawEllipse(Core[ti], null, p, s[2] * sx, s[2] * sy);
            dc.Pop();
        }
    }

    private static double[][] Build(int count)
    {
        // The fixed seed gives the same sizes, colours and timings on every rebuild.
        var rnd = new Random(12);
        return Scatter(count, 20, 20, 1880, 976, 11).Select(p => new double[]
        {
            p.X, p.Y, rnd.NextDouble() < 0.25 ? 2.4 : 1.2 + rnd.NextDouble() * 0.8,
            rnd.NextDouble() < 0.30 ? 1 : 0, 4 + rnd.NextDouble() * 5, rnd.NextDouble() * 9
        }).ToArray();
    }

    private static RadialGradientBrush Soft(byte r, byte g, byte b)
    {
        var g1 = new RadialGradientBrush();
        // The halo fades from alpha 112 at the centre to 0 at the rim.
        g1.GradientStops.Add(new GradientStop(Color.FromArgb(112, r, g, b), 0));
        g1.GradientStops.Add(new GradientStop(Color.FromArgb(0, r, g, b), 1));
        return g1;
    }
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    /// <summary>
    /// The result stays in [0,1) even for negative input; for example -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

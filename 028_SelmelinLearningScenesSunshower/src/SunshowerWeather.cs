using System.Windows;
using System.Windows.Media;
using static Selmelin.Learning.Scenes.Engine.SceneBackdrop;

namespace Selmelin.Learning.Scenes.Sunshower;

/// <summary>
/// Rain falling while the sun shines: a bright sky with a thin passing cloud, a sea with the
/// sun's glitter, and sunlit rain streaks slanting across the front. Drops on the boat's sail
/// and along the pier rail twinkle in their own canvas coordinates.
/// </summary>
public sealed class SunshowerWeather
{
    private const int Streaks = 70;
    private const double RailY = 46.2, RailW = 238.08;

    private static readonly Brush SkyFill = Vertical((Color.FromRgb(120, 184, 230), 0), (Color.FromRgb(226, 238, 244), 1));
    private static readonly Brush SeaFill = Vertical((Color.FromRgb(96, 160, 196), 0), (Color.FromRgb(36, 92, 140), 1));
    private static readonly Brush SunGlow = Glow(Rgba(255, 248, 214, 0.9));
    private static readonly Brush Cloud = Glow(Rgba(206, 214, 226, 0.55));
    private static readonly Brush Glitter = Frozen(new SolidColorBrush(Rgba(255, 252, 230, 0.8)));
    private static readonly Brush Drop = Frozen(new SolidColorBrush(Rgba(236, 246, 255, 0.85)));
    private static readonly Brush Spark = Glow(Rgba(255, 255, 245, 0.9));
    private static readonly Pen Crest = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(236, 248, 255, 0.3))), 1.1));
    private static readonly Pen Streak = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(250, 250, 236, 0.45))), 1.2));

    // Sail drops in boat canvas pixels, pier drops as x along the rail.
    private static readonly (double X, double Y)[] SailDrops = { (212, 159), (188, 120), (236, 96), (160, 182), (250, 140) };
    private static readonly double[] PierDrops = { 24, 71, 118, 166, 213 };

    private double _last = -1, _t0 = -1, _s, _boatS, _w, _h;

    public void Tick(double t, double w, double h)
    {
        if (w < 10 || h < 10 || t == _last) return;
        _last = t;
        TickTime(t);
        _w = w;
        _h = h;
    }

    public void TickTime(double t)
    {
        if (_t0 < 0) _t0 = t;
        _s = Math.Max(_s, t - _t0);
    }

    public void TickBoat(double t)
    {
        if (_t0 < 0) _t0 = t;
        _boatS = t - _t0;
    }

    public void Draw(SunshowerPart part, DrawingContext dc)
    {
        if (_w < 10 || _h < 10) return;
        double w = _w, h = _h, hz = h * Horizon, s = _s;
        switch (part)
        {
            case SunshowerPart.Sky:
                Sky(dc, SkyFill, w, h);
                dc.DrawEllipse(SunGlow, null, new Point(w * 0.22, h * 0.2), h * 0.13, h * 0.13);
                var p = (s / 180 + 0.3) % 1;
                dc.DrawEllipse(Cloud, null, new Point(-w * 0.2 + p * w * 1.4, h * 0.12), w * 0.2, h * 0.07);
                break;
            case SunshowerPart.Sea:
                Sea(dc, SeaFill, w, h);
                Crests(dc, Crest, w, s * 0.7, hz + 2, h, 8);
                for (var i = 0; i < 24; i++)
                {
                    var k = (i + 0.5) / 24;
                    var a = Math.Pow(Math.Max(0, Math.Sin(s * 1.3 + i * 2.4)), 6);
                    if (a < 0.02) continue;
                    var x = w * 0.22 + (w * 0.02 + w * 0.12 * k) * Math.Sin(i * 7.7);
                    dc.PushOpacity(a);
                    dc.DrawRectangle(Glitter, null, new Rect(x, hz + (h - hz) * k * k, 4 + 10 * k, 1 + k));
                    dc.Pop();
                }
                break;
            case SunshowerPart.Front:
                DrawRain(dc, w, hz);
                break;
        }
    }

    /// <summary>Streaks fall on closed-form paths, each on its own period, so time alone places them.</summary>
    private void DrawRain(DrawingContext dc, double w, double hz)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            for (var i = 0; i < Streaks; i++)
            {
                var per = 0.9 + (i * 0.37 % 1) * 0.6;
                var u = (_s / per + i * 0.618) % 1;
                var y = u * hz * 1.1 - hz * 0.05;
                var x = (i * 0.1379 % 1) * w * 1.1 - u * w * 0.05;
                var len = hz * 0.035;
                c.BeginFigure(new Point(x, y), false, false);
                c.LineTo(new Point(x - len * 0.2, y + len), true, false);
            }
        }

        g.Freeze();
        dc.DrawGeometry(null, Streak, g);
    }

    private static void Twinkle(DrawingContext dc, double x, double y, double r, double s, double ph)
    {
        dc.DrawEllipse(Drop, null, new Point(x, y), r, r * 1.2);
        // One short flash a cycle: a high power of the positive half-sine.
        var a = Math.Pow(Math.Max(0, Math.Sin(s * 1.5 + ph)), 14);
        if (a > 0.02) dc.DrawEllipse(Spark, null, new Point(x, y), r * 4 * a, r * 4 * a);
    }

    public void DrawBoat(DrawingContext dc)
    {
        for (var i = 0; i < SailDrops.Length; i++)
            Twinkle(dc, SailDrops[i].X, SailDrops[i].Y, 2.6, _boatS, i * 1.9);
    }

    public void DrawPier(DrawingContext dc)
    {
        for (var i = 0; i < PierDrops.Length; i++)
            Twinkle(dc, PierDrops[i], RailY + 2.5, 2.8, _s, i * 2.3);
        // One drip forms under the rail for 1.6 s, then falls for 0.6 s, every 4 s.
        var u = _s % 4;
        var x = PierDrops[3];
        if (u < 1.6) dc.DrawEllipse(Drop, null, new Point(x, RailY + 4 + 2 * u / 1.6), 2.4 * u / 1.6, 2.8 * u / 1.6);
        else if (u < 2.2) dc.DrawEllipse(Drop, null, new Point(x, RailY + 6 + 300 * (u - 1.6) * (u - 1.6)), 2.2, 3);
    }
}

using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;
using static Selmelin.Learning.Scenes.Engine.SceneBackdrop;

namespace Selmelin.Learning.Scenes.Starry;

/// <summary>
/// A starry night: a deep sky with a crescent-lit moon and a faint milky band, a dark sea with
/// the moon's shimmering path, and a lamp whose flame flickers on its own clock. The stars are
/// the sea layer's.
/// </summary>
public sealed class StarryWeather
{
    /// <summary>The lamp is drawn in its own box of this size, its flame at the centre.</summary>
    private const double LampBox = 120;

    private static readonly Brush SkyFill = Vertical((Color.FromRgb(8, 14, 40), 0), (Color.FromRgb(36, 52, 98), 1));
    private static readonly Brush SeaFill = Vertical((Color.FromRgb(22, 34, 70), 0), (Color.FromRgb(6, 10, 28), 1));
    private static readonly Brush Band = Glow(Rgba(190, 200, 255, 0.12));
    private static readonly Brush MoonHalo = Glow(Rgba(220, 230, 255, 0.35));
    private static readonly Brush Moon = Frozen(new SolidColorBrush(Color.FromRgb(246, 244, 226)));
    private static readonly Brush MoonPath = Frozen(new SolidColorBrush(Rgba(236, 240, 255, 0.55)));
    private static readonly Pen Crest = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(150, 170, 230, 0.18))), 1));
    private static readonly Brush LampGlow = Glow(Rgba(255, 196, 110, 0.75));
    private static readonly Brush Flame = Frozen(new SolidColorBrush(Color.FromRgb(255, 236, 180)));

    private readonly SceneFrame _f = new();
    private double _lampLast = -1, _lamp0 = -1, _lampS;

    public void Tick(double t, double w, double h) => _f.Tick(t, w, h);

    public void TickLamp(double t)
    {
        if (t == _lampLast) return;
        if (_lamp0 < 0) _lamp0 = t;
        _lampLast = t;
        _lampS = t - _lamp0;
    }

    public void Draw(StarryPart part, DrawingContext dc)
    {
        if (part == StarryPart.Lamp)
        {
            DrawLamp(dc);
            return;
        }

        if (!_f.Sized) return;
        double w = _f.W, h = _f.H, hz = h * Horizon, s = _f.S;
        double mx = w * 0.78, my = h * 0.2, mr = h * 0.045;
        if (part == StarryPart.Sky)
        {
            Sky(dc, SkyFill, w, h);
            dc.PushTransform(new RotateTransform(-24, w * 0.4, hz * 0.45));
            dc.DrawEllipse(Band, null, new Point(w * 0.4, hz * 0.45), w * 0.7, hz * 0.16);
            dc.Pop();
            dc.DrawEllipse(MoonHalo, null, new Point(mx, my), mr * 4, mr * 4);
            dc.DrawEllipse(Moon, null, new Point(mx, my), mr, mr);
            return;
        }

        Sea(dc, SeaFill, w, h);
        Crests(dc, Crest, w, s * 0.5, hz + 2, h, 8);
        // The moon's path: short glinting dashes under the moon, widening towards the viewer.
        for (var i = 0; i < 18; i++)
        {
            var k = (i + 0.5) / 18;
            var y = hz + (h - hz) * k * k;
            var half = mr * (0.6 + 3 * k) * (0.7 + 0.3 * Math.Sin(s * 1.7 + i * 1.3));
            var x = mx + mr * 0.8 * Math.Sin(s * 0.6 + i * 0.9);
            dc.PushOpacity(0.35 + 0.45 * Math.Abs(Math.Sin(s * 1.1 + i * 2.1)));
            dc.DrawRectangle(MoonPath, null, new Rect(x - half, y, half * 2, 1 + 2 * k));
            dc.Pop();
        }
    }

    private void DrawLamp(DrawingContext dc)
    {
        // Two sines off step give a flame that wavers without a visible beat.
        var f = 0.85 + 0.1 * Math.Sin(_lampS * 6.1) + 0.05 * Math.Sin(_lampS * 10.7 + 1.3);
        var c = new Point(LampBox / 2, LampBox / 2);
        dc.DrawEllipse(LampGlow, null, c, LampBox / 2 * f, LampBox / 2 * f);
        dc.DrawEllipse(Flame, null, c, 4 * f, 7 * f);
    }
}

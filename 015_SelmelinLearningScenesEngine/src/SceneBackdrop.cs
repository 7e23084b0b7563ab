using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>
/// Sky, sea, crest and glow painting for scenes whose weather stands on a plain backdrop.
/// The horizon sits at <see cref="Horizon"/> of the height, as in the other scenes.
/// </summary>
public static class SceneBackdrop
{
    public const double Horizon = 0.671;

    public static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    public static Color Rgba(byte r, byte g, byte b, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), r, g, b);

    /// <summary>Top-to-bottom gradient over the box it fills (stops are colour and offset).</summary>
    public static Brush Vertical(params (Color C, double At)[] stops)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        foreach (var (c, at) in stops)
        {
            b.GradientStops.Add(new GradientStop(c, at));
        }

        return Frozen(b);
    }

    /// <summary>Round glow fading from its colour at the centre to clear at the rim.</summary>
    public static Brush Glow(Color c) =>
        Frozen(new RadialGradientBrush(c, Color.FromArgb(0, c.R, c.G, c.B)));

    public static void Sky(DrawingContext dc, Brush fill, double w, double h) =>
        dc.DrawRectangle(fill, null, new Rect(0, 0, w, h * Horizon + 1));

    public static void Sea(DrawingContext dc, Brush fill, double w, double h) =>
        dc.DrawRectangle(fill, null, new Rect(0, h * Horizon, w, h * (1 - Horizon)));

    /// <summary>
    /// Rows of wave crests between <paramref name="top"/> and <paramref name="bottom"/> (pixels),
    /// drifting with scene time <paramref name="s"/>; rows nearer the viewer swing wider.
    /// </summary>
    public static void Crests(DrawingContext dc, Pen pen, double w, double s, double top, double bottom, int rows)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            for (var r = 0; r < rows; r++)
            {
                var k = (r + 0.5) / rows;
                var y = top + (bottom - top) * k * k;
                var amp = 1 + 5 * k;
                var len = 40 + 160 * k;
                var step = Math.Max(8, len / 6);
                c.BeginFigure(new Point(0, y + amp * Math.Sin(s * 0.8 + r)), false, false);
                for (var x = step; x < w + step; x += step)
                {
                    c.LineTo(new Point(x, y + amp * Math.Sin(x / len + s * (0.8 + 0.1 * r) + r)), true, true);
                }
            }
        }

        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
}

/// <summary>
/// Scene time and view size shared by the layers of one weather: seconds since the first frame
/// and the last size of at least 10 pixels. A repeated frame time is taken once.
/// </summary>
public sealed class SceneFrame
{
    private double _last = -1, _t0 = -1;

    public double S { get; private set; }

    public double W { get; private set; }

    public double H { get; private set; }

    public bool Sized => W >= 10 && H >= 10;

    /// <summary>False when the frame is skipped: too small, or the same time again.</summary>
    public bool Tick(double t, double w, double h)
    {
        if (w < 10 || h < 10 || t == _last) return false;
        if (_t0 < 0) _t0 = t;
        _last = t;
        S = t - _t0;
        W = w;
        H = h;
        return true;
    }
}

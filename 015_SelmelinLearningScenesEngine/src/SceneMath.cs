using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>Colour shading and swaying-stem shapes for scene plants.</summary>
public static class SceneMath
{
    /// <summary>
    /// Colour <paramref name="c"/> (0..255 channels) lightened towards white by a positive
    /// <paramref name="k"/> or darkened towards black by a negative one, with alpha <paramref name="a"/>.
    /// </summary>
    public static Color WCol((double r, double g, double b) c, double k, double a = 1)
    {
        var to = k > 0 ? 255 : 0;
        var f = Math.Clamp(Math.Abs(k), 0, 1);
        byte Ch(double v) => (byte)Math.Round(Math.Clamp(v + (to - v) * f, 0, 255));
        return Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), Ch(c.r), Ch(c.g), Ch(c.b));
    }

    /// <summary>
    /// A stem of length <paramref name="len"/> growing up from (x, y) in <paramref name="n"/> segments,
    /// leaning by <paramref name="lean"/> radians and swaying by up to <paramref name="sway"/> radians at
    /// its tip with scene time <paramref name="s"/>. Each point carries its tilt from the vertical
    /// (clockwise positive): the stem heads along (sin a, -cos a), and (cos a, sin a) runs across it.
    /// </summary>
    public static (double x, double y, double a)[] WSpine(double x, double y, double len, double lean,
        double ph, double s, double sway, int n)
    {
        var pts = new (double x, double y, double a)[n + 1];
        var step = len / n;
        for (var i = 0; i <= n; i++)
        {
            var t = (double)i / n;
            // The sway travels up the stem, so the tip lags the base and the stem bends in a wave.
            var a = lean * t + sway * t * Math.Sin(s * 0.9 + ph - t * 2.2);
            pts[i] = (x, y, a);
            x += Math.Sin(a) * step;
            y -= Math.Cos(a) * step;
        }

        return pts;
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.NewYear;

// "Sea" weather: bursts above the sea, each blooming with a quick bright flash, then an
// expanding ring field that fades out. Set BurstCount to change how many bursts appear.
//
// Burst phases come from the shared clock; the burst layout is cached.
public sealed class NewYearSeaLayer : SceneLayer
{
    /// <summary>
    /// Fixed design canvas; burst positions and sizes are in these source pixels and are scaled to
    /// the actual size when painted.
    /// </summary>
    private const double W = 1920, H = 1016;

    /// <summary>
    /// Changing the count drops the cached layout so the next paint rebuilds it.
    /// </summary>
    public static readonly DependencyProperty BurstCountProperty =
        DependencyProperty.Register(nameof(BurstCount), typeof(int), typeof(NewYearSeaLayer),
            new PropertyMetadata(3, (d, _) => ((NewYearSeaLayer)d)._bursts = null)); // rebuild constellation

    public int BurstCount
    {
        get => (int)GetValue(BurstCountProperty);
        set => SetValue(BurstCountProperty, value);
    }

    private static readonly Brush[][] Palette =
    [
        Pal(0xFFD36A, 0xFFF1C4), Pal(0xFF8FB1, 0xFFD0DE), Pal(0x7FE0F0, 0xD4F7FA), Pal(0x9CF08A, 0xDDFBD4),
    ];
    private static readonly Brush White = Freeze(new SolidColorBrush(Colors.White));

    // (x, y, radius, interval, phase offset, palette index), in source pixels.
    private double[][]? _bursts;
    private double _t;

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        double sx = ActualWidth / W, sy = ActualHeight / H;
        // A layer that has not been laid out yet has zero size, and painting would scale
        // everything to nothing.
        if (sx <= 0 || sy <= 0) return;
        _bursts ??= Build(BurstCount);
        foreach (var burst in _bursts)
        {
            // Each burst loops on its own interval, so at interval 10 s and offset 3 s the time 12
            // s gives a phase of 0.5.
            double u = Frac((_t + burst[4]) / burst[3]);   // 0..1 life phase, looping
            const double tDet = 0.16;                      // visible part of the cycle
            // The burst is visible only in the first 16% of its cycle, about 1.4 to 2.2 s of a 9
            // to 14 s interval.
            if (u >= tDet) continue;                       // invisible for the rest of the cycle

            var pal = Palette[(int)burst[5]];
            Brush outer = pal[0], inner = pal[1];
            // The dot pattern is drawn at a radius-50 scale, so a radius of 70 enlarges it 1.4
            // times.
            double r = burst[2] / 50;
            dc.PushTransform(new MatrixTransform(r * sx, 0, 0, r * sy, burst[0] * sx, burst[1] * sy));

            const int R = 44;                              // ring dots sit 44 source px out
            if (u < 0.1)                                   // flash: bright swelling pop, fades
            {
                // The flash opacity rises to 0.6 by u = 0.02, then falls to zero at u = 0.1.
                double fa = u < 0.02 ? 0.6 * u / 0.02 : 0.6 * (1 - (u - 0.02) / 0.08);
                dc.PushOpacity(fa * 0.22);
                dc.DrawEllipse(outer, null, new Point(0, 0), 46, 46);
                dc.Pop();
            }
            // ring field expanding outward (ease-out)
            double f = 0.15 + 0.85 * (1 - Math.Pow(1 - u / tDet, 2));
            // fade in quickly, then fade out as the rings expand
            double layerA = u < 0.025 ? u / 0.025 : 1 - (u - 0.025) / (tDet - 0.025);
            dc.PushOpacity(layerA);
            dc.PushTransform(new ScaleTransform(f, f));
            for (int k = 0; k < 12; k++)
            {
                double a = k * Math.PI / 6;                // 12 dots, every 30°
                dc.DrawEllipse(outer, null, new Point(R * Math.Sin(a), -R * Math.Cos(a)),
                    k % 2 == 0 ? 3 : 2.6, k % 2 == 0 ? 3 : 2.6);
            }
            // intermediate layer of 8, between the dots
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 4;               // 8 dots, every 45°
                dc.DrawEllipse(inner, null, new Point(26 * Math.Sin(a), -26 * Math.Cos(a)),
                    k % 2 == 0 ? 2.2 : 2.0, k % 2 == 0 ? 2.2 : 2.0);
            }
            dc.DrawEllipse(White, null, new Point(0, 0), 4, 4); // white core
            // These pops undo the scale, the opacity and the per-burst transform, in that order;
            // any mismatch would leak into the next burst.
            dc.Pop(); dc.Pop(); dc.Pop();
        }
    }

    private static double[][] Build(int count)
    {
        // A fixed seed together with the scatter seed gives the same layout on every rebuild.
        var rnd = new Random(62);
        var pts = Scatter(count, 100, 60, W - 200, H - 160, 61);
        return pts.Select((p, i) => new[]
        {
            p.X, p.Y,
            44 + rnd.NextDouble() * 30,                 // size
            9 + rnd.NextDouble() * 5,                   // burst interval (s)
            rnd.NextDouble() * 14,                      // phase offset
            i % 4,                                      // palette index
        }).ToArray();
    }

    private static Brush[] Pal(int outer, int inner)
    {
        // Takes the 0xRRGGBB integer apart into bytes, keeping only the low 8 bits of each shift.
        Brush Solid(int c) => Freeze(new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c)));
        return [Solid(outer), Solid(inner)];
    }

    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private static double Frac(double v) => v - Math.Floor(v);
}

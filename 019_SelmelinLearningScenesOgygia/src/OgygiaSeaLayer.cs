/*
 * Draws a flock of butterflies looping over the sea. Advance only stores the time, and Paint does
 * all the work. Paint builds the flock on first draw, maps each butterfly from the declared
 * 1920×1016 space to the actual size, and then draws it. For each butterfly it finds an orbit
 * offset and fade, a wing flap and a palette row, then draws the glow, wings and body under one
 * opacity push.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

/// <summary>Butterflies drifting across the sea, each along a small looping orbit.</summary>
public sealed class OgygiaSeaLayer : SceneLayer
{
    public static readonly DependencyProperty ButterflyCountProperty =
        DependencyProperty.Register(nameof(ButterflyCount), typeof(int), typeof(OgygiaSeaLayer),
            new PropertyMetadata(12, (d, _) => ((OgygiaSeaLayer)d)._flock = null));

    public int ButterflyCount { get => (int)GetValue(ButterflyCountProperty); set => SetValue(ButterflyCountProperty, value); }

    // wing halves, in butterfly space
    private static readonly Geometry UpperL = Freeze(Geometry.Parse("M0,-1 C-3,-11 -14,-14 -15,-6 C-15.5,-1 -8,1.5 0,0 Z"));
    private static readonly Geometry UpperR = Freeze(Geometry.Parse("M0,-1 C3,-11 14,-14 15,-6 C15.5,-1 8,1.5 0,0 Z"));
    private static readonly Geometry LowerL = Freeze(Geometry.Parse("M0,1 C-3,2 -11,4 -10,9.5 C-8.5,13 -2.5,8.5 0,2 Z"));
    private static readonly Geometry LowerR = Freeze(Geometry.Parse("M0,1 C3,2 11,4 10,9.5 C8.5,13 2.5,8.5 0,2 Z"));

    /// <summary>
    /// Paint scales x by ActualWidth/W and y by ActualHeight/H separately, so the flock stretches
    /// with the layer's shape.
    /// </summary>
    private const double W = 1920, H = 1016;  // declared space

    private double[][] _flock;  // x y scale period phase breathPeriod breathOffset heading colour
    private double _t;

    private static readonly Geometry Veins = Freeze(Geometry.Parse("M-1.5,-2 C-5,-8 -10,-10 -12,-6 M1.5,-2 C5,-8 10,-10 12,-6"));
    private static readonly Geometry Spots = Freeze(Geometry.Parse("M-10.6,-6 a1.6,1.6 0 1 0 3.2,0 a1.6,1.6 0 1 0 -3.2,0 M7.4,-6 a1.6,1.6 0 1 0 3.2,0 a1.6,1.6 0 1 0 -3.2,0 M-7.1,7 a1.1,1.1 0 1 0 2.2,0 a1.1,1.1 0 1 0 -2.2,0 M4.9,7 a1.1,1.1 0 1 0 2.2,0 a1.1,1.1 0 1 0 -2.2,0"));
    private static readonly Geometry Antennae = Freeze(Geometry.Parse("M-0.5,-5.5 C-2,-9 -3.5,-11 -5,-12 M0.5,-5.5 C2,-9 3.5,-11 5,-12"));

    private static readonly Brush BodyFill = Freeze(new SolidColorBrush(Color.FromRgb(0x4A, 0x35, 0x60)));
    private static readonly Pen AntennaPen = Freeze(new Pen(BodyFill, 0.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    private static readonly Pen VeinPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF))), 0.9));
    private static readonly Brush SpotFill = Freeze(new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)));

    // [upper, lower, glow]
    private static readonly Brush[][] Palette =
    {
        Pal(0xF48FBF, 0xF9C6DD, 0xF48FBF), // pink
        Pal(0xB79BF0, 0xDCCDFA, 0xB79BF0), // lavender
        Pal(0x6FD9E6, 0xC4F2F6, 0x5FD0E0), // aqua
        Pal(0xFFD36A, 0xFFEDB3, 0xFFC94A), // gold
    };

    protected override bool Advance(double t)
    {
        _t = t;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        double s = ActualWidth / W, v = ActualHeight / H;
        // A zero-sized layer has nothing to draw, so Paint returns before the flock is built.
        if (s <= 0 || v <= 0) return;
        _flock ??= Build(ButterflyCount);

        foreach (var b in _flock)
        {
            // Time plus the butterfly's phase, divided by its period, is wrapped to 0..1. For
            // example, t=20, phase 4 and period 8 give Frac(3)=0, the loop's starting corner.
            var (ox, oy, fade) = Orbit(Frac((_t + b[4]) / b[3]));
            // The wing width swings between 0.45 and 1.0 (0.725 ± 0.275) over the breath period.
            double flap = 0.725 + 0.275 * Math.Cos(2 * Math.PI * Frac((_t + b[6]) / b[5]));
            var c = Palette[(int)b[8]];

            double size = b[2];

            // glow, unrotated
            dc.PushOpacity(fade);
            dc.DrawEllipse(c[2], null, new((b[0] + ox) * s, (b[1] + oy) * v), 16 * size * s, 16 * size * v);

            // wings in their own space
            var wing = Matrix.Identity;
            wing.Scale(flap, 1);
            wing.Rotate(b[7]);
            wing.Scale(size * s, size * v);
            wing.Translate((b[0] + ox) * s, (b[1] + oy) * v);
            dc.PushTransform(new MatrixTransform(wing));
            dc.DrawGeometry(c[0], null, UpperL);
            dc.DrawGeometry(c[0], null, UpperR);
            dc.DrawGeometry(c[1], null, LowerL);
            dc.DrawGeometry(c[1], null, LowerR);
            dc.DrawGeometry(null, VeinPen, Veins);
            dc.DrawGeometry(SpotFill, null, Spots);
            dc.Pop();

            // body, without the flap, within the same fade
            var body = Matrix.Identity;
            body.Rotate(b[7]);
            body.Scale(size * s, size * v);
            body.Translate((b[0] + ox) * s, (b[1] + oy) * v);
            dc.PushTransform(new MatrixTransform(body));
            dc.DrawEllipse(BodyFill, null, new(0, 0.5), 1.3, 6.5);
            dc.DrawGeometry(null, AntennaPen, Antennae);
            dc.DrawEllipse(BodyFill, null, new(-5, -12), 0.9, 0.9);
            dc.DrawEllipse(BodyFill, null, new(5, -12), 0.9, 0.9);
            dc.Pop();

            // Pops the opacity pushed before the glow, so the fade covers glow, wings and body
            // together.
            dc.Pop();
        }
    }

    // loop corners with their fade; each of the four legs is eased
    private static (double X, double Y, double Fade) Orbit(double p)
    {
        (double X, double Y, double Fade)[] k = { (0, 0, 0.7), (14, -12, 1), (4, -24, 0.75), (-12, -10, 1), (0, 0, 0.7) };
        // A p of 1 would give segment 4. Clamping keeps it on the last leg, where u is 1 and the
        // loop closes at its start.
        int seg = Math.Min(3, (int)(p * 4));
        double u = p * 4 - seg;
        // Smoothstep easing gives, for example, u=0.25 → 0.15625 and u=0.5 → 0.5, so each leg
        // starts and ends slowly.
        u = u * u * (3 - 2 * u);
        return (k[seg].X + (k[seg + 1].X - k[seg].X) * u,
                k[seg].Y + (k[seg + 1].Y - k[seg].Y) * u,
                k[seg].Fade + (k[seg + 1].Fade - k[seg].Fade) * u);
    }

    // x y scale period phase breathPeriod breathOffset heading colour
    private static double[][] Build(int count)
    {
        // The fixed seed makes every rebuild give the same sizes, periods and phases for a given
        // count.
        var rnd = new System.Random(42);
        // Sizes run from about 0.73 to 1.27, orbit periods from 8 to 14, and phases from 0 to 14.
        // Breath period and offset cycle with the index. Heading steps by 47 degrees (i=8 gives
        // 16), and i%4 picks one of the four palette rows.
        return Scatter(count, 30, 20, W - 60, H - 40, 41).Select((p, i) => new[]
        {
            p.X, p.Y, (2.2 + rnd.NextDouble() * 1.6) / 3,
            8 + rnd.NextDouble() * 6, rnd.NextDouble() * 14,
            1.8 + i % 5 * 0.2, i % 7 * 0.3, i * 47 % 360, i % 4,
        }).ToArray();
    }

    private static Brush[] Pal(int upper, int lower, int glow)
    {
        // The shifts pull the red, green and blue bytes out of a 0xRRGGBB int, and the byte cast
        // drops the higher bits.
        Brush Solid(int c) => Freeze(new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c)));
        var soft = new RadialGradientBrush();
        // The glow runs from partly opaque at the centre to fully transparent at the rim.
        soft.GradientStops.Add(new(Color.FromArgb(0x59, (byte)(glow >> 16), (byte)(glow >> 8), (byte)glow), 0));
        soft.GradientStops.Add(new(Color.FromArgb(0, (byte)(glow >> 16), (byte)(glow >> 8), (byte)glow), 1));
        return new Brush[] { Solid(upper), Solid(lower), Freeze(soft) };
    }

    /// <summary>
    /// A frozen Freezable is read-only, so these static brushes, pens and geometries can be shared
    /// by every instance.
    /// </summary>
    private static T Freeze<T>(T f) where T : Freezable { f.Freeze(); return f; }
    /// <summary>
    /// Negative input still gives a value in 0..1; for example, -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double v) => v - Math.Floor(v);
}

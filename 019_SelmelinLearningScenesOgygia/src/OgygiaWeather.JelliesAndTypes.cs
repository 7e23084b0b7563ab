/*
 * Draws the beach jellies into a WPF drawing context, and declares the small mutable holders used
 * for the other scene elements plus two colour helpers. DrawJellies reads the shared _w, _h, _s
 * and _jellies fields. It scales each jelly's fractional X, Y and Sz by the scene size, and _s
 * drives the bob and tendril sway. FrameScope passes its stored width and height to DrawOgygia.
 * ShoreScope bundles a drawing context, a size and a point map so that ridge and rock drawing can
 * share them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

public sealed partial class OgygiaWeather
{
    /// <summary>Paper-lantern jellies bobbing in the beach water.</summary>
    /// <remarks>A soft pink or violet glow sprite behind a translucent bell with a
    /// scalloped rim and five fine tendrils that sway below it. The bell stretches
    /// with the bob, and every jelly, glow included, fades in and out near the
    /// edges of its water band.</remarks>
    /// <param name="dc">Drawing context to draw into.</param>
    private void DrawJellies(DrawingContext dc)
    {
        double W = _w, H = _h, s = _s;
        foreach (Jelly j in _jellies)
        {
            double cx = j.X * W, cy = j.Y * H;
            double bob = Math.Sin(s * 1.5 * j.Sp + j.Ph);
            // The first argument rises from 0 at Y=0.74 to 1 at Y=0.77, and the second falls from
            // 1 at Y=0.91 to 0 at Y=0.93, so the product fades jellies near the top and bottom of
            // the band.
            double d = Cl((j.Y - 0.74) / 0.03) * Cl((0.93 - j.Y) / 0.02);
            // A nearly invisible jelly is skipped entirely, which saves the sprite, tendril and
            // bell work.
            if (d <= 0.01) continue;
            double r = j.Sz * H;
            // Since bob lies in -1..1, the bell widens as it flattens: at bob=1, bw=1.1r and
            // bh=0.73r, and at bob=-1, bw=0.9r and bh=0.97r.
            double bw = r * (1 + 0.1 * bob), bh = r * (0.85 - 0.12 * bob);
            (int, int, int) tint = j.Pink ? (255, 160, 210) : (190, 160, 255);
            // The glow is drawn before PushOpacity, so its fade comes only from the 0.4*d alpha.
            // Its 4.8r square is centred at (cx, cy+0.2r).
            SceneSprite.Draw(dc, j.Pink ? _pinkSp : _violSp, 0.4 * d,
                new Rect(cx - r * 2.4, cy - r * 2.2, r * 4.8, r * 4.8));
            // Every push must be matched by the Pop below, so that the tendrils and bell fade
            // together and the next jelly starts unfaded.
            dc.PushOpacity(d);
            Pen fine = LPen(Fixed(tint, 0.5), r * 0.07);
            for (int k = 0; k < 5; k++)
            {
                // Here k-2 runs from -2 to 2, which spaces the five tendril roots from -0.6bw to
                // +0.6bw along the rim.
                double off = (k - 2) * bw * 0.3;
                var pts = new List<Point> { new(cx + off, cy) };
                int seg = 6;
                for (int t = 1; t <= seg; t++)
                {
                    double u = t / (double)seg;
                    // The sway amplitude grows with u, so each root stays pinned at the rim while
                    // the tip swings by up to 0.25r.
                    double sway = Math.Sin(s * 2.2 + k + u * 4 + j.Ph) * r * 0.25 * u;
                    // Odd tendrils hang 0.3r longer, and every tendril shortens by up to 15% while
                    // bob is positive.
                    pts.Add(new Point(cx + off + sway, cy + u * r * (1.6 + 0.3 * (k % 2)) * (1 - 0.15 * bob)));
                }
                dc.DrawGeometry(null, fine, Line(pts));
            }
            Geometry shape = Path(go =>
            {
                // The outline starts at the left rim and arcs over the top to the right rim. It
                // then returns leftward in four scallops, each 0.5bw wide, with control points
                // 0.18bh below the rim, so together they span the full 2bw.
                go.BeginFigure(new(cx - bw, cy), true, true);
                go.BezierTo(new(cx - bw, cy - bh * 1.3), new(cx + bw, cy - bh * 1.3), new(cx + bw, cy), true, true);
                for (int t = 1; t <= 4; t++)
                    go.QuadraticBezierTo(new(cx + bw - (t - 0.5) * bw * 0.5, cy + bh * 0.18),
                        new(cx + bw - t * bw * 0.5, cy), true, true);
            });
            // The gradient centre sits up and left of the bell's middle, which places the
            // near-white highlight off-centre.
            dc.DrawGeometry(RGradAt(cx - bw * 0.2, cy - bh * 0.7, cx, cy - bh * 0.3, bw * 1.2, bw * 1.2,
                ((255, 245, 252), 0.75, 0), (tint, 0.45, 0.5), (tint, 0.2, 1)),
                LPen(Fixed(255, 255, 255, 0.55), r * 0.05), shape);
            dc.Pop();
        }
    }
    /// <summary>Blends two colours half and half.</summary>
    internal static Color MixColor((double R, double G, double B) a, (double R, double G, double B) b) => C3(Mix(a, b, 0.5), 1);
    /// <summary>A 64 px radial gradient sprite built from the given stops.</summary>
    internal static BitmapSource GradientSprite(params ((int, int, int), double, double)[] st) => Snap(V(g => g.DrawRectangle(RGrad(32, 32, 31, 31, st), null, new Rect(0, 0, 64, 64))), 64, 64);
    private sealed class Glint
    {
        public double X, Y, Per, Ph, Last, Sz;
        public bool Hot, Pk;
    }
    private sealed class Bub
    {
        public double X, Y, R, V, Ph;
    }
    private sealed class Mote
    {
        public double X, Y, V, Ph;
        public int C;
    }
    private sealed class Fly
    {
        public int I;
        public bool Roam, Lime;
        public double Bx, By, Ph, Sp, Sz, T, Life, Tx, Ty;
    }
    private sealed class Bird
    {
        public double A, Rx, Ry, W, S, Ph, X, Y, Gw, F, Tilt, Dir;
    }
    private sealed class Star
    {
        public double X, Y, Sp, Ph, Sz;
    }
    private sealed class Bfly
    {
        public double Cx, Cy, Rx, Ry, Sp, Ph;
    }
    private sealed class Jelly
    {
        public double X, Y, Sz, Vx, Sp, Ph;
        public bool Pink;
    }
    private sealed class Petal
    {
        public double X, Y, V, Rot, Ph;
    }
    private sealed class MistPuff
    {
        public double X, Dy, W, H, V, A, Ph;
        public bool Gold;
    }
    private sealed class Spark
    {
        public double X, Y, Vx, Vy, T, L, Z;
    }
    /// <summary>The look of one kind of reef fish.</summary>
    private sealed record FishType(double HT, double HB, string Base, string Fin, double Dh, double Ah,
        string? Fe = null, double Ew = 0.07, string? Af = null, string? Tc = null, string? Te = null,
        double Tew = 0, bool Pt = false, string? Pec = null, bool Fil = false, bool Lion = false,
        bool Spiky = false, bool Snout = false, double Nose = 0.5);
    private sealed class Fish
    {
        public string Type = "";
        public double X, Y, Hx, Hy, Dir, L, V, Ph;
        public bool Home;
        public SceneSprite.Kept Kept;
        public int Turn;
    }
    private sealed class SchoolFish
    {
        public double Ox, Oy, K, Ph, L;
        /// <summary>
        /// Fd starts at 1 rather than the default 0.
        /// </summary>
        public double Fd = 1;
    }
    private sealed class Weed
    {
        public double X, Y, H, Ph;
        public (double R, double G, double B) C;
        public SceneSprite.Kept Kept;
        public int Turn;
        public string Type = "";
        public double[] Rs = Array.Empty<double>();
    }
    private sealed class FrameScope
    {
        public double W, H;
        public OgygiaWeather Owner = null!;

        internal double ScaleX(double f) => f * W;

        internal double ScaleY(double f) => f * H;

        internal void Render(DrawingContext dc) => Owner.DrawOgygia(dc, W, H);
    }
    private sealed partial class ShoreScope
    {
        public double H, W;
        public DrawingContext G = null!;
        public Func<Point, Point> Map = null!;

        /// <summary>
        /// The ridge height is b plus two sine layers. With 6.28 as the period, fr counts full
        /// waves across the width W. The second layer runs at 15/6.28 times that frequency, with
        /// 0.45 of the amplitude and double the phase.
        /// </summary>
        internal double RidgeY(double x, ref Ridge ridge) =>
            H * (ridge.b + ridge.a * Math.Sin(x / W * ridge.fr * 6.28 + ridge.p) + ridge.a * 0.45 * Math.Sin(x / W * ridge.fr * 15 + ridge.p * 2));

        /// <summary>
        /// This moves a point down by 0.5% of the height.
        /// </summary>
        internal Point Drop(Point q) => new(q.X, q.Y + H * 0.005);

        internal void DrawRock(double x, double y, double r)
        {
            // A flat, faint ellipse just below the rock base serves as its shadow.
            G.DrawEllipse(Fixed(120, 80, 50, 0.25), null, new Point(x, y + r * 0.05), r * 1.1, r * 0.18);
            G.DrawGeometry(HexBrush("#6f8fb0"), null, HalfEllipse(x, y, r, r * 0.62));
            // The floor of 0.8 keeps the rim lines visible on very small rocks.
            Pen rim = Frozen(new Pen(HexBrush("#c8dcec"), Math.Max(0.8, r * 0.08)));
            // Three nested arcs at r/3.6, 2r/3.6 and 3r/3.6 keep the rock's 0.62 height ratio.
            for (int b = 1; b <= 3; b++)
                G.DrawGeometry(null, rim, EllipseArc(x, y, r * b / 3.6, r * 0.62 * b / 3.6, Math.PI * 1.05, Math.PI * 1.95));
        }
    }
}

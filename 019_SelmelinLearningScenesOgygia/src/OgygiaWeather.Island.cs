/*
 * Paints the island landscape of the scene onto a WPF DrawingContext, with each shape placed at
 * fractions of the given width and height. DrawOgygia works back to front. It draws the far ridge
 * trees, the mountain, the tree clumps, the cliff with its cave, the meadow with violets, the
 * beach and the boulders, in that order. Each speckle pass is clipped to the shape it decorates,
 * using matched PushClip and Pop calls. BuildSand paints three sine-shaped dune bands. Both
 * methods draw from fixed-seed generators, so a layout repeats only while the order and number of
 * rng calls stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Ogygia;

public sealed partial class OgygiaWeather
{
    private void DrawOgygia(DrawingContext g, double W, double H)
    {
        // The horizon in pixels; the local shadows the class member of the same name, so the
        // member is reached through the class name.
        double Hz = H * OgygiaWeather.Hz;
        double X(double u) => u * W;
        double Y(double v) => v * H;
        // Pixel y of the ridge line at u: the horizon minus the Ridge height scaled by H.
        Func<double, double> ry = u => Hz - Ridge(u) * H;
        // Top edge of the meadow, as a fraction of H, with a small ripple.
        Func<double, double> mTop = u => 0.64 + 0.0025 * Math.Sin(u * 210);
        // Top edge of the beach. Both tails add height fractions, which moves the edge down toward
        // the horizon. At u=0.68 the left tail adds (0.025/0.05)*0.013=0.0065. At u=0.925 the
        // right tail adds the full 0.016.
        Func<double, double> sTop = u => 0.6505 + 0.0025 * Math.Sin(u * 170)
            + (u < 0.705 ? (0.705 - u) / 0.05 * 0.013 : 0)
            + (u > 0.900 ? (u - 0.900) / 0.025 * 0.016 : 0);

        // Every random value below comes from this seeded stream, so inserting or removing any
        // rng() call shifts the whole layout after it.
        var rng = Rng(777);

        // 멀리: 섬 산 등선(먼 산능선이 수평선을 가리며 서 있다)
        for (double u = 0.695; u < 1.01; u += 0.0065 + rng() * 0.004)
        {
            // Skips stretches where the ridge is nearly flat, so no trees float at the horizon.
            if (Ridge(u) < 0.04)
                continue;
            double y = ry(u) + H * (0.012 + rng() * 0.010);
            double hpx = H * (0.035 + rng() * 0.030);
            Tree(g, X(u), y, hpx, rng() < 0.7 ? 'c' : 'p', 0, rng);
        }

        // 섬 산
        var hp = new List<Point> { new Point(X(0.655), Hz + 2) };
        // The ridge is sampled every 0.002 of width and closed 2 px below the horizon, so no seam
        // shows against the sea.
        for (double u = 0.655; u <= 1.012; u += 0.002)
            hp.Add(new Point(X(u), ry(u)));
        hp.Add(new Point(X(1.012), Hz + 2));
        var mGeo = Poly(hp.ToArray());
        g.DrawGeometry(Grad(0, Y(0.40), 0, Hz, (Hex("#3d6433"), 0.0), (Hex("#1f3b25"), 1.0)), null, mGeo);
        // Clips the 1900 leaf dabs to the mountain outline until the Pop after the loop.
        g.PushClip(mGeo);
        var tints = new (double R, double G, double B)[] { (24, 50, 30), (56, 98, 50), (150, 160, 76) };
        for (int n = 0; n < 1900; n++)
        {
            double u = 0.655 + rng() * 0.357;
            double topy = ry(u);
            // The exponent 0.9 pushes samples slightly toward 1, so more dabs sit lower between
            // the ridge and the horizon.
            double t = Math.Pow(rng(), 0.9);
            double v = topy + t * (Hz - topy); // 산능선 아래쪽으로 띠 분포
            double szz = H * (0.0022 + 0.0042 * rng());
            // Central difference of the ridge over ±0.004. A positive value brightens the dab and
            // allows full flower tint.
            double slope = (Ridge(u + 0.004) - Ridge(u - 0.004)) / 0.008;
            // Depth runs from 0 at the ridge to 1 at the horizon; Math.Max(1, …) keeps the divisor
            // at least one pixel where the ridge meets the horizon.
            double depth = (v - topy) / Math.Max(1, Hz - topy);
            // With zero slope, zero depth and a noise draw of 0.5, the tone is 0.45+0+0.2+0=0.65.
            double cval = Cl(0.45 + Math.Clamp(slope * 0.8, -0.3, 0.35) + (0.2 - depth * 0.35) + (rng() - 0.5) * 0.35);
            // Flower tint exists only in the upper half of the band. At depth 0 it is 0.4 on
            // rising slopes and 0.16 elsewhere.
            double flower = Math.Max(0, 0.5 - depth) * 0.8 * (slope > 0 ? 1.0 : 0.4);
            RotEllipse(g, Brush3(LeafC(tints, cval, flower, 0), 1.0), X(u), v, szz, szz * 0.75, rng() * 3);
        }
        g.Pop();

        // 모래: 절벽 윗면에 나무 수풀
        var ct = new List<(double U, double V, double Wd, char K)>();
        for (int n = 0; n < 46; n++)
        {
            double u = 0.675 + rng() * 0.335;
            // Samples whose ridge top lies below 0.63 of the height are dropped; they consume
            // fewer rng calls than kept ones.
            double vTop = ry(u) / H;
            if (vTop > 0.63)
                continue;
            // Past u=0.79 the band's lower limit follows the cliff top plus 0.008, capped at 0.63.
            // Before that it is fixed at 0.628.
            double edgeT = u > 0.79 ? Math.Min(CliffTop(u) + 0.008, 0.63) : 0.628;
            if (edgeT < vTop + 0.01)
                continue;
            // Trees are placed uniformly between 0.01 below the ridge and the lower limit.
            double v = vTop + 0.01 + rng() * (edgeT - vTop - 0.01);
            double wd = 0.05 + rng() * 0.05;
            ct.Add((u, v, wd, rng() < 0.62 ? 'c' : 'p'));
        }
        // Sorting by V draws higher, farther trees first, so lower ones overlap them.
        foreach (var t in ct.OrderBy(m => m.V))
            Tree(g, X(t.U), Y(t.V), t.Wd * H, t.K, 1, rng);

        // Cliff face outline: it follows CliffTop from 0.793 to 1.012, drops to the horizon, runs
        // back to 0.926 and ends at (0.918, 0.655).
        var st = new List<Point> { new Point(X(0.793), Y(0.652)) };
        for (double u = 0.793; u <= 1.012; u += 0.003)
            st.Add(new Point(X(u), Y(CliffTop(u))));
        st.AddRange(new[]
        {
            new Point(X(1.012), Hz + 2),
            new Point(X(0.926), Hz + 2),
            new Point(X(0.918), Y(0.655)),
        });
        var sGeo = Poly(st.ToArray());
        g.DrawGeometry(Grad(X(0.79), 0, X(1.01), 0, (Hex("#c6b294"), 0.0), (Hex("#a39381"), 0.45), (Hex("#766a60"), 1.0)), null, sGeo);
        // This clip stays active through the pebbles, strata, streaks and cave shading, until the
        // Pop after the cave dots.
        g.PushClip(sGeo);
        for (int n = 0; n < 90; n++)
        {
            double u = X(0.795 + rng() * 0.215);
            double v = Y(0.535 + rng() * 0.135);
            double rad = H * (0.006 + 0.014 * rng());
            var c = rng() < 0.5
                ? Fixed(255, 228, 180, 0.12 + 0.12 * rng())
                : Fixed(55, 42, 34, 0.12 + 0.14 * rng());
            // Math.Floor of rng()*2 adds 0 or 1, giving five- or six-sided pebbles.
            int sides = 5 + (int)Math.Floor(rng() * 2);
            var pts = new Point[sides];
            for (int j = 0; j < sides; j++)
            {
                // Even angular steps with up to 0.5 rad of jitter; the y radius is squashed to
                // 0.7.
                double a = j / (double)sides * 6.28 + rng() * 0.5;
                double r = rad * (0.6 + 0.5 * rng());
                pts[j] = new Point(u + Math.Cos(a) * r, v + Math.Sin(a) * r * 0.7);
            }
            g.DrawGeometry(c, null, Poly(pts));
        }
        var cutPen = Frozen(new Pen(Fixed(70, 52, 40, 0.28), Math.Max(0.6, H * 0.0011)));
        for (int k = 0; k < 16; k++)
        {
            // 16 strata lines start at 0.545 of the height and step 0.0075 apart, with up to 0.004
            // jitter. They end near 0.6575.
            double y0 = Y(0.545 + k * 0.0075 + rng() * 0.004);
            var gpts = new List<Point>();
            for (int j = 0; j <= 22; j++)
            {
                double u = 0.79 + j * 0.010;
                gpts.Add(new Point(X(u), y0 + Math.Sin(u * 60 + k) * H * 0.002 + (rng() - 0.5) * H * 0.0015));
            }
            g.DrawGeometry(null, cutPen, Line(gpts));
        }
        // 돌갈매기(V 점박이)
        var gull = Frozen(new Pen(Fixed(50, 38, 30, 0.35), Math.Max(0.6, H * 0.0011)));
        // Each streak has six points. Every step moves down by 0.006–0.016 of H and sideways by at
        // most ±0.002 of W.
        for (int k = 0; k < GullNx; k++)
        {
            double cx = X(0.80 + rng() * 0.20);
            double cy = Y(0.545 + rng() * 0.05);
            var gp = new List<Point> { new Point(cx, cy) };
            for (int j = 0; j < 5; j++)
            {
                cx += (rng() - 0.5) * W * 0.004;
                cy += H * (0.006 + rng() * 0.010);
                gp.Add(new Point(cx, cy));
            }
            g.DrawGeometry(null, gull, Line(gp));
        }
        // 동굴 입구(끝이 보이지 않는 검은 입)
        g.DrawRectangle(VGrad(Y(0.53), Y(0.578), ((255, 205, 125), 0.4, 0.0), ((255, 205, 125), 0.0, 1.0)), null,
            new Rect(X(0.79), Y(0.52), W * 0.23, H * 0.06));
        // Darkens the cliff's right edge from 0.93 to past the frame edge.
        g.DrawRectangle(HGrad(X(0.93), X(1.01), ((35, 28, 24), 0.0, 0.0), ((35, 28, 24), 0.35, 1.0)), null,
            new Rect(X(0.93), Y(0.52), W * 0.09, H * 0.16));
        g.DrawRectangle(HGrad(X(0.94), X(0.972), ((40, 55, 50), 0.0, 0.0), ((40, 55, 50), 0.30, 0.5), ((40, 55, 50), 0.0, 1.0)), null,
            new Rect(X(0.94), Y(0.59), W * 0.032, Hz - Y(0.59)));
        // Forty small green dots scattered over the column drawn just above.
        for (int k = 0; k < 40; k++)
        {
            double u = X(0.94 + rng() * 0.032);
            double v = Y(0.6 + rng() * 0.07);
            var b = Fixed((int)(70 + rng() * 40), (int)(120 + rng() * 40), 60, 0.5);
            g.DrawEllipse(b, null, new Point(u, v), H * 0.003, H * 0.002);
        }
        // Ends the cliff-face clip; the following items may extend past the cliff outline.
        g.Pop();
        // 동굴 앞 기름등잔
        foreach (var (lu, lv) in new[] { (0.947, 0.598), (0.957, 0.606), (0.966, 0.594) })
            g.DrawEllipse(Fixed(30, 24, 20, 0.70), null, new Point(X(lu), Y(lv)), H * 0.0035, H * 0.0022);
        // 달개잎
        for (int n = 0; n < 150; n++)
        {
            // Leaves fringe the cliff top. The offset (rng-0.7)*0.014 spans -0.0098 to +0.0042, so
            // most leaves sit above the edge.
            double u = 0.80 + rng() * 0.21;
            double cy = Y(CliffTop(u) + (rng() - 0.7) * 0.014);
            double sz = H * (0.003 + 0.005 * rng());
            var b = Brush3(LeafC(tints, Cl(0.5 + (rng() - 0.4) * 0.6), 0.24, 0), 1.0);
            RotEllipse(g, b, X(u), cy, sz, sz * 0.75, rng() * 3);
        }
        // 절벽 가까이 돌에 붙은 나무
        foreach (var (tu, tv, tw, k) in new[]
        {
            (0.692, 0.652, 0.095, 'c'), (0.718, 0.650, 0.120, 'p'), (0.745, 0.646, 0.165, 'c'),
            (0.771, 0.642, 0.200, 'c'), (0.787, 0.645, 0.110, 'p'), (1.003, 0.545, 0.140, 'c'),
        })
            Tree(g, X(tu), Y(tv), tw * H, k, 2, rng);

        // Meadow polygon between 0.795 and 0.920, with its wavy top from mTop and a flat bottom at
        // 0.660.
        var mPts = new List<Point> { new Point(X(0.795), Y(0.660)) };
        for (double u = 0.795; u <= 0.920; u += 0.003) mPts.Add(new Point(X(u), Y(mTop(u))));
        mPts.Add(new Point(X(0.920), Y(0.660)));
        g.DrawGeometry(Grad(0, Y(0.638), 0, Y(0.656), (Hex("#93b04c"), 0.0), (Hex("#4f7a32"), 1.0)), null, Poly(mPts.ToArray()));
        var shYel = HexBrush("#a9c45a");
        var shGrn = HexBrush("#6f9a3a");
        var shCit = HexBrush("#c9c86a");
        var shAll = HexBrush("#557f30");
        var arr = new[] { shYel, shGrn, shCit, shAll };
        for (int n = 0; n < 220; n++)
        {
            double u = 0.797 + rng() * 0.121;
            double cy = Y(mTop(u)) + rng() * H * 0.008;
            double szz = H * (0.004 + 0.006 * rng());
            // Picks one of the four brushes at random.
            var c = arr[(int)Math.Floor(rng() * 4)];
            g.DrawLine(RoundPen(c, Math.Max(0.5, H * 0.0009)),
                new Point(X(u), cy), new Point(X(u) + (rng() - 0.5) * szz * 0.6, cy - szz));
        }
        // Cleared on each draw so _violets holds only this pass's positions and never accumulates
        // duplicates.
        _violets.Clear();
        var vioDeep = HexBrush("#7b4fc9");
        var vioMid = HexBrush("#9a6ee0");
        var vioCore = HexBrush("#ffe08a");
        for (int n = 0; n < 28; n++)
        {
            double u = X(0.80 + rng() * 0.115);
            double v = Y(0.642 + rng() * 0.009);
            double pr = H * 0.0021;
            // Stores every third flower, n=0,3,…,27, which gives ten entries in pixel coordinates
            // together with their index.
            if (n % 3 == 0)
                _violets.Add((u, v, n));
            var c = rng() < 0.5 ? vioDeep : vioMid;
            var fl = new StreamGeometry();
            using (var sg = fl.Open())
                for (int j = 0; j < 5; j++)
                {
                    // 1.2566 is about 2π/5, so the five petals ring the centre. The offset n turns
                    // each flower differently.
                    var a = j * 1.2566 + n;
                    Ellipse(sg, u + Math.Cos(a) * pr * 0.75, v + Math.Sin(a) * pr * 0.75, pr * 0.55, pr * 0.55);
                }
            fl.Freeze(); g.DrawGeometry(c, null, fl);
            g.DrawEllipse(vioCore, null, new Point(u, v), pr * 0.30, pr * 0.30);
        }

        var ss = new List<Point> { new Point(X(0.655), Hz + 1) };
        // The beach is closed 1 px below the horizon at both ends, so its tapered tails reach the
        // sea line.
        for (double u = 0.655; u <= 0.925; u += 0.002) ss.Add(new Point(X(u), Y(sTop(u))));
        ss.Add(new Point(X(0.927), Hz + 1));
        var sGeo2 = Poly(ss.ToArray());
        g.DrawGeometry(Grad(0, Y(0.650), 0, Hz, (Hex("#fbf3e1"), 0.0), (Hex("#f3e6c8"), 0.6), (Hex("#d8c6a0"), 1.0)), null, sGeo2);
        g.PushClip(sGeo2);
        // A horizontal warm glow over the left part of the beach, inside the beach clip.
        g.DrawRectangle(HGrad(X(0.655), X(0.820), ((255, 212, 140), 0.32000000000000006, 0.0), ((255, 212, 140), 0.0, 1.0)), null,
            new Rect(X(0.655), Y(0.640), W * 0.27, H * 0.035));
        g.DrawRectangle(VGrad(Y(0.649), Y(0.655), ((90, 70, 45), 0.22, 0.0), ((90, 70, 45), 0.0, 1.0)), null,
            new Rect(X(0.78), Y(0.645), W * 0.15, H * 0.012));
        var sDust = Fixed(160, 130, 90, 0.30);
        var sShine = Fixed(255, 255, 255, 0.60);
        // 300 one-pixel specks, split roughly evenly between dust and shine.
        for (int n = 0; n < 300; n++)
        {
            var c = rng() < 0.5 ? sDust : sShine;
            g.DrawRectangle(c, null, new Rect(X(0.66 + rng() * 0.265), Y(0.650 + rng() * 0.021), 1, 1));
        }
        g.Pop();

        // 회색 바위무더기
        foreach (var (bu, bv, bs) in new[]
        {
            (0.672, 0.669, 0.009), (0.688, 0.667, 0.014), (0.703, 0.670, 0.007),
            (0.900, 0.668, 0.011), (0.913, 0.670, 0.008), (0.928, 0.668, 0.017),
            (0.990, 0.667, 0.022), (1.006, 0.665, 0.015),
        })
            Boulder(g, X(bu), Y(bv), bs * H);

        // A thin bright strip at the horizon along the beach; its height never drops below one
        // pixel.
        g.DrawRectangle(Fixed(255, 248, 232, 0.55), null,
            new Rect(X(0.662), Hz - Math.Max(1, H * 0.0014), W * 0.26, Math.Max(1, H * 0.0014)));
    }

    /// <summary>
    /// Paints three dune bands from back to front, each filled down to H+1. Each later band covers
    /// the lower part of the one before it.
    /// </summary>
    private static void BuildSand(DrawingContext g, double W, double H)
    {
        double bH = H * 0.7;
        var rng = Rng(55);
        // Every shape below is shifted up by 0.7H. A crest at 0.9385H therefore lands at 0.2385H.
        // The final Pop removes the shift.
        g.PushTransform(new TranslateTransform(0, -bH));
        var dunes = new (double Y, double A, double Fr, double P, (int, int, int) C1, (int, int, int) C2)[]
        {
            (0.9385, 0.0084, 1.4, 1.0, (250, 224, 194), (238, 196, 152)),
            (0.9625, 0.0091, 1.05, 2.0, (246, 204, 154), (228, 166, 110)),
            (0.9855, 0.0070, 0.8, 3.5, (238, 182, 122), (214, 144, 90)),
        };
        // Crest y at pixel x u. Fr is the number of sine cycles across the width and P is the
        // phase. For the first band at u=0, the crest is 0.9385H+sin(1.0)*0.0084H, about 0.9456H.
        double Ez(double u, (double Y, double A, double Fr, double P, (int, int, int) C1, (int, int, int) C2) d)
            => H * d.Y + Math.Sin(u / W * d.Fr * 2 * Math.PI + d.P) * H * d.A;
        foreach (var d in dunes)
        {
            var pts = new List<Point>();
            // Samples the crest every W/120, with one extra step so the line reaches the right
            // edge.
            for (double u = 0; u <= W + W / 120; u += W / 120)
                pts.Add(new Point(u, Ez(u, d)));
            var pts2 = new List<Point> { new Point(0, H + 1) };
            pts2.AddRange(pts);
            pts2.Add(new Point(W, H + 1));
            var geo = Poly(pts2.ToArray());
            // The gradient spans from the highest possible crest (Y−A) down to H.
            g.DrawGeometry(Grad(0, H * (d.Y - d.A), 0, H, (Rgba(d.C1, 1), 0.0), (Rgba(d.C2, 1), 1.0)), null, geo);
            g.PushClip(geo);
            var grain = Fixed(160, 100, 60, 0.28);
            var glint = Fixed(255, 248, 230, 0.55);
            for (int n = 0; n < 1100; n++)
            {
                double u = rng() * W;
                // Specks fall within 0.07H below the crest; the clip hides any that land outside
                // the band.
                double v = Ez(u, d) + rng() * H * 0.07;
                var c = rng() < 0.55 ? grain : glint;
                double sz = 0.8 + rng() * 1.2;
                g.DrawRectangle(c, null, new Rect(u, v, sz, sz));
            }
            // A wide, faint stroke 0.014H below the crest shades the face under the lip. It is
            // clipped to the band.
            g.DrawGeometry(null, Frozen(new Pen(Fixed(180, 120, 80, 0.18), H * 0.008)),
                Line(pts.Select(p => new Point(p.X, p.Y + H * 0.014)).ToList()));
            g.Pop();
            // The bright crest line is drawn after the Pop, so its upper half is not cut off by
            // the band's own clip.
            g.DrawGeometry(null, Frozen(new Pen(Fixed(255, 246, 228, 0.75), Math.Max(1, H * 0.0016))), Line(pts));
        }
        // 모래 속 바위들
        Boulder(g, W * 0.265, H * 0.970, H * 0.011);
        Rock(g, W * 0.405, H * 0.985, H * 0.012);
        Boulder(g, W * 0.620, H * 0.988, H * 0.008);
        Rock(g, W * 0.940, H * 0.983, H * 0.010);
        // Four blue-grey domes set into the sand near the rocks.
        foreach (var (u, v, wd) in new[] { (0.285, 0.972, 0.005), (0.635, 0.990, 0.004), (0.300, 0.980, 0.005), (0.700, 0.993, 0.006) })
            g.DrawGeometry(HexBrush("#6f8fb0"), null,
                HalfEllipse(W * u, H * v, H * wd * 1.4, H * wd * 0.8));
        g.Pop();
    }

    // 반쯤 묻힌 돌
    private static Geometry HalfEllipse(double x, double y, double rx, double ry)
    {
        var s = new StreamGeometry();
        using (var g = s.Open())
        {
            // Starts a closed, filled figure at the left end of the base.
            g.BeginFigure(new Point(x - rx, y), true, true);
            // Going clockwise from left to right with y pointing down traces the upper half, so
            // the closing segment forms a flat base at y.
            g.ArcTo(new Point(x + rx, y), new Size(rx, ry), 0, false, SweepDirection.Clockwise, true, false);
        }
        s.Freeze(); return s;
    }

    // 테두리만 그리는 타원 호
    private static Geometry EllipseArc(double x, double y, double rx, double ry, double a0, double a1)
    {
        var s = new StreamGeometry();
        using (var g = s.Open())
        {
            // Open and unfilled, so only the stroke shows. The angles are in radians and increase
            // clockwise on screen because y points down.
            g.BeginFigure(new Point(x + rx * Math.Cos(a0), y + ry * Math.Sin(a0)), false, false);
            // The large-arc flag is set when the span exceeds π, so the clockwise sweep covers
            // exactly a0 to a1.
            g.ArcTo(new Point(x + rx * Math.Cos(a1), y + ry * Math.Sin(a1)),
                new Size(rx, ry), 0, a1 - a0 > Math.PI, SweepDirection.Clockwise, true, false);
        }
        s.Freeze(); return s;
    }
}

/*
 * Draws swaying seabed weeds, anemones and fish from positions given as fractions of the _w by _h
 * area, with _s feeding the phases that bend strands and tentacles. Each weed, anemone and fish is
 * passed to Rotate along with its own Kept/Turn pair, passed by reference, and a drawing callback.
 * The result is drawn through SceneSprite.Draw. Weed strands start as WSpine point lists, where
 * each point carries x, y and an angle. WRibbon, WLobe and WLeaf then turn those points into
 * filled outlines. Brushes and pens for fixed colours are built once, frozen and reused from
 * static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;
using static Selmelin.Learning.Scenes.Engine.SceneMath;

namespace Selmelin.Learning.Scenes.Ogygia
{
    // The tide-moved underwater layer: drifting kelp, wavy ribbons, blade
    // weed, lobed fronds and swaying anemones. Still life is pre-rasterized
    // through SceneSprite.
    public sealed partial class OgygiaWeather
    {
        // Constant-colour SolidColorBrush + Pen, shared by every line draw site.
        // _linePens: (colour, width) → Pen. _plainBrushes: Color → brush.
        // Both are frozen, so neither can mutate.
        private static Pen LPen(string col, double w)
        {
            // The cache key is the hex string plus the width, so two spellings of the same colour
            // produce separate pens. The dictionary is created lazily on first use.
            var pens = _linePens ??= new Dictionary<(string, double), Pen>();
            if (pens.TryGetValue((col, w), out var pen)) return pen;
            // Freezing makes the pen immutable, so one instance can be shared by every draw call
            // that asks for the same key.
            pen = new Pen(HexBrush(col), w)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return pens[(col, w)] = pen;
        }

        private static SolidColorBrush PlainBrush(Color c)
        {
            // Keyed by Color value. Repeated requests for one colour return the same frozen brush
            // instead of allocating a new one.
            var brushes = _plainBrushes ??= new Dictionary<Color, SolidColorBrush>();
            if (brushes.TryGetValue(c, out var b)) return b;
            b = new SolidColorBrush(c);
            b.Freeze();
            return brushes[c] = b;
        }

        private static Pen LPen(Brush b, double w)
        {
            // Unlike the string overload, this pen is not cached. Each call allocates and freezes
            // a new pen.
            var pen = new Pen(b, w) { StartLineCap = PenLineCap.Round,
                                      EndLineCap = PenLineCap.Round,
                                      LineJoin = PenLineJoin.Round };
            pen.Freeze();
            return pen;
        }

        private static Geometry Path(Action<StreamGeometryContext> f)
        {
            var g = new StreamGeometry();
            // The using block closes the context before Freeze; the geometry is only complete once
            // the context is closed.
            using (var c = g.Open()) f(c);
            g.Freeze();
            return g;
        }

        private static void WRibbon(DrawingContext dc, (double x, double y, double a)[] P, double w0,
            (double r, double g, double b) c, double ph, double wav, bool rib)
        {
            // P needs at least two points, since t divides by n. Each point's angle gives the
            // direction in which the two edges are pushed out from the spine.
            int n = P.Length - 1;
            var up = new Point[n + 1];
            var dn = new Point[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                var (x, y, a) = P[i];
                // The width is about 0.47·w0 at the base (sin(0.08π)^0.55), about 0.87·w0 at t =
                // 0.5, and exactly 0 at t = 1, so the tip closes to a point.
                double taper = w0 * Math.Pow(Math.Sin(Math.PI * (0.08 + 0.92 * t)), 0.55)
                               * (1 - 0.25 * t);
                double cos = Math.Cos(a), sin = Math.Sin(a);
                // The two edges ripple with phases 1.9 apart, so they bulge out of step. With wav
                // = 0 both edges follow the plain taper.
                double bu = taper * (1 + wav * Math.Sin(t * 24 + ph));
                double bd = taper * (1 + wav * Math.Sin(t * 24 + ph + 1.9));
                up[i] = new Point(x + cos * bu, y + sin * bu);
                dn[i] = new Point(x - cos * bd, y - sin * bd);
            }
            // The upper edge followed by the reversed lower edge traces one closed outline from
            // base to tip and back.
            var body = Poly(up.Concat(dn.Reverse()).ToArray());
            dc.DrawGeometry(
                Grad(P[0].x, P[0].y, P[n].x, P[n].y,
                    (WCol(c, -0.38), 0), (WCol(c, 0.0), 0.45), (WCol(c, 0.2), 1.0)),
                null, body);
            // The spine plus the lower edge fills only the half between the centre line and the dn
            // side, which gets the WeedShade overlay.
            dc.DrawGeometry(WeedShade, null, Poly(P.Select(p => new Point(p.x, p.y)).Concat(dn.Reverse()).ToArray()));
            if (rib)
            {
                var mid = new List<Point>();
                // These points sit a quarter of w0 toward the up edge at spine points 1 through
                // n-2. At least four segments (n ≥ 4) are needed to get two points and draw the
                // rib.
                for (int i = 1; i < n - 1; i++)
                {
                    var (x, y, a) = P[i];
                    double w1 = w0 * 0.25;
                    mid.Add(new Point(x + Math.Cos(a) * w1, y + Math.Sin(a) * w1));
                }
                if (mid.Count > 1)
                    dc.DrawGeometry(null, RoundPen(PlainBrush(WCol(c, 0.5, .75)),
                        Math.Max(0.6, w0 * 0.12)), Line(mid));
                // In ribbed mode the whole outline also gets a thin darker stroke.
                dc.DrawGeometry(null, RoundPen(PlainBrush(WCol(c, -0.45, .35)),
                    Math.Max(0.5, w0 * 0.08)), body);
            }
        }
        private void DrawWeeds(DrawingContext dc)
        {
            // Kept and Turn are passed by ref through the foreach variable, which the language
            // allows only when Weed is a class. Each weed therefore keeps its own pair between
            // frames.
            foreach (var p in _weeds)
                SceneSprite.Draw(dc, Rotate(ref p.Kept, ref p.Turn,
                    d =>
                    {
                        DrawWeed(d, p);
                    }, 1));
        }

        private static void WLeaf(DrawingContext dc, double x, double y, double a, double len,
            double wd, Color col, bool round, Color? vein)
        {
            // Both transforms are pushed, so the leaf is drawn in local space pointing along
            // negative y from the origin. The two Pops at the end undo them.
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new RotateTransform(a * 180 / Math.PI));
            var c = PlainBrush(col);
            // A round leaf is an ellipse centred halfway along, 2·wd wide and len long.
            if (round) dc.DrawEllipse(c, null, new Point(0, -len / 2), wd, len / 2);
            else
            {
                var g = new StreamGeometry();
                using (var d = g.Open())
                {
                    // A pointed leaf is two mirrored cubic curves from the base to the tip at (0,
                    // -len), widest at about a quarter of the length.
                    d.BeginFigure(new Point(0, 0), true, true);
                    d.BezierTo(new Point(wd * 1.2, -len * 0.25), new Point(wd * 0.9, -len * 0.7), new Point(0, -len), true, false);
                    d.BezierTo(new Point(-wd * 0.9, -len * 0.7), new Point(-wd * 1.2, -len * 0.25), new Point(0, 0), true, false);
                }
                g.Freeze();
                dc.DrawGeometry(c, null, g);
            }
            if (vein != null)
            {
                var vc = PlainBrush(vein.Value);
                // The midrib runs from 8% to 82% of the length. Its width is at least 0.5 and
                // otherwise 18% of wd.
                dc.DrawLine(RoundPen(vc, Math.Max(0.5, wd * 0.18)),
                    new Point(0, -len * 0.08), new Point(0, -len * 0.82));
                if (!round)
                    foreach (var (l, t) in new[] { (0.30, 0.35), (-0.35, 0.55), (0.25, 0.7) })
                        dc.DrawEllipse(vc, null, new Point(l * wd, -len * t), wd * 0.13, wd * 0.13);
            }
            dc.Pop();
            dc.Pop();
        }
        private void DrawWeed(DrawingContext dc, Weed p)
        {
            double w = _w, h = _h, s = _s,
                   x = p.X * w, y = p.Y * h, hpx = p.H * h;
            // The base colour is mixed toward (170, 205, 225) by a weight computed from how far
            // p.Y sits below 0.985, in units of 0.057, then scaled by 0.38.
            var col = Mix(p.C, (170, 205, 225), Cl((0.985 - p.Y) / 0.057) * 0.38);
            var R = p.Rs;
            switch (p.Type)
            {
                case "kelp":
                    // Kelp draws four ribbons and reads R[0..7]: R[i] for the lean and R[i+4] for
                    // the height. For example, strand 3 leans 0.69 plus up to ±0.075.
                    for (int i = 0; i < 4; i++)
                    {
                        double lean = -0.15 + i * 0.28 + (R[i] - 0.5) * 0.15;
                        var pts = WSpine(x + (i - 1.5) * hpx * 0.015, y, hpx * (0.6 + 0.4 * R[i + 4]),
                            lean, p.Ph + i * 0.9, s, 0.55 + i * 0.12, 16);
                        // Odd strands are mixed 14% toward black, so neighbouring ribbons
                        // alternate in shade.
                        WRibbon(dc, pts, hpx * 0.05,
                            i % 2 == 1 ? Mix(col, (0, 0, 0), 0.14) : col, p.Ph + i, 0.22, true);
                    }
                    break;
                case "wavy":
                    // Five strands spread evenly around x, leaning from -0.4 to +0.4 in steps of
                    // 0.2. Heights use R[0..4].
                    for (int i = 0; i < 5; i++)
                    {
                        double lean = (i - 2) * 0.2;
                        var pts = WSpine(x + (i - 2) * hpx * 0.04, y, hpx * (0.7 + 0.3 * R[i]),
                            lean, p.Ph + i * 0.7, s, 0.3, 16);
                        WRibbon(dc, pts, hpx * 0.028,
                            i % 2 == 1 ? Mix(col, (0, 0, 0), 0.12) : col, p.Ph + i * 2, 0.55, false);
                        var c = PlainBrush(WCol(col, -0.40, 0.5));
                        // The thin dark centre line skips the last spine point, stopping short of
                        // the tapered tip.
                        dc.DrawGeometry(null, RoundPen(c, Math.Max(0.5, hpx * 0.004)),
                            Line(pts.Take(pts.Length - 1).Select(t => new Point(t.x, t.y)).ToList()));
                    }
                    break;
                case "blades":
                {
                    // Six blades with wav set to 0 have smooth edges. Their ribbon phase is just
                    // the index i, and their spines use GullNx points.
                    for (int i = 0; i < 6; i++)
                    {
                        double lean = (i - 2.5) * 0.09;
                        var pts = WSpine(x + (i - 2.5) * hpx * 0.06, y, hpx * (0.55 + 0.45 * R[i]),
                            lean, p.Ph + i * 0.5, s, 0.5, GullNx);
                        WRibbon(dc, pts, hpx * 0.022,
                            i % 2 == 1 ? Mix(col, (0, 0, 0), 0.15) : col, i, 0.0, false);
                    }
                    break;
                }
                case "lobed":
                    for (int i = 0; i < 3; i++)
                    {
                        double lean = (i - 1) * 0.42;
                        // The middle stem (i = 1) gets full height and the two side stems 0.75 of
                        // it, leaning ±0.42.
                        var sp = WSpine(x + (i - 1) * hpx * 0.03, y, hpx * (i == 1 ? 1.0 : 0.75),
                            lean, p.Ph + i * 0.8, s, 0.22, 16);
                        var sc = PlainBrush(WCol(col, -0.35));
                        // A plain stalk runs from the base to spine point 2, and the lobed blade
                        // covers the rest of the spine from there, so the spine needs at least
                        // three points.
                        dc.DrawLine(RoundPen(sc, Math.Max(0.8, hpx * 0.02)),
                            new Point(x, y), new Point(sp[2].x, sp[2].y));
                        WLobe(dc, sp.Skip(2).ToArray(), hpx * 0.1,
                            i == 1 ? col : Mix(col, (0, 0, 0), 0.1));
                    }
                    break;
                default:
                {
                    // Ferns get three stems and every other type gets four. Each tuple is a lean
                    // and a fraction of the full height.
                    var leaves = p.Type == "fern"
                        ? new[] { (-0.10, 1.0), (0.35, 0.65), (-0.45, 0.5) }
                        : new[] { (0.0, 1.0), (-0.42, 0.72), (0.45, 0.7), (0.15, 0.5) };
                    var vein = WCol(col, p.Type == "fern" ? -0.35 : 0.35, 0.8);
                    foreach (var (lean, frac) in leaves)
                    {
                        var sp = WSpine(x, y, hpx * frac, lean,
                            p.Ph + Array.IndexOf(leaves, (lean, frac)) * 1.1, s, 0.38, GullNx);
                        var stroke = PlainBrush(WCol(col, -0.2));
                        dc.DrawGeometry(null, RoundPen(
                            stroke, Math.Max(0.8, hpx * (p.Type == "fern" ? 0.012 : 0.016)
                                     * (1.3 - Array.IndexOf(leaves, (lean, frac)) * 0.15))),
                            Line(sp.Select(t => new Point(t.x, t.y)).ToList()));
                        // Leaves start at spine point 2, leaving the lower stem bare.
                        for (int i = 2; i <= sp.Length - 1; i++)
                        {
                            var (lx, ly, la) = sp[i];
                            double frac2 = (double)i / (sp.Length - 1);
                            if (p.Type == "fern")
                            {
                                // Fern leaflets alternate sides by point parity. Their angle off
                                // the stem narrows from 0.8 toward 0.5 rad, and length and width
                                // shrink toward the tip.
                                int side = i % 2 == 1 ? 1 : -1;
                                WLeaf(dc, lx, ly, la + side * (0.8 - frac2 * 0.3),
                                    hpx * 0.15 * (1 - frac2 * 0.55), hpx * 0.022 * (1 - frac2 * 0.3),
                                    WCol(col, side > 0 ? 0.1 : -0.08), false, vein);
                            }
                            else
                                foreach (int side in new[] { 1, -1 })
                                    WLeaf(dc, lx, ly, la + side * (1 - frac2 * 0.25),
                                        hpx * 0.065 * (1 - frac2 * 0.4),
                                        hpx * 0.022 * (1 - frac2 * 0.3),
                                        WCol(col, side > 0 ? 0.14 : -0.10), true,
                                        i % 2 == 1 ? vein : (Color?)null);
                        }
                        // A single leaf along the last spine angle caps each stem. It is pointed
                        // for ferns and round otherwise.
                        var (ex, ey, ea) = sp[sp.Length - 1];
                        WLeaf(dc, ex, ey, ea, hpx * (p.Type == "fern" ? 0.10 : 0.06),
                            hpx * (p.Type == "fern" ? 0.018 : 0.022), WCol(col, 0.2),
                            p.Type != "fern", vein);
                    }
                    break;
                }
            }
        }

        // Lobed frond: a tapering blade with scalloped edges, a shaded lower
        // half, a midrib and paired veins at every other spine point.
        private static void WLobe(DrawingContext dc, (double x, double y, double a)[] P,
            double w0, (double r, double g, double b) c)
        {
            // The structure matches WRibbon, but the taper reaches zero once t ≥ 1/1.05, so the
            // last stretch of the spine has no width.
            int n = P.Length - 1;
            var up = new Point[n + 1];
            var dn = new Point[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                var (x, y, lean) = P[i];
                double taper = w0 * Math.Pow(Math.Sin(Math.PI * Math.Min(1, t * 1.05)), 0.8);
                // abs(sin(5.5πt)) bumps the width between 1 and 1.35 times the taper, giving the
                // scalloped edge. The 0.8 phase shift offsets the lower edge's scallops.
                double phase = 1 + 0.35 * Math.Abs(Math.Sin(t * Math.PI * 5.5));
                double phase2 = 1 + 0.35 * Math.Abs(Math.Sin(t * Math.PI * 5.5 + 0.8));
                double cos = Math.Cos(lean), sin = Math.Sin(lean);
                up[i] = new Point(x + cos * taper * phase, y + sin * taper * phase);
                dn[i] = new Point(x - cos * taper * phase2, y - sin * taper * phase2);
            }
            var body = Poly(up.Concat(dn.Reverse()).ToArray());
            dc.DrawGeometry(
                Grad(P[0].x, P[0].y, P[n].x, P[n].y,
                    (WCol(c, -0.30), 0), (WCol(c, 0.0), 0.5), (WCol(c, 0.18), 1.0)),
                null, body);
            dc.DrawGeometry(LobeShade, null, Poly(P.Select(p => new Point(p.x, p.y)).Concat(dn.Reverse()).ToArray()));
            var lc = PlainBrush(WCol(c, -0.40, .8));
            // The midrib drops the last spine point.
            dc.DrawGeometry(null, RoundPen(lc, Math.Max(0.6, w0 * 0.1)),
                            Line(P.Take(n).Select(p => new Point(p.x, p.y)).ToList()));
            var vc = RoundPen(lc, Math.Max(0.5, w0 * 0.06));
            // Veins go at even points 2, 4, … below n-1, one curve to each side. Each curve bends
            // out across the blade and ends half a taper along the perpendicular direction.
            for (int i = 2; i < n - 1; i += 2)
            {
                var (x, y, lean) = P[i];
                double t = (double)i / n;
                double taper = w0 * Math.Pow(Math.Sin(Math.PI * t), 0.8) * 0.9;
                foreach (int side in new[] { 1, -1 })
                {
                    var g = Path(ctx =>
                    {
                        ctx.BeginFigure(new Point(x, y), false, false);
                        ctx.QuadraticBezierTo(
                            new Point(x + Math.Cos(lean) * taper * 0.5 * side,
                                      y + Math.Sin(lean) * taper * 0.5 * side),
                            new Point(x + Math.Cos(lean) * taper * side + Math.Sin(lean) * taper * 0.5,
                                      y + Math.Sin(lean) * taper * side - Math.Cos(lean) * taper * 0.5),
                            true, false);
                    });
                    dc.DrawGeometry(null, vc, g);
                }
            }
        }

        private void DrawAnemones(DrawingContext dc)
        {
            for (int a = 0; a < Anem.Length; a++)
            {
                // The for loop variable is shared across iterations, so a per-iteration copy is
                // what each callback captures. Without it every lambda would see the final value.
                int n = a;
                SceneSprite.Draw(dc, Rotate(ref _anemKept[n], ref _anemTurn[n], c => DrawAnemone(c, n), 1));
            }
        }

        private void DrawAnemone(DrawingContext dc, int n)
        {
            double w = _w, h = _h, s = _s;
            // Anem supplies position and size as fractions of width and height, plus hex strings
            // for the body and tip colours. Slot n of _anemKept and _anemTurn belongs to entry n.
            var (xf, yf, sizef, colour, vein) = Anem[n];
            double x = xf * w, y = yf * h, size = sizef * h;
            var bc = HexBrush(colour);
            var vc = HexBrush(vein);
            dc.DrawEllipse(bc, null, new Point(x, y - size * 0.3), size * 0.42, size * 0.38);
            var pen = RoundPen(bc, size * 0.12);
            for (int i = 0; i < 15; i++)
            {
                // The 15 tentacle roots spread from -0.08π to -0.92π radians, across the upper rim
                // of the body ellipse. For example, i = 7 gives -π/2, straight up.
                double ang = -Math.PI * (0.08 + 0.84 * (i / 14.0));
                double ox = x + Math.Cos(ang) * size * 0.42;
                double oy = y - size * 0.55 + Math.Sin(ang) * size * 0.12;
                // The sway phase advances with _s and is offset by 2 per anemone and 0.45 per
                // tentacle, so neighbours never move in lockstep.
                double sway = Math.Sin(s * 1.3 + n * 2 + i * 0.45) * 0.40;
                // Tentacle length varies between 0.65 and 1.05 times size.
                double len = size * (0.85 + 0.2 * Math.Sin(i * 2.3));
                double fx = ox + Math.Cos(ang) * len * 0.55 + sway * len * 0.5;
                double fy = oy - len * 0.85 + Math.Abs(Math.Cos(ang)) * len * 0.3;
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(new Point(ox, oy), false, false);
                    ctx.QuadraticBezierTo(
                        new Point(ox + Math.Cos(ang) * len * 0.3, oy - len * 0.5),
                        new Point(fx, fy), true, false);
                }
                g.Freeze();
                dc.DrawGeometry(null, pen, g);
                // Each tentacle tip gets a dot in the vein colour.
                dc.DrawEllipse(vc, null, new Point(fx, fy), size * 0.075, size * 0.075);
            }
        }

        private void DrawFish(DrawingContext dc, Fish f)
        {
            double w = _w, h = _h, s = _s;
            double L = f.L * w;
            double xx = f.X * w;
            // The vertical position bobs by ±0.4% of the height as _s advances, with f.Ph
            // offsetting each fish.
            double yy = f.Y * h + Math.Sin(s * 0.9 + f.Ph) * h * 0.004;
            // The body is built in unit space and passed scale L. The matrix below maps it to
            // screen size and position.
            var k = Rotate(ref f.Kept, ref f.Turn, c => DrawFishBody(c, f), L);
            // f.Dir multiplies only the horizontal scale, so a negative value mirrors the fish
            // left to right. The Pop afterwards removes the transform.
            dc.PushTransform(new MatrixTransform(f.Dir * L, 0, 0, L, xx, yy));
            SceneSprite.Draw(dc, k);
            dc.Pop();
        }
    }
}

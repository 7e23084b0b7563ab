/*
 * Paints three kinds of sea creatures in WPF: a detailed reef fish, a school of simple fish and a
 * ray. Each method works in a local unit space that it maps to the screen with transforms. It then
 * draws back to front, so shapes painted later cover earlier ones. Motion comes from the shared
 * clock `_s` fed into sine terms, with per-fish phase `Ph` keeping fish out of step. Every
 * `PushClip` and `PushTransform` is matched by a `Pop` in the same method, so the drawing context
 * is left as it was found.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelin.Learning.Scenes.Ogygia
{
    public sealed partial class OgygiaWeather
    {
        /// <summary>
        /// Draws one fish in its own unit space, where the eye sits near x = 0.33 and the tail
        /// reaches about x = -0.78. Shapes are painted back to front: tail, dorsal and anal fins,
        /// fin spots, body with its type patterns and shading, then mane or pectoral fin, eye and
        /// mouth. Fins drawn before the body have their bases hidden by it. Patterns switch on
        /// `f.Type` strings; a type with no matching case simply gets no extra marking.
        /// </summary>
        private void DrawFishBody(DrawingContext dc, Fish f)
        {
            var T = FT[f.Type];
            double t = _s;
            // Tail sway ranges over ±0.06 units. For example, when the sine is 1 the upper tail
            // tip moves from (-0.78, -0.27) to (-0.72, -0.27).
            double wag = Math.Sin(t * 7 + f.Ph) * 0.06;
            double hT = T.HT, hB = T.HB, nose = T.Nose, ny = 0.03;
            // The painter holds the shared shape values, so the local helpers below only pass
            // per-call positions and colours.
            var paint = new FishPainter { dc = dc, wag = wag, hT = hT, hB = hB, nose = nose, ny = ny, T = T };
            void Fin(Geometry p, string c, string? e, double ew) => paint.FillEdged(p, c, e, ew);
            void Band(double bx, double bw, double cv, Brush col) => paint.Band(bx, bw, cv, col);
            void Gill(double x0, string col, string? rim) => paint.TailFan(x0, col, rim);

            // tail fin (caudal)
            var tail = Path(c =>
            {
                c.BeginFigure(new Point(-0.35, 0), true, true);
                c.QuadraticBezierTo(new Point(-0.58, -0.17 + wag), new Point(-0.78 + wag, -0.27), true, true);
                c.QuadraticBezierTo(new Point(-0.6, -0.06 + wag), new Point(-0.36, 0), true, true);
                c.QuadraticBezierTo(new Point(-0.6, 0.06 + wag), new Point(-0.78 + wag, 0.27), true, true);
                c.QuadraticBezierTo(new Point(-0.58, 0.17 + wag), new Point(-0.35, 0), true, true);
            });
            // Tail colours fall back to the general fin colours: a null `Tc` uses `Fin`, a null
            // `Te` uses `Fe`, and an edge width of zero or less uses `Ew`.
            Fin(tail, T.Tc ?? T.Fin, T.Te ?? T.Fe, T.Tew > 0 ? T.Tew : T.Ew);

            // Clipping to the tail outline lets the marks below be drawn past the fin edges and
            // still be trimmed to the fin shape.
            dc.PushClip(tail);

            if (f.Type == "moorish")
            {
                var eye = LPen("#2a2830", 0.04);
                // Three dark strokes across the tail, each bowing 0.05 back at mid-height and
                // swaying at a quarter of the tail's wag.
                foreach (var u in new[] { -0.44, -0.52, -0.6 })
                    dc.DrawGeometry(null, eye, Path(c =>
                    {
                        c.BeginFigure(new Point(u, -0.3), false, false);
                        c.QuadraticBezierTo(new Point(u - 0.05, 0.02 + wag / 4), new Point(u, 0.32), true, true);
                    }));
            }
            else if (f.Type == "longnose")
            {
                // One thick dark stroke running back along the tail. Its far end moves with the
                // full wag and its start with only 0.3 of it, so it bends as the tail sways.
                dc.DrawGeometry(null, LPen("#2a2426", 0.08), Path(c =>
                {
                    c.BeginFigure(new Point(-0.5 - wag * 0.3, -0.13), false, false);
                    c.QuadraticBezierTo(new Point(-0.97 - wag * 0.6, -0.03), new Point(-1.12 - wag, 0.05), true, true);
                }));
            }
            else if (T.Lion)
            {
                var venom = HexBrush("#f0a050");
                // A 7 × 4 grid of orange dots. Spacing grows with column `m`, so the dots fan out
                // toward the tip: at m = 4 and r = 3 the dot sits at y = 0.216 + wag.
                for (int r = -3; r <= 3; r++)
                    for (int m = 1; m <= 4; m++)
                        dc.DrawEllipse(venom, null, new Point(-0.33 - m * 0.075, r * 0.018 * m + wag * m / 4), 0.011, 0.011);
            }
            else
            {
                // Five faint lines fanning from a 0.02 spacing at the tail root to a 0.1 spacing
                // near x = -0.58.
                var stripe = LPen(Fixed(255, 255, 255, 0.22), 0.012);
                for (int i = -2; i <= 2; i++)
                    dc.DrawLine(stripe, new Point(-0.36, i * 0.02), new Point(-0.58, i * 0.1 + wag));
            }
            // Ends the tail clip pushed above; every branch draws inside it.
            dc.Pop();

            // dorsal and anal fins
            var df = Path(c =>
            {
                c.BeginFigure(new Point(0.12, -hT), true, true);
                c.QuadraticBezierTo(new Point(-0.05, -hT - 0.12), new Point(-0.2, -hT), true, true);
                c.QuadraticBezierTo(new Point(-0.08, -hT + 0.07), new Point(0.1, -hT * 0.3), true, true);
            });
            // Anal fin outline, built from the bottom half-height `hB`. It is drawn for every
            // type.
            var af = Path(c =>
            {
                c.BeginFigure(new Point(0.02, hB), true, true);
                c.QuadraticBezierTo(new Point(-0.14, hB + 0.1), new Point(-0.28, hB * 0.85), true, true);
                c.QuadraticBezierTo(new Point(-0.18, hB * 0.5), new Point(0.06, hB * 0.3), true, true);
            });
            // Lion types replace the dorsal outline with ten separate spines.
            if (T.Lion)
            {
                var fill = Fixed(253, 232, 218, 0.9);
                var rib = LPen("#fff6ee", 0.016);
                var tip = LPen("#ff6a2a", 0.02);
                for (int r = 0; r < 10; r++)
                {
                    // Spine bases step back from x = 0.22 to x = -0.302. Bases nearest r = 3.5 sit
                    // highest: r = 0 gives -0.85·hT, while r = 3 or 4 gives -0.91·hT.
                    double baseX = 0.22 - r * 0.058;
                    double bY = -hT * (0.92 - Math.Abs(r - 3.5) * 0.02);
                    // Each tip leans 0.08 back from its base and sits 0.018 lower per spine, with
                    // a small sway of ±0.012.
                    double tipX = baseX - 0.08, tipY = -hT - 0.3 + r * 0.018 + Math.Sin(t * 2 + r) * 0.012;
                    dc.DrawGeometry(fill, null, Poly(new Point(baseX, bY), new Point(tipX, tipY), new Point(baseX - 0.06, bY + 0.02)));
                    dc.DrawLine(rib, new Point(baseX, bY), new Point(tipX, tipY));
                    for (int m = 1; m <= 3; m++)
                    {
                        // Puts three short orange dashes on each spine, starting at 25%, 50% and
                        // 75% of its length, each 7% of the spine long.
                        double p = m / 4.0;
                        dc.DrawLine(tip,
                            new Point(baseX + (tipX - baseX) * p, bY + (tipY - bY) * p),
                            new Point(baseX + (tipX - baseX) * (p + 0.07), bY + (tipY - bY) * (p + 0.07)));
                    }
                }
            }
            else if (T.Spiky)
            {
                // A saw-tooth dorsal fin made of straight segments, closed by a curve back to the
                // body.
                var sp = Path(c =>
                {
                    c.BeginFigure(new Point(0.24, -hT * 0.85), true, true);
                    c.LineTo(new Point(0.22, -hT - 0.08), true, true);
                    c.LineTo(new Point(0.16, -hT * 0.95), true, true);
                    c.LineTo(new Point(0.1, -hT - 0.06), true, true);
                    c.LineTo(new Point(0.04, -hT * 0.95), true, true);
                    c.LineTo(new Point(-0.02, -hT - 0.07), true, true);
                    c.LineTo(new Point(-0.12, -hT * 0.9), true, true);
                    c.LineTo(new Point(-0.2, -hT * 0.8), true, true);
                    c.QuadraticBezierTo(new Point(-0.05, -hT * 0.55), new Point(0.1, -hT * 0.3), true, true);
                });
                dc.DrawGeometry(HexBrush(T.Fin), null, sp);
                var spineLine = LPen(Fixed(255, 255, 255, 0.35), 0.012);
                // Eight pale spine lines, 0.068 apart, starting at x = 0.2.
                for (int i = 0; i < 8; i++)
                {
                    double sx = 0.2 - i * 0.068;
                    dc.DrawLine(spineLine,
                        new Point(sx - 0.02, -hT * 0.85),
                        new Point(sx - 0.012, -hT - 0.08));
                }
            }
            else if (f.Type == "longnose")
            {
                // Longnose has its own tall dorsal fin, rising 0.42 above the body top at its
                // control point.
                var dors = Path(c =>
                {
                    c.BeginFigure(new Point(0.42, -hT * 0.8), true, true);
                    c.QuadraticBezierTo(new Point(-0.05, -hT - 0.42), new Point(-0.4, -hT * 0.5), true, true);
                    c.QuadraticBezierTo(new Point(-0.18, -hT * 0.3), new Point(0.2, -hT * 0.45), true, true);
                    c.QuadraticBezierTo(new Point(0.31, -hT * 0.6), new Point(0.42, -hT * 0.8), true, true);
                });
                dc.DrawGeometry(HexBrush(T.Fin), null, dors);
                var rays = LPen("#f0a800", 0.012);
                // Nine yellow rays, 0.06 apart, drawn over that fin.
                for (int i = 0; i < 9; i++)
                {
                    double sx = 0.2 - i * 0.06;
                    dc.DrawLine(rays,
                        new Point(sx - 0.04, -hT * 0.85),
                        new Point(sx - 0.03, -hT - 0.14));
                }
            }
            else
            {
                Fin(df, T.Fin, T.Fe, T.Ew);
            }
            // A null `Af` falls back to the general fin colour.
            Fin(af, T.Af ?? T.Fin, T.Fe, T.Ew);

            // eye spot on the base color, behind the fin
            switch (f.Type)
            {
                // Angel: dark blue spot with a light blue rim on the rear top edge.
                case "angel": dc.DrawEllipse(HexBrush("#12306f"), LPen("#7fd4ff", 0.012), new Point(-0.24, -hT - 0.01), 0.05, 0.05); break;
                case "rosy": dc.DrawEllipse(HexBrush("#1a2a6a"), null, new Point(-0.14, -hT - 0.1), 0.035, 0.035); break;
                // Longnose: spot just below the bottom edge at `hB + 0.03`.
                case "longnose": dc.DrawEllipse(HexBrush("#1a1414"), null, new Point(-0.24, hB + 0.03), 0.045, 0.045); break;
                case "mandarin":
                    {
                        var ginger = HexBrush("#ff5a1a");
                        RotEllipse(dc, ginger, -0.08, -hT - 0.06, 0.05, 0.03, 0.3);
                        dc.DrawEllipse(ginger, null, new Point(0.06, -hT - 0.04), 0.03, 0.02);
                        break;
                    }
            }

            // An optional thin filament that curves up and back from near the point (nose, 0),
            // reaching 0.55 above the body top.
            if (T.Fil)
                dc.DrawGeometry(null, LPen("#2a2830", 0.013), Path(c =>
                {
                    c.BeginFigure(new Point(nose - 0.02, -hT * 0.62), false, false);
                    c.BezierTo(new Point(nose - 0.1, -hT - 0.26), new Point(nose - 0.04, -hT - 0.46), new Point(nose - 0.2, -hT - 0.55), true, true);
                }));

            // snout: bold dark wedge
            if (T.Snout)
                dc.DrawGeometry(HexBrush("#1a1414"), null, Path(c =>
                {
                    c.BeginFigure(new Point(0.4, -0.06), true, true);
                    c.LineTo(new Point(0.86, -0.008), true, true);
                    c.QuadraticBezierTo(new Point(0.88, 0), new Point(0.86, 0.008), true, true);
                    c.LineTo(new Point(0.4, 0.06), true, true);
                }));

            // Open, unfilled curve helper: it gives a line for stroking only, never a filled area.
            Geometry Curve(double x0, double y0, double qx, double qy, double x1, double y1) => Path(c =>
            {
                c.BeginFigure(new Point(x0, y0), false, false);
                c.QuadraticBezierTo(new Point(qx, qy), new Point(x1, y1), true, true);
            });

            // `Pt` pulls both control points in toward the midline (0.2 of the height instead of
            // about 0.6), so the body narrows to a sharper point at (nose, 0).
            var c1 = T.Pt ? new Point(nose - 0.1, -hT * 0.2) : new Point(nose - 0.01, -hT * 0.62);
            var c2 = T.Pt ? new Point(nose - 0.1, hB * 0.2) : new Point(nose - 0.01, hB * 0.58);
            // The body outline runs from the front top round through (nose, 0) and back along the
            // bottom, closing at x = 0.34.
            var body = Path(c =>
            {
                c.BeginFigure(new Point(0.32, -0.02), true, true);
                c.QuadraticBezierTo(new Point(0.22, -hT * 0.55), new Point(-0.12, -hT * 0.62), true, true);
                c.QuadraticBezierTo(c1, new Point(nose, 0), true, true);
                c.QuadraticBezierTo(c2, new Point(-0.12, hB * 0.58), true, true);
                c.QuadraticBezierTo(new Point(0.22, hB * 0.55), new Point(0.34, 0.02), true, true);
            });
            dc.DrawGeometry(HexBrush(T.Base), null, body);
            // Everything until the matching Pop is clipped to the body. Patterns can therefore use
            // full-height shapes (y from -0.5 to 0.5) without spilling outside the body.
            dc.PushClip(body);
            var white = Brushes.White;

            switch (f.Type)
            {
                case "clown":
                    Band(0.3, 0.048, 0.07, white);
                    Band(0.03, 0.068, 0.05, white);
                    Band(-0.27, 0.04, 0.04, white);
                    break;
                case "angel":
                    // Two sets of eight curved seams, yellow then light blue. The blue set is
                    // offset 0.035 forward, so it falls between the yellow ones at a 0.075
                    // spacing.
                    var seam = LPen("#ffd23f", 0.03);
                    for (int i = 0; i < 8; i++)
                    {
                        double sx = -0.36 + i * 0.075;
                        dc.DrawGeometry(null, seam, Curve(sx + 0.04, -0.5, sx + 0.1, 0, sx, 0.5));
                    }
                    var halftone = LPen("#6fd0ff", 0.014);
                    for (int i = 0; i < 8; i++)
                    {
                        double sx = -0.325 + i * 0.075;
                        dc.DrawGeometry(null, halftone, Curve(sx + 0.04, -0.5, sx + 0.1, 0, sx, 0.5));
                    }
                    Gill(0.3, "#ffd23f", "#1f5fc4");
                    dc.DrawEllipse(HexBrush("#ffe680"), null, new Point(0.44, SunX), 0.06, 0.04);
                    break;
                case "butter":
                    // A yellow radial fill over the rear half of the body, from x = -0.6 to 0.
                    dc.DrawRectangle(
                        RGrad(-0.26, 0.1, 0.3, 0.3,
                            ((255, 210, 63), 1.0, 0.0),
                            ((255, 210, 63), 0.9, 0.65),
                            ((255, 210, 63), 0.0, 1.0)),
                        null, new Rect(-0.6, -0.5, 0.6, 1));
                    var fork = LPen("#2a2630", 0.026);
                    // Six dark curved forks, 0.08 apart, starting at x = 0.24.
                    for (int i = 0; i < 6; i++)
                    {
                        double fk = 0.24 - i * 0.08;
                        dc.DrawGeometry(null, fork, Curve(fk, -0.5, fk - 0.16, -0.05, fk - 0.1, 0.5));
                    }
                    Band(0.33, 0.035, 0.03, HexBrush("#2a2630"));
                    dc.DrawGeometry(null, LPen("#2a2630", 0.035), Curve(-0.28, -0.05, -0.34, 0.1, -0.28, 0.3));
                    break;
                case "rosy":
                    Gill(0.36, "#2a6fd6", "#bfe6ff");
                    // specks
                    var speckFill = Fixed(255, 255, 255, 0.8);
                    // Fixed speck positions in body units, mostly on the upper half.
                    var specks = new[] { (0.2, -0.2), (0.12, -0.26), (0.05, -0.18), (-0.02, -0.25), (-0.1, -0.16),
                        (0.16, -0.08), (0.08, -0.1), (-0.05, -0.06), (-0.16, -0.22), (0, 0.02), (-0.12, 0), (0.1, 0.04), (-0.2, -0.08), (0.22, -0.02) };
                    foreach (var (dx, dy) in specks)
                        dc.DrawEllipse(speckFill, null, new Point(dx, dy), 0.014, 0.014);
                    RotEllipse(dc, HexBrush("#ffd0d8"), -0.04, 0.16, 0.08, 0.05, 0.3);
                    break;
                case "lion":
                    var venomPen = LPen("#fff0e2", 0.026);
                    // Thirteen wavy pale stripes, 0.065 apart, from x = -0.39 to 0.39. Each is an
                    // S-shaped cubic curve from top to bottom.
                    for (int i = -6; i <= 6; i++)
                    {
                        double vx = i * 0.065;
                        dc.DrawGeometry(null, venomPen, Path(c =>
                        {
                            c.BeginFigure(new Point(vx, -0.5), false, false);
                            c.BezierTo(new Point(vx + 0.05, -0.2), new Point(vx - 0.05, 0.15), new Point(vx + 0.01, 0.5), true, true);
                        }));
                    }
                    Gill(0.4, "#ff7a3a", null);
                    break;
                case "pink":
                    var lacy = Fixed(255, 238, 244, 0.7);
                    foreach (var lx in new[] { 0.2, -0.03, -0.24 })
                        Band(lx, 0.03, 0.05, lacy);
                    dc.DrawGeometry(null, LPen("#d06888", 0.014), Curve(0.28, -hT * 0.5, 0.2, 0.02, 0.3, hB * 0.6));
                    break;
                case "mandarin":
                    var wave = HexBrush("#1a4fa8");
                    var wave2 = HexBrush("#22a8ee");
                    var wpos = new[] { (0.2, -0.1, 0.07, 0.05), (0.05, 0.08, 0.08, 0.05), (-0.08, -0.12, 0.07, 0.06),
                        (-0.2, 0.06, 0.06, 0.05), (0.12, -0.2, 0.05, 0.03), (-0.02, 0.18, 0.06, 0.04), (0.3, 0.05, 0.04, 0.05), (-0.25, -0.1, 0.04, 0.04) };
                    // Each blob stacks three shapes: a rotated dark ellipse, a dark bump on its
                    // lower front, and a smaller light ellipse slightly up and back. The loop
                    // index is also used as the rotation.
                    for (int i = 0; i < wpos.Length; i++)
                    {
                        var (wx, wy, ww, wh) = wpos[i];
                        RotEllipse(dc, wave, wx, wy, ww, wh, i);
                        dc.DrawEllipse(wave, null, new Point(wx + ww * 0.8, wy + wh * 0.5), wh * 0.5, wh * 0.6);
                        RotEllipse(dc, wave2, wx - ww * 0.1, wy - wh * 0.1, ww * 0.72, wh * 0.65, i);
                    }
                    break;
                case "longnose":
                    // Two triangles from near x = 0.52 split the front: dark over the top and
                    // light over the bottom.
                    dc.DrawGeometry(HexBrush("#1a1414"), null, Poly(new Point(0.52, 0), new Point(0.14, -0.5), new Point(0.7, -0.5)));
                    dc.DrawGeometry(HexBrush("#f6ece2"), null, Poly(new Point(0.52, 0.02), new Point(0.2, 0.5), new Point(0.7, 0.5)));
                    break;
                case "moorish":
                    var stripeBodyColor = HexBrush("#2a2830");
                    // Two dark curved bands, one near x = 0.15 and one near x = -0.2, plus a thin
                    // band near the head.
                    dc.DrawGeometry(stripeBodyColor, null, Path(c =>
                    {
                        c.BeginFigure(new Point(0.28, -0.5), true, true);
                        c.QuadraticBezierTo(new Point(0.08, -0.05), new Point(0.16, 0.5), true, true);
                        c.LineTo(new Point(0.02, 0.5), true, true);
                        c.QuadraticBezierTo(new Point(-0.04, -0.05), new Point(0.14, -0.5), true, true);
                    }));
                    dc.DrawGeometry(stripeBodyColor, null, Path(c =>
                    {
                        c.BeginFigure(new Point(-0.02, -0.5), true, true);
                        c.QuadraticBezierTo(new Point(-0.26, 0), new Point(-0.2, 0.5), true, true);
                        c.LineTo(new Point(-0.36, 0.5), true, true);
                        c.QuadraticBezierTo(new Point(-0.38, 0), new Point(-0.18, -0.5), true, true);
                    }));
                    Band(0.36, 0.028, 0.02, stripeBodyColor);
                    break;
            }

            // Vertical shading over the whole body: 10% white at the top, fading to clear at 55%
            // of the height, then 16% dark blue at the bottom. The rectangle is larger than any
            // body and is trimmed by the clip.
            dc.DrawRectangle(
                Grad(0, -hT, 0, hB,
                    (Rgba((255, 255, 255), 0.1), 0.0),
                    (Rgba((0, 0, 0), 0.0), 0.55),
                    (Rgba((10, 20, 60), 0.16), 1.0)),
                null, new Rect(-0.6, -0.6, 1.6, 1.2));
            var scale = LPen(Fixed(255, 255, 255, 0.3), 0.011);
            var spots = new[] { (0.12, -0.06), (-0.04, 0.04), (-0.14, -0.1), (0.04, 0.14), (-0.22, 0.08), (0.18, 0.1) };
            // Each spot gets two small arcs, the second shifted by (0.03, 0.012), to suggest
            // overlapping scales.
            foreach (var (scx, scy) in spots)
            {
                dc.DrawGeometry(null, scale, Arc(scx, scy, 0.022, 0.3, Math.PI - 0.3));
                dc.DrawGeometry(null, scale, Arc(scx + 0.03, scy + 0.012, 0.022, 0.3, Math.PI - 0.3));
            }
            // upper-left shine
            dc.DrawGeometry(null, LPen(Fixed(255, 255, 255, 0.4), 0.028),
                Curve(0.3, -hT * 0.64, 0.06, -hT * 0.86, -0.22, -hT * 0.58));

            // Pop must come before the mane and pectoral fin, so those can extend outside the
            // body.
            dc.Pop(); // body clip

            // lion mane above the body
            if (T.Lion)
            {
                var mane = Fixed(253, 232, 218, 0.92);
                var manePen = HexBrush("#f0a050");
                // Six mane triangles fan out from (0.16, 0.08), each 0.26 radians wide. Without
                // the sine wobble, each one starts where the previous one ends, covering 0.6 to
                // 2.16 radians at radius 0.36.
                for (int r = 0; r < 6; r++)
                {
                    double ang = 0.6 + r * 0.26 + Math.Sin(t * 2 + r) * 0.05;
                    double mr = 0.36;
                    dc.DrawGeometry(mane, null,
                        Poly(new Point(0.16, 0.08),
                            new Point(0.16 - Math.Cos(ang) * mr, 0.08 + Math.Sin(ang) * mr),
                            new Point(0.16 - Math.Cos(ang + 0.26) * mr, 0.08 + Math.Sin(ang + 0.26) * mr)));
                    // Three dots along each triangle's centre line, at 29%, 59% and 88% of the
                    // radius (m/3.4).
                    for (int m = 1; m <= 3; m++)
                        dc.DrawEllipse(manePen, null,
                            new Point(0.16 - Math.Cos(ang + 0.13) * mr * m / 3.4, 0.08 + Math.Sin(ang + 0.13) * mr * m / 3.4),
                            0.011, 0.011);
                }
            }
            else
            {
                // pectoral fin
                dc.PushTransform(new TranslateTransform(0.15, 0.06));
                // The rotate is pushed after the translate, so it turns around the fin root at
                // (0.15, 0.06). The angle sways between 0.30 and 0.60 radians and is converted to
                // degrees because RotateTransform takes degrees.
                dc.PushTransform(new RotateTransform((0.45 + Math.Sin(t * 5 + f.Ph) * 0.15) * 180 / Math.PI));
                dc.DrawEllipse(HexBrush(T.Pec ?? T.Fin), null, new Point(-0.08, 0), 0.1, 0.045);
                var prayPec = LPen(Fixed(255, 255, 255, 0.35), 0.01);
                dc.DrawLine(prayPec, new Point(-0.02, 0), new Point(-0.15, -0.015));
                dc.DrawLine(prayPec, new Point(-0.02, 0.012), new Point(-0.15, 0.02));
                dc.Pop();
                // Two Pops, one for each transform pushed above.
                dc.Pop();
            }

            // Big eye above the fins and body.
            double eX = T.Pt ? 0.3 : 0.33, eY = T.Pt ? -hT * 0.12 : -hT * 0.22;
            // White eye, then a pupil set slightly forward, then a small highlight up and forward;
            // the eye is drawn last so it sits on top of everything.
            dc.DrawEllipse(Brushes.White, null, new Point(eX, eY), 0.058, 0.058);
            dc.DrawEllipse(Pupil, null, new Point(eX + 0.012, eY + 0.002), 0.036, 0.036);
            dc.DrawEllipse(Brushes.White, null, new Point(eX + 0.024, eY - 0.012), 0.012, 0.012);

            // The mouth is a short curve near (nose, ny), drawn only when there is no snout wedge
            // covering that area.
            if (!T.Snout)
                dc.DrawGeometry(null, LPen(Fixed(40, 20, 20, 0.55), 0.014), Curve(nose - 0.005, ny + 0.025, nose - 0.05, ny + 0.055, nose - 0.08, ny + 0.04));
        }

        /// <summary>
        /// Draws each fish in the school at a shared moving anchor (`_schoolX`, `cy`), offset by
        /// its own position. Sizes use the view width, so a fish keeps its proportions when only
        /// the height changes.
        /// </summary>
        private void DrawSchool(DrawingContext dc)
        {
            double w = _w, h = _h, t = _s;
            // The school's vertical centre drifts slowly between 78% and 82% of the height.
            double cy = 0.8 + 0.02 * Math.Sin(t * 0.2);
            foreach (var f in _school)
            {
                double sz = f.L * w;
                // The horizontal offset is multiplied by the facing, so fish turning round also
                // mirror their place in the school.
                var fx = f.Ox * f.Fd;
                double sx = (_schoolX + fx) * w;
                double sy = (cy + f.Oy + 0.004 * Math.Sin(t * 1.3 + f.Ph)) * h;
                // Faster and wider tail beat than the detailed fish (11 vs 7, ±0.08), and it moves
                // only the tail.
                double wag = Math.Sin(t * 11 + f.Ph) * 0.08;
                // keep a minimum horizontal scale so a near-zero facing
                // (Fd ~ 0) never flattens the fish to a line
                double fd = Math.Abs(f.Fd) < 0.15
                    ? 0.15 * Math.Sign(f.Fd == 0 ? 1 : f.Fd)
                    : f.Fd;
                // Example: Fd = 0.05 becomes 0.15, Fd = -0.05 becomes -0.15, and Fd = 0 becomes
                // 0.15, so the fish is never drawn with zero width.
                double scX = fd * sz;
                // Scales x by the clamped facing times size and y by size, then moves to the
                // screen position. A negative facing mirrors the fish.
                dc.PushTransform(new MatrixTransform(scX, 0, 0, sz, sx, sy));
                dc.DrawGeometry(SchoolTail, null, Poly(
                    new Point(-0.35, 0), new Point(-0.58, -0.17 + wag), new Point(-0.58, 0.17 + wag)));
                dc.DrawEllipse(SchoolBody, null, new Point(0.02, 0), 0.45, 0.17);
                dc.DrawEllipse(SchoolEye, null, new Point(0.3, -0.03), 0.045, 0.045);
                dc.Pop();
            }
        }

        /// <summary>
        /// Draws one ray whose size is 7.5% of the view width, positioned from `_rayX`/`_rayY` as
        /// fractions of the view and bobbing ±0.5% of the height.
        /// </summary>
        private void DrawRay(DrawingContext dc)
        {
            double w = _w, h = _h, t = _s;
            double r = w * 0.075;
            double cx = _rayX * w;
            double cy = _rayY * h + Math.Sin(t * 0.5) * h * 0.005;
            // The negative x scale mirrors the ray, so its local +x head points to the left on
            // screen.
            dc.PushTransform(new MatrixTransform(-r, 0, 0, r, cx, cy));
            // The tail is an open cubic curve. Its three control heights use phase-shifted sines,
            // which send a ripple along it.
            dc.DrawGeometry(null, LPen("#3d5566", 0.012), Path(c =>
            {
                c.BeginFigure(new Point(-0.25, 0), false, false);
                c.BezierTo(new Point(-0.5, 0.02 + 0.03 * Math.Sin(t * 2)),
                           new Point(-0.75, -0.02 + 0.03 * Math.Sin(t * 2 + 1)),
                           new Point(-0.95, 0.01 * Math.Sin(t * 2 + 2)), true, true);
            }));
            double beat = Math.Sin(t * 1.5);
            // Both wing tips move the same way each beat: at beat = 1 the tips are at -0.28 and
            // 0.13, and at beat = -1 they are at -0.10 and 0.35. The whole outline flaps up and
            // down together.
            double ty = -0.19 - 0.09 * beat, by = 0.24 - 0.11 * beat;
            var body = Path(c =>
            {
                c.BeginFigure(new Point(0.33, 0), true, true);
                c.BezierTo(new Point(0.3, -0.07), new Point(0.12, ty * 0.8), new Point(-0.02, ty), true, true);
                c.QuadraticBezierTo(new Point(-0.08, ty * 0.4), new Point(-0.27, 0), true, true);
                c.QuadraticBezierTo(new Point(-0.08, by * 0.4), new Point(-0.02, by), true, true);
                c.BezierTo(new Point(0.12, by * 0.8), new Point(0.3, 0.07), new Point(0.33, 0), true, true);
            });
            dc.DrawGeometry(RayBody, LPen(Fixed(255, 255, 255, 0.3), 0.01), body);
            // The back shading and glints are clipped to the outline, so they follow the flapping
            // shape.
            dc.PushClip(body);
            dc.DrawEllipse(Fixed(40, 60, 75, 0.35), null, new Point(0.05, 0), 0.22, 0.05);
            var glint = Fixed(220, 240, 245, 0.35);
            foreach (var (gx, gy) in new[] { (0.1, -0.08), (-0.02, 0.1), (0.14, 0.06), (-0.05, -0.05), (0.02, 0.16) })
                dc.DrawEllipse(glint, null, new Point(gx, gy), 0.012, 0.012);
            dc.Pop();
            var eye = HexBrush("#1b2a36");
            // The eyes are drawn after the clip Pop, but still inside the mirror transform, which
            // the final Pop removes.
            dc.DrawEllipse(eye, null, new Point(0.22, -0.035), 0.012, 0.012);
            dc.DrawEllipse(eye, null, new Point(0.22, 0.035), 0.012, 0.012);
            dc.Pop();
        }
    }
}

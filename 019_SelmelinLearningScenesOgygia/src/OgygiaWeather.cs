/*
 * Paints an animated sunset scene of sea, pier vines and foreground weather into a WPF
 * DrawingContext, reading time, size and sprite state from fields of the partial class. DrawSea
 * stacks horizon tint, clipped reflection strips, mist, two wave bands, glints and petals in
 * painter's order, so later calls cover earlier ones. DrawFront layers dust, butterflies, haloed
 * gulls, a spark trail and a violet edge wash, and DrawPier draws vines, grapes and stars. Every
 * Push on the context is matched by a Pop in the same method. Geometries are frozen after
 * building, and HexBrush keeps a lazy static brush cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

/// <summary>
/// Sunset sea + foreground weather drawn from preloaded bitmap sprites.
///
/// Layers: wave band layers → glints on the crest → midground floating petals →
/// front: dust, butterflies, gulls (flap/bob/tilt) with a warm halo per gull,
/// soft violet front wash.
/// </summary>
public sealed partial class OgygiaWeather
{
    // =====================================================================
    //  Sea layer: reflection, sun path, glints, petals.
    // =====================================================================
    private void DrawSea(DrawingContext dc)
    {
        // Time t drives every sine below, so the same t always gives the same frame for a given
        // sprite state.
        double w = _w, h = _h, t = _s;
        double horizon = h * Hz;

        // Horizon tint band — the seam under pink shows as a blush.
        dc.DrawRectangle(VGrad(horizon - h * 0.02, horizon + h * 0.02, new[]
        {
            ((255, 215, 220), 0.0, 0.0),
            ((255, 215, 220), 0.3, 0.5),
            ((255, 215, 220), 0.0, 1.0),
        }), null, new Rect(0, horizon - h * 0.02, w, h * 0.04));

        // The mouth shimmer and the reflection bands are clipped to a thin band
        // just under the horizon.
        dc.PushClip(new RectangleGeometry(new Rect(0, horizon, w, h * 0.05)));

        // Sun-path shimmer at the cave mouth.
        {
            // The shimmer sits at 84% of the width, just under the horizon; at w = 1000 it is
            // 230.4 px wide and 23.04 px tall.
            const double smx = 0.84;
            double smw = 0.36 * w * 0.64, smh = smw * 0.1;
            const double smy = Hz + 0.001;
            dc.DrawEllipse(RGrad(smx * w, smy * h, smw, smh, new[]
            {
                ((140, 248, 215), 0.95, 0.0),
                ((90, 232, 200), 0.6, 0.45),
                ((60, 210, 200), 0.0, 1.0),
            }), null, new Point(smx * w, smy * h), smw, smh);
        }

        // Reflection as horizontal bands, each wobbling sideways at its own phase.
        double bw = _reflH / 8;
        // Eight strips, each _reflH/8 tall, each drawing the whole reflection sprite through its
        // own clip; strip k sways with amplitude w·0.002·(k+1)/8, so at w = 1000 the top strip
        // moves 0.25 px and the bottom one 2 px.
        for (int k = 0; k < 8; k++)
        {
            double dx = Math.Sin(t * 1.6 + k * 1.1) * w * 0.002 * (k + 1) / 8.0;
            // The extra 0.5 px height overlaps neighbouring strips so no gap shows between them.
            RectangleGeometry bandClip = new(new Rect(_reflX + dx, horizon + k * bw, _reflW, bw + 0.5));
            dc.PushClip(bandClip);
            SceneSprite.Draw(dc, _refl!, 0.8, new Rect(_reflX + dx, horizon, _reflW, _reflH));
            dc.Pop();
        }

        // Pops the thin clip band pushed before the shimmer; it must come after the strip loop,
        // whose own Pops only undo the per-strip clips.
        dc.Pop();
        // Sun path shimmer at the light mouth: gentle opacity flutter.
        double shimmer = 0.8 + 0.2 * Math.Sin(t * 0.8);
        dc.PushClip(new RectangleGeometry(new Rect(0, horizon, w, h * 0.06)));
        dc.DrawEllipse(RGrad(0.83 * w, horizon + h * 0.014, w * 0.22, w * 0.022, new[]
        {
            ((80, 255, 210), 0.4 * shimmer, 0.0),
            ((60, 225, 215), 0.18 * shimmer, 0.5),
            ((60, 225, 215), 0.0, 1.0),
        }), null, new Point(0.83 * w, horizon + h * 0.014), w * 0.22, w * 0.022);
        dc.Pop();

        // Far-horizon cloud/mist puffs.
        foreach (MistPuff m in _mists)
        {
            // The fade factor depends on how far m.X sits from 0.56 and from 1.1, in units of
            // 0.07, so puffs near either end of that range are dimmed.
            double via = Cl((m.X - 0.56) / 0.07) * Cl((1.1 - m.X) / 0.07);
            double mw = m.W * w, mh = m.H * h;
            SceneSprite.Draw(dc, m.Gold ? _mistSp : _mist2Sp,
                m.A * via * (0.75 + 0.25 * Math.Sin(t * 0.5 + m.Ph)),
                new Rect(m.X * w - mw / 2, horizon - mh * 0.6 + m.Dy * h, mw, mh));
        }

        // Swelling water: two travelling wave bands filled with vertical gradients.
        DrawWave(dc, 0, h * 0.672, h * 0.71, (185, 215, 235), 0.5, Fixed(255, 228, 238, 0.8));
        DrawWave(dc, 1, h * 0.68, h * 0.75, (80, 195, 210), 0.42, Fixed(255, 236, 242, 0.85));

        // Sunlight pooling on the crest over the sun path, riding the water.
        SceneSprite.Draw(dc, _sunPath!, 0.85 * (0.85 + 0.15 * Math.Sin(t * 3.1)),
            new Rect(Math.Sin(t * 1.3) * w * 0.002, horizon, w, _sunPathH));

        // Glints and petals come after the waves and sun path so they sit on top of the water.
        DrawGlints(dc);
        DrawPetals(dc);
    }

    /// <summary>
    /// Fills the area from the layer's surface line down to bottom with a gradient fading from
    /// alpha a to 0, strokes the crest, then adds foam dots on the crest.
    /// </summary>
    private void DrawWave(DrawingContext dc, int layer, double top, double bottom, (int r, int g, int b) c, double a, Brush crest)
    {
        double w = _w, h = _h, t = _s;
        bool swell1 = layer == 1;
        double sspd = t * 1.25;
        // Segment width is w/240 but never under 4 px; at w = 1920 it is 8 px, at w = 600 it is 4
        // px.
        double tseg = Math.Max(4, w / 240.0);

        List<Point> top_ = new() { new Point(0, Surf(0, layer)) };
        // Sampling runs to w + tseg so the crest reaches past the right edge and no gap shows
        // there.
        for (double x0 = tseg; x0 <= w + tseg; x0 += tseg) top_.Add(new Point(x0, Surf(x0, layer)));
        // The polygon is the crest line closed along the bottom, from the bottom-right corner to
        // the bottom-left corner.
        List<Point> all = new(top_);
        all.Add(new Point(w, bottom));
        all.Add(new Point(0, bottom));

        dc.DrawGeometry(VGrad(top, bottom, new[]
        {
            (c, a, 0.0), (c, 0.0, 1.0),
        }), null, Poly(all.ToArray()));

        // Crest outline stroke.
        dc.DrawGeometry(null, Frozen(new Pen(crest, Math.Max(1, h / 800.0))), Line(top_));

        // Crest spray: foam specks only where the travelling wave phase rises
        // above 0.6, so foam blooms at the crest.
        Geometry foam;
        {
            StreamGeometry foamG = new();
            using (var c2 = foamG.Open())
            {
                // Foam is tested every 1.5 segments, sparser than the crest samples.
                for (double x0 = 0; x0 <= w; x0 += tseg * 1.5)
                {
                    double xr = x0 / w;
                    // The two layers use different spatial frequency and speed, so their foam
                    // patches do not line up.
                    double stx = swell1 ? -Math.Sin(xr * 6.3 - sspd * 0.9 + 1.2)
                                        : -Math.Sin(xr * 9.5 - sspd * 1.1);
                    if (stx < 0.6) continue;
                    // Radius grows from 0 at stx = 0.6 to full at stx = 1, times a flicker between
                    // 0.2 and 1.0, plus 0.4 px; for layer 1 at h = 1000 and stx = 0.8 it lies
                    // between 0.62 and 1.5 px.
                    double r = h * (swell1 ? 0.0022 : 0.0015)
                             * (stx - 0.6) / 0.4
                             * (0.6 + 0.4 * Math.Sin(x0 * 0.37 + t * 5))
                             + 0.4;
                    // All foam dots go into one StreamGeometry, each centred 0.2·r below the
                    // surface.
                    Ellipse(c2, x0, Surf(x0, layer) + r * 0.2, r, r);
                }
            }
            foamG.Freeze();
            foam = foamG;
        }
        dc.DrawGeometry(Fixed(255, 255, 255, 0.85), null, foam);
    }

    private void DrawGlints(DrawingContext dc)
    {
        double w = _w, h = _h, t = _s;
        foreach (Glint g in _glints)
        {
            // u is the glint's fractional phase in [0, 1); when it wraps past 1 it drops below
            // Last.
            double u = (t / g.Per) + g.Ph;
            u -= Math.Floor(u);
            if (u < g.Last) NewGlint(g, g.Ph);  // schedules the next sparkle
            g.Last = u;
            // The fifth power of sin(πu) gives a sharp flash peaking at 0.86 when u = 0.5, and
            // nearly dark for most of the cycle.
            double bg = Math.Pow(Math.Sin(u * Math.PI), 5) * 0.86;
            if (bg < 0.03) continue;

            double x = g.X * w;
            // Glints follow the layer-1 surface at half its displacement from 0.697·h.
            double y = g.Y * h + (Surf(g.X * w, 1) - h * 0.697) * 0.5;
            // Star size grows from half to about 0.93 of its base size as the glint brightens.
            double rr = h * 0.0072 * g.Sz * (0.5 + 0.5 * bg);

            // 4-point star path
            StreamGeometry star = new();
            using (var sc = star.Open())
            {
                // Each arm tip is joined by quadratic curves whose control point is the centre,
                // making concave arms; vertical arms are 0.6 of the horizontal ones.
                sc.BeginFigure(new Point(x - rr, y), true, true);
                sc.QuadraticBezierTo(new Point(x, y), new Point(x, y - rr * 0.6), true, false);
                sc.QuadraticBezierTo(new Point(x, y), new Point(x + rr, y), true, false);
                sc.QuadraticBezierTo(new Point(x, y), new Point(x, y + rr * 0.6), true, false);
                sc.QuadraticBezierTo(new Point(x, y), new Point(x - rr, y), true, false);
            }
            star.Freeze();
            dc.DrawGeometry(g.Pk ? Solid(255, 210, 230, Math.Min(1, bg)) : Solid(255, 241, 196, Math.Min(1, bg)), null, star);

            // Hot glints get a halo only while brighter than 0.45; other glints get one only when
            // their Sz is above 1.1.
            if (g.Hot ? bg > 0.45 : g.Sz > 1.1)
            {
                // Outer halo — the cached gold sprite, faded per sparkle.
                double th = rr * 3.5;
                SceneSprite.Draw(dc, _goldSp, bg * 0.6, new Rect(x - th / 2, y - th / 2, th, th));
            }
        }
    }

    private void DrawPetals(DrawingContext dc)
    {
        double w = _w, h = _h, t = _s;
        foreach (Petal p in _petals)
        {
            double x = p.X * w;
            // Petals ride the layer-1 surface at 0.8 of its displacement, more than the glints do.
            double y = p.Y * h + (Surf(x, 1) - h * 0.697) * 0.8;
            double r = h * 0.0048;
            // The innermost push applies first, so each petal is rotated, then squashed to half
            // height, then moved, which makes it look flat on the water.
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new ScaleTransform(1, 0.5));
            // Rotation wobbles ±0.4 rad around p.Rot and is converted from radians to degrees for
            // RotateTransform.
            dc.PushTransform(new RotateTransform((p.Rot + 0.4 * Math.Sin(t * 0.5 + p.Ph)) * 180 / Math.PI));
            dc.DrawGeometry(PetalFill, null, PetalShape(r));
            dc.DrawEllipse(PetalShine, null, new Point(-r * 0.2, -r * 0.2), r * 0.3, r * 0.45);
            dc.Pop(); dc.Pop(); dc.Pop();
        }
    }

    private static Geometry PetalShape(double r)
    {
        StreamGeometry g = new();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(0, -r), true, true);
            // Two mirrored cubic curves run from the top point (0, −r) to (0, r) and back, forming
            // a symmetric closed leaf shape.
            c.BezierTo(new Point(r * 1.1, -r * 0.9), new Point(r * 0.9, r * 0.6), new Point(0, r), true, false);
            c.BezierTo(new Point(-r * 0.9, r * 0.6), new Point(-r * 1.1, -r * 0.9), new Point(0, -r), true, false);
        }
        g.Freeze();
        return g;
    }

    // =====================================================================
    //  Foreground weather, in draw order.
    // =====================================================================
    private void DrawFront(DrawingContext dc)
    {
        double w = _w, h = _h, t = _s;

        // Dust above the sea.
        foreach (Spark sp in _dust)
        {
            // Opacity rises from 0 to 1 and back to 0 as T runs from 0 to L; size follows between
            // 0.6 and 1.0 of the base.
            double o = Math.Sin(Math.PI * sp.T / sp.L);
            double dr = h * 0.013 * sp.Z * (0.6 + 0.4 * o);
            SceneSprite.Draw(dc, _tealSp, o, new Rect(sp.X - dr / 2, sp.Y - dr / 2, dr, dr));
        }

        // Butterflies — each sprite tinted by palette slot (under the gulls).
        DrawButterflies(dc);

        // Gulls: a wide warm radial halo at each bird, then the bird itself
        // (flap / fore-aft bob / banking tilt, cached alpha cells).
        foreach (Bird b in _birds)
        {
            // The halo is 1.6·Gw wide and Gw tall, centred on the bird.
            SceneSprite.Draw(dc, _haloSp, 0.5,
                new Rect(b.X - b.Gw * 0.8, b.Y - b.Gw * 0.5, b.Gw * 1.6, b.Gw));
            // Adding b.Ph to t puts each gull at a different point of its flap and bob cycles.
            DrawGull(dc, b.X, b.Y, b.Gw, b.F, b.Tilt, t + b.Ph, b.Dir);
        }

        // Fading sprite-dot trail (newest sparks largest).
        foreach (Spark sp in _trail)
        {
            // Trail dots shrink to half size and fade from 0.8 to 0 alpha over their life.
            double dr = h * 0.008 * (1 - (sp.T / sp.L) * 0.5);
            SceneSprite.Draw(dc, _goldSp, 0.8 * (1 - sp.T / sp.L),
                new Rect(sp.X - dr / 2, sp.Y - dr / 2, dr, dr));
        }

        // Soft violet radial wash in the front.
        dc.DrawRectangle(RGrad(0.58 * w, 0.52 * h, 0.72 * w, 0.68 * h, new[]
        {
            ((60, 40, 100), 0.0, 0.0),
            ((60, 40, 100), 0.0, 0.58),
            ((70, 45, 110), 0.16, 0.82),
            ((50, 30, 85), 0.34, 1.0),
        }), null, new Rect(0, 0, w, h));
    }

    private void DrawButterflies(DrawingContext dc)
    {
        double w = _w, h = _h, t = _s;
        (SolidColorBrush f1, SolidColorBrush f2, BitmapSource sp)[] pals =
        {
            (Fixed(255, 208, 236, 0.9), Fixed(255, 150, 205, 0.9), _pinkSp),
            (Fixed(228, 214, 255, 0.9), Fixed(180, 150, 255, 0.9), _violSp),
            (Fixed(210, 255, 246, 0.9), Fixed(120, 230, 215, 0.9), _tealSp),
        };
        for (int i = 0; i < _bflies.Count; i++)
        {
            Bfly b = _bflies[i];
            // Each butterfly moves on a Lissajous path, x at phase ph and y at 1.6·ph, plus small
            // fast jitter.
            double ph = t * 0.18 * b.Sp + b.Ph;
            double x = (b.Cx + b.Rx * Math.Sin(ph) + 0.008 * Math.Sin(t * 1.3 + b.Ph)) * w;
            double y = (b.Cy + b.Ry * Math.Sin(ph * 1.6 + 1) + 0.006 * Math.Sin(t * 2.1 + b.Ph)) * h;
            // Flap factor runs from 0.2 to 1.0; the wing ellipses narrow with it, so the wings
            // appear to close.
            double fl = 0.2 + 0.8 * Math.Abs(Math.Sin(t * 9 + b.Ph));
            double bh = h * 0.008;
            // Palettes cycle by index, so butterflies 0, 3, 6 share the pink set.
            var pal = pals[i % 3];

            // Per-palette aura sprite centred on the butterfly.
            SceneSprite.Draw(dc, pal.sp, 0.6,
                new Rect(x - bh * 2.5, y - bh * 2.5, bh * 5, bh * 5));

            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new RotateTransform(0.25 * Math.Sin(t * 0.8 + b.Ph) * 180 / Math.PI));
            foreach (int side in new[] { -1, 1 })
            {
                // Upper wings sit above the body centre and lower wings below; side mirrors each
                // wing's x offset and its tilt.
                RotEllipse(dc, pal.f1, side * bh * 0.85 * fl, -bh * 0.4, bh * 0.85 * fl, bh * 0.7, side * 0.3);
                RotEllipse(dc, pal.f2, side * bh * 0.55 * fl, bh * 0.45, bh * 0.55 * fl, bh * 0.45, -side * 0.3);
            }
            dc.DrawRectangle(Brushes.White, null, new Rect(-bh * 0.08, -bh * 0.7, bh * 0.16, bh * 1.3));
            dc.Pop(); dc.Pop();
        }
    }

    /// <summary>A gull on a 12×5 alpha grid from the natural bird crop (body
    /// fixed, ends following the curved flap).</summary>
    private void DrawGull(DrawingContext dc, double x, double y, double gw, double f, double tilt, double t, double dir)
    {
        // A separable tent weight: 1 at (cu, cv), falling linearly to 0 at distance ru in u or rv
        // in v.
        static double Bump(double u, double v, double cu, double cv, double ru, double rv)
        {
            double a = Math.Max(0, 1 - Math.Abs(u - cu) / ru);
            double b = Math.Max(0, 1 - Math.Abs(v - cv) / rv);
            return a * b;
        }

        // Nothing is drawn until the gull cells exist.
        if (_gullCells is null) return;
        double h = gw * _gullAspect;
        double bob = h * 0.04 * Math.Sin(t * 2.3);
        double sway = gw * 0.012 * Math.Sin(t * 1.6 + 1);
        double bob2 = h * 0.05 * Math.Sin(t * 3.1 + 2);
        double sway2 = gw * 0.02 * Math.Sin(t * 2.4);

        // The innermost push applies first, so the mirror by dir is applied before the bank tilt
        // and the move to (x, y).
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(tilt * 180 / Math.PI));
        dc.PushTransform(new ScaleTransform(dir, 1));
        for (int r = 0; r < 5; r++)
        {
            double ry = (r + 0.5) / 5.0;
            // Rows above ry = 0.62 flap; ry = 0.1 gets full weight, 0.3 gets 0.64, 0.5 gets 0.24,
            // and lower rows get none.
            double fWeight = Math.Clamp((0.62 - ry) / 0.5, 0, 1);
            for (int c = 0; c < GullNx; c++)
            {
                double rx = (c + 0.5) / 12.0;
                // Horizontal distance from the pivot at 0.47 is normalised to reach 1 at either
                // edge; column 0 (rx ≈ 0.042) gives about 0.91.
                double ex = Math.Abs(rx - 0.47) / (rx > 0.47 ? 0.53 : 0.47);
                // The 1.4 power keeps cells near the pivot almost still while the far ends lift
                // most.
                double wingW = Math.Pow(ex, 1.4) * fWeight;
                double wL = Bump(rx, ry, 0.24, 0.6, 0.16, 0.3);
                double wR = Bump(rx, ry, 0.55, 0.92, 0.12, 0.25);
                // Wing lift reaches 0.32·h·f at the tips; the two bump regions get their own bob
                // and sway.
                double dy = -h * 0.32 * f * wingW + bob * wL + bob2 * wR;
                double dx = sway * wL + sway2 * wR;
                // Each cell is drawn 1 px larger and shifted 0.4 px so neighbouring cells overlap
                // and no seams show.
                dc.DrawImage(_gullCells[c, r],
                    new Rect(-gw / 2 + gw * c / 12 - 0.4 + dx, -h / 2 + h * r / 5 + dy - 0.4,
                             gw / 12 + 1, h / 5 + 1));
            }
        }
        dc.Pop(); dc.Pop(); dc.Pop();
    }

    // =====================================================================
    //  Pier vines: two sine-wave stems with 6 leaves each, a grape cluster
    //  and twinkling stars.
    // =====================================================================
    private void DrawPier(DrawingContext dc)
    {
        // Positions are passed through PierAt as fractions of the stage; sizes scale with RefH.
        double s = _ps, ph = RefH;
        // Positions are fractions of the stage; sizes scale with the reference height.
        foreach ((double px, double delta) in new[] { (0.019, 0d), (0.114, 2.0) })
        {
            const double y0 = 0.638, L = 0.056;
            // At maps a parameter 0..1 down the vine, y from 0.638 to 0.694, with a sideways sine
            // wobble of 0.0042.
            Point At(double w) => PierAt(px + Math.Sin(w * 13 + delta) * 0.0042,
                                         y0 + w * L);
            List<Point> pts = new();
            for (int i = 0; i <= 24; i++) pts.Add(At(i / 24.0));
            dc.DrawGeometry(null, RoundPen(VineStem, Math.Max(1, ph * 0.0017)), Line(pts));

            for (int k = 0; k < 6; k++)
            {
                // Leaves sit at 0.06, 0.22 … 0.86 along the vine and shrink toward the bottom; the
                // last is 0.70 of full size.
                double w = 0.06 + k * 0.16;
                Point lp = At(w);
                // Odd leaves tilt +0.9 rad and use the light brush, even ones −0.9 rad and the
                // dark brush, each swaying ±0.15 rad.
                Leaf(dc, lp.X, lp.Y, ph * 0.0046 * (1 - w * 0.35),
                     (k % 2 == 1 ? 0.9 : -0.9) + 0.15 * Math.Sin(s * 1.5 + k + delta),
                     k % 2 == 1 ? VineLight : VineDark);
            }
            // Only the first vine gets a grape cluster, at a quarter of its length, with four rows
            // of 3, 2, 2 and 1 grapes.
            if (delta == 0) Cluster(dc, At(0.25).X + 7.261538461538461, At(0.25).Y, ph * 0.0024, 0.05 * Math.Sin(s * 1.2), s, 3, new[] { 3, 2, 2, 1 });
        }

        // Twinkling stars: x, y, delay, sprite index.
        (double px, double py, double d, int ic)[] stars =
        {
            (0.022, 0.648, 0, 0), (0.014, 0.667, 2.1, 1), (0.117, 0.658, 4, 2),
        };
        foreach ((double px, double py, double d, int ic) in stars)
        {
            double rr = ph * 0.015;
            Point c = PierAt(px + 0.002 * Math.Sin(s * 0.8 + d), py + 0.003 * Math.Sin(s * 0.6 + d));
            // Star opacity varies between 0.05 and 0.95; index 1 uses the lime sprite, the others
            // gold.
            SceneSprite.Draw(dc, ic == 1 ? _limeSp : _goldSp, 0.5 + 0.45 * Math.Sin(s * 2.2 + d),
                new Rect(c.X - rr / 2, c.Y - rr / 2, rr, rr));
        }
    }

    private static void Leaf(DrawingContext dc, double x, double y, double r, double a, Brush c)
    {
        // Three-lobe clover path.
        StreamGeometry g = new();
        using (var gc = g.Open())
        {
            foreach (double o in new[] { -0.75, 0, 0.75 })
            {
                // Lobe directions are −0.75, 0 and +0.75 rad from straight up, since subtracting
                // π/2 points angle 0 toward −y.
                double cx = Math.Cos(o - Math.PI / 2), cy = Math.Sin(o - Math.PI / 2);
                gc.BeginFigure(new Point(0, 0), true, true);
                // Each lobe is a closed figure from the origin to a tip at 1.1·r, bulging 0.45·r
                // to either side.
                gc.QuadraticBezierTo(new Point(cx * r * 0.9 - cy * r * 0.45, cy * r * 0.9 + cx * r * 0.45),
                                     new Point(cx * r * 1.1, cy * r * 1.1), true, false);
                gc.QuadraticBezierTo(new Point(cx * r * 0.9 + cy * r * 0.45, cy * r * 0.9 - cx * r * 0.45),
                                     new Point(0, 0), true, false);
            }
        }
        g.Freeze();
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(a * 180 / Math.PI));
        dc.DrawGeometry(c, null, g);
        dc.Pop(); dc.Pop();
    }

    private void Cluster(DrawingContext dc, double x, double y, double gr, double ang, double s, double ph, int[] rows)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(ang * 180 / Math.PI));
        var stem = Frozen(new System.Windows.Media.Pen(GrapeStem.Brush, Math.Max(0.5, gr * 0.35)));
        dc.DrawLine(stem, new Point(0, -gr * 1.2), new Point(0, gr * 0.3));
        int idx = 0;
        for (int ri = 0; ri < rows.Length; ri++)
        {
            int count = rows[ri];
            for (int ci = 0; ci < count; ci++)
            {
                // Grapes are centred per row: with count 3, gx is −1.7·gr, 0 and +1.7·gr.
                double gx = (ci - (count - 1) / 2.0) * gr * 1.7;
                double gy = ri * gr * 1.5 + gr;
                dc.DrawImage(_grapeSp, new Rect(gx - gr, gy - gr, gr * 2, gr * 2));
                // The 14th power of a clipped sine makes brief sharp twinkles; idx·1.3 staggers
                // each grape's phase.
                double w = Math.Pow(Math.Max(0, Math.Sin(s * 1.7 + ph + idx * 1.3)), 14);
                idx++;
                if (w > 0.05)
                {
                    double twh = gr * 3;
                    SceneSprite.Draw(dc, _goldSp, w, new Rect(gx - gr * 0.3 - twh / 2, gy - gr * 0.35 - twh / 2, twh, twh));
                }
            }
        }
        dc.Pop(); dc.Pop();
    }

    // ---- helpers ----
    private static Func<double> Rng(int seed) =>
        () =>
        {
            // unchecked lets the integer arithmetic wrap instead of throwing on overflow.
            unchecked
            {
                // The closure captures seed and advances it on every call, so one seed always
                // yields the same sequence.
                seed += 0x6D2B79F5;
                int t = (seed ^ ((int)((uint)seed >> 15))) * (1 | seed);
                t = (t + ((t ^ ((int)((uint)t >> 7))) * (61 | t))) ^ t;
                // The unsigned 32-bit result divided by 2^32 gives a value in [0, 1).
                return (uint)(t ^ ((int)((uint)t >> 14))) / 4294967296.0;
            }
        };

    /// <summary>
    /// Linear blend: t = 0 gives a, t = 1 gives b; mixing (0, 0, 0) and (100, 200, 50) at 0.5 gives
    /// (50, 100, 25).
    /// </summary>
    private static (double x, double y, double z) Mix((double, double, double) a, (double, double, double) b, double t) =>
        (a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t, a.Item3 + (b.Item3 - a.Item3) * t);

    /// <summary>
    /// Alpha is clamped to 0..1 and rounded, while channels are truncated then clamped; (300.7, −5,
    /// 127.9) at a = 0.5 gives A 128, R 255, G 0, B 127.
    /// </summary>
    private static Color C3((double x, double y, double z) c, double a = 1) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255),
                       (byte)Math.Clamp((int)c.x, 0, 255), (byte)Math.Clamp((int)c.y, 0, 255), (byte)Math.Clamp((int)c.z, 0, 255));

    private static SolidColorBrush Brush3((double x, double y, double z) c, double a = 1) =>
        Frozen(new SolidColorBrush(C3(c, a)));

    /// <summary>
    /// ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" or a named colour, and throws on
    /// text it cannot parse.
    /// </summary>
    private static Color Hex(string h) =>
        (Color)ColorConverter.ConvertFromString(h);

    private static SolidColorBrush HexBrush(string h)
    {
        // The cache is created on first use and keyed by the exact string, so differently cased
        // spellings of one colour get separate brushes.
        _hexBrushes ??= new Dictionary<string, SolidColorBrush>();
        if (_hexBrushes.TryGetValue(h, out SolidColorBrush? b)) return b;
        b = Frozen(new SolidColorBrush(Hex(h)));
        return _hexBrushes[h] = b;
    }

    private static Geometry Line(IList<Point> pts)
    {
        StreamGeometry g = new();
        using (var c = g.Open())
        {
            // The figure is open and unfilled, so it is only stroked; pts needs at least one
            // point.
            c.BeginFigure(pts[0], false, false);
            c.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        g.Freeze();
        return g;
    }

    private static Geometry Poly(params Point[] p)
    {
        StreamGeometry g = new();
        using (var c = g.Open())
        {
            // Unlike Line, the figure is filled and closed back to the first point.
            c.BeginFigure(p[0], true, true);
            c.PolyLineTo(p.Skip(1).ToList(), true, true);
        }
        g.Freeze();
        return g;
    }

    private static Geometry Arc(double cx, double cy, double r, double a0, double a1)
    {
        StreamGeometry g = new();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0)), false, false);
            // The large-arc flag is set when the span exceeds π; with y pointing down, Clockwise
            // sweeps toward increasing angle, so 0 to 3π/2 draws the long way round.
            c.ArcTo(new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)), new Size(r, r), 0,
                    a1 - a0 > Math.PI, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    private static void Ellipse(StreamGeometryContext c, double x, double y, double rx, double ry)
    {
        // Adds a closed figure to an existing context as two half arcs from the right point to the
        // left and back, so many ellipses can share one geometry.
        c.BeginFigure(new Point(x + rx, y), true, true);
        c.ArcTo(new Point(x - rx, y), new Size(rx, ry), 0, false, SweepDirection.Clockwise, false, false);
        c.ArcTo(new Point(x + rx, y), new Size(rx, ry), 0, false, SweepDirection.Clockwise, false, false);
    }

    private static void RotEllipse(DrawingContext dc, Brush b, double x, double y, double rx, double ry, double a)
    {
        // A zero angle skips the transform; otherwise the rotation turns about the ellipse's own
        // centre.
        if (a == 0) { dc.DrawEllipse(b, null, new Point(x, y), rx, ry); return; }
        dc.PushTransform(new RotateTransform(a * 180 / Math.PI, x, y));
        dc.DrawEllipse(b, null, new Point(x, y), rx, ry);
        dc.Pop();
    }
}

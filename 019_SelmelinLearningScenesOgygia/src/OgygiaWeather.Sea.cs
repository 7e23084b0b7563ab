/*
 * Sets up, moves and paints the underwater part of the Ogygia scene. The static constructor fills
 * the shared brushes, fish looks and anemone spots. InitSea places the reef fish, school and
 * weeds, and TickSea moves every creature by dt in fractions of the view. DrawUnder paints sand,
 * coral, caustics and creatures from back to front, and drops kept sprites when the size or pixel
 * scale changes. Rotate spreads sprite re-rendering across frames, keyed by the frame count that
 * TickSea raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

/// <summary>The shallows under the sea layer: sand, coral, weed, anemones, reef fish, a school, a ray, jellies and bubbles.</summary>
public sealed partial class OgygiaWeather
{
    static OgygiaWeather()
    {
        Falls = [(0.836, 0.545, 1.0), (0.874, 0.552, 0.8), (0.918, 0.541, 0.9)];
        PetalFill = Fixed(255, 196, 214, 0.9);
        PetalShine = Fixed(255, 255, 255, 0.5);
        VineStem = Fixed(82, 110, 64, 1);
        VineLight = Fixed(128, 190, 96, 1);
        VineDark = Fixed(62, 128, 74, 1);
        GrapeStem = Frozen(new Pen(Fixed(96, 74, 52, 1), 1));
        BubShine = Fixed(255, 255, 255, 0.7);
        WeedShade = Fixed(0, 20, 30, 0.15);
        LobeShade = Fixed(0, 20, 30, 0.12);
        Pupil = Fixed(18, 18, 28, 1);
        SchoolBody = Fixed(176, 204, 222, 0.85);
        SchoolTail = Fixed(140, 176, 200, 0.8);
        SchoolEye = Fixed(20, 30, 40, 1);
        RayBody = Fixed(92, 122, 142, 1);
        // FT's keys are the same nine names that InitSea gives its fish.
        FT = new Dictionary<string, FishType>
        {
            ["clown"] = new(0.2, 0.2, "#ff7a1a", "#ff8a2a", 0.12, 0.1, Fe: "#1a1414"),
            ["angel"] = new(0.34, 0.34, "#1f5fc4", "#1f5fc4", 0.3, 0.3, Fe: "#ffd23f", Tc: "#ffd23f"),
            ["butter"] = new(0.32, 0.32, "#f6f0e0", "#ffd23f", 0.16, 0.14, Fe: "#2a2630"),
            ["rosy"] = new(0.22, 0.2, "#ff7fa0", "#ff9ab4", 0.14, 0.1),
            ["lion"] = new(0.2, 0.2, "#c8502a", "#e88a5a", 0.3, 0.2, Lion: true),
            ["pink"] = new(0.24, 0.22, "#ffb0c8", "#ffc4d6", 0.12, 0.1, Fe: "#d06888"),
            ["mandarin"] = new(0.18, 0.18, "#ff8a2a", "#22a8ee", 0.14, 0.1, Fe: "#1a4fa8", Pec: "#22a8ee", Spiky: true),
            ["longnose"] = new(0.24, 0.22, "#ffd23f", "#ffd23f", 0.1, 0.12, Pt: true, Snout: true, Nose: 0.45),
            ["moorish"] = new(0.36, 0.36, "#f6ece2", "#f6ece2", 0.2, 0.3, Fe: "#2a2830", Tc: "#2a2830", Pt: true, Fil: true),
        };
        Anem =
        [
            (0.12, 0.975, 0.022, "#ff8fb0", "#fff0f6"),
            (0.47, 0.985, 0.018, "#b070e0", "#f0d8ff"),
            (0.73, 0.978, 0.024, "#ff9a5a", "#fff0d8"),
            (0.88, 0.99, 0.02, "#5ad0c0", "#e0fff8"),
        ];
    }

    private void InitSea()
    {
        // Gives one fish to each type, spread left to right: home x starts at 0.06 and steps 0.105
        // per type plus jitter, so the ninth sits near 0.90.
        var types = new[] { "clown", "angel", "butter", "rosy", "lion", "pink", "mandarin", "longnose", "moorish" };
        for (var i = 0; i < types.Length; i++)
        {
            var hx = 0.06 + i * 0.105 + R() * 0.03;
            var hy = 0.78 + R() * 0.12;
            // Each fish starts at its home, so the patrol and depth easing in TickSea begin from
            // rest.
            _fish.Add(new Fish { Type = types[i], X = hx, Y = hy, Hx = hx, Hy = hy, Dir = R() < 0.5 ? -1 : 1, L = 0.022 + R() * 0.016, V = 0.008 + R() * 0.01, Ph = R() * 6 });
        }
        // The nine school members sit in a 3×3 grid: i % 3 picks the column at 0.018 spacing, and
        // i / 3 − 1 picks the row at −0.012, 0 or +0.012.
        for (var i = 0; i < 9; i++)
            _school.Add(new SchoolFish { Ox = (i % 3) * 0.018 + R() * 0.006, Oy = (i / 3 - 1) * 0.012 + (R() - 0.5) * 0.006, K = 1.5 + R() * 1.5, Ph = R() * 6, L = 0.009 + R() * 0.003 });
        var weeds = new (string Type, double X, double H, (double, double, double) C)[]
        {
            ("kelp", 0.04, 0.17, (96, 140, 70)), ("fern", 0.18, 0.09, (70, 150, 96)), ("wavy", 0.31, 0.12, (196, 96, 110)),
            ("lobed", 0.55, 0.1, (120, 168, 80)), ("blades", 0.64, 0.11, (84, 150, 120)), ("round", 0.79, 0.08, (110, 176, 90)),
            ("kelp", 0.95, 0.15, (104, 132, 64)),
        };
        foreach (var (type, x, hh, c) in weeds)
            _weeds.Add(new Weed { Type = type, X = x + (R() - 0.5) * 0.02, Y = 0.965 + R() * 0.025, H = hh, Ph = R() * 6, C = c, Rs = Enumerable.Range(0, 8).Select(_ => R()).ToArray() });
    }

    private void TickSea(double dt)
    {
        var s = _s;
        // _seaFrame counts sea ticks; Rotate uses it to choose which sprites to bake again.
        _seaFrame++;
        foreach (var f in _fish)
        {
            // Each fish patrols its home: it turns back once it is 8% of the width away, heading home.
            f.X += f.Dir * f.V * dt;
            // A fish turns only once it is past 0.08 on the side it is heading to: with Hx 0.3 and
            // heading right, X 0.381 flips Dir to −1.
            if ((f.X - f.Hx) * f.Dir > 0.08) f.Dir = -f.Dir;
            f.Home = Math.Abs(f.X - f.Hx) < 0.01;
            // Y eases toward a home depth that bobs by 0.01; Math.Min caps the factor at 1, so a
            // long dt lands on the target and never overshoots.
            f.Y += (f.Hy + 0.01 * Math.Sin(s * 0.3 + f.Ph) - f.Y) * Math.Min(1, dt * 0.5);
        }
        // Once scene time passes the turn time, the school reverses and sets its next turn time at
        // least 12 s ahead.
        if (s > _schoolTurnAt) { _schoolDir = -_schoolDir; _schoolTurnAt = s + 12 + R() * 8; }
        // The school's x is held between 0.05 and 0.85 of the width.
        _schoolX = Math.Clamp(_schoolX + _schoolDir * 0.012 * dt, 0.05, 0.85);
        // Each member turns at its own rate, so the school wheels rather than flipping at once.
        foreach (var f in _school) f.Fd += (_schoolDir - f.Fd) * Math.Min(1, f.K * dt);
        _rayX -= 0.01 * dt;
        // The ray drifts left; once it is 0.1 past the left edge, it comes back at 1.1 at a new
        // depth.
        if (_rayX < -0.1) { _rayX = 1.1; _rayY = 0.84 + R() * 0.06; }
        // Jellies and motes wrap to the other side once they pass 0.02 beyond an edge.
        foreach (var j in _jellies) { j.X += j.Vx * dt; if (j.X < -0.02) j.X = 1.02; else if (j.X > 1.02) j.X = -0.02; }
        // A bubble that rises above 0.72 of the height is renewed by NewBub.
        foreach (var b in _bubs) { b.Y -= b.V * dt; if (b.Y < 0.72) NewBub(b, false); }
        foreach (var m in _motes) { m.X += m.V * dt; if (m.X > 1.02) m.X = -0.02; }
    }

    /// <summary>The dim pass drawn under the sea layer.</summary>
    private void DrawUnder(DrawingContext dc)
    {
        // The floor layers fill the bottom 30% of the view, from 0.7 of the height down.
        double W = _w, H = _h, s = _s, top = H * 0.7;
        // A new size or pixel scale bakes every kept sprite again.
        if (_keptW != W || _keptH != H * PixelScale)
        {
            _keptW = W; _keptH = H * PixelScale;
            // Clearing Kept makes Rotate build a new sprite at the next draw.
            foreach (var p in _weeds) p.Kept = null!;
            foreach (var f in _fish) f.Kept = null!;
            Array.Clear(_anemKept);
        }
        dc.DrawImage(_sand, new Rect(0, top, W, H * 0.3));
        dc.DrawImage(_coral, new Rect(0, top, W, H * 0.3));
        // Caustic light drifts slowly over the floor.
        var tile = H * 0.16;
        // The tile's x offset grows with time modulo the tile size, so the pattern scrolls without
        // a jump, and its opacity swings between 0.12 and 0.24.
        var caus = new ImageBrush(_causTile) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(s * H * 0.004 % tile, top, tile, tile), Opacity = 0.18 + 0.06 * Math.Sin(s * 0.7) };
        dc.DrawRectangle(caus, null, new Rect(0, top, W, H * 0.3));
        DrawWeeds(dc);
        DrawAnemones(dc);
        DrawRay(dc);
        DrawSchool(dc);
        // Draw order sets the layering: weeds and anemones first, then the ray, school, reef fish
        // and jellies, with motes and bubbles over all.
        foreach (var f in _fish) DrawFish(dc, f);
        DrawJellies(dc);
        var mote = new[] { (255, 240, 200), (200, 255, 240), (255, 210, 230) };
        foreach (var m in _motes)
        {
            var (r, g, b) = mote[m.C];
            // m.C picks one of three mote tints; the alpha pulses between 0.10 and 0.60.
            dc.DrawEllipse(Solid(r, g, b, 0.35 + 0.25 * Math.Sin(s * 1.2 + m.Ph)), null, new Point(m.X * W, (m.Y + 0.004 * Math.Sin(s * 0.8 + m.Ph)) * H), H * 0.0015, H * 0.0015);
        }
        foreach (var b in _bubs)
        {
            var c = new Point((b.X + 0.003 * Math.Sin(s * 2 + b.Ph)) * W, b.Y * H);
            var rr = b.R * H;
            // The bubble's outline is a quarter of its radius wide, but never thinner than 0.6.
            dc.DrawEllipse(null, Frozen(new Pen(Solid(230, 250, 255, 0.6), Math.Max(0.6, rr * 0.25))), c, rr, rr);
            dc.DrawEllipse(BubShine, null, new Point(c.X - rr * 0.35, c.Y - rr * 0.35), rr * 0.3, rr * 0.3);
        }
    }

    /// <summary>
    /// Keeps a sprite of <paramref name="draw"/> rasterized at <paramref name="scale"/> device pixels a unit.
    /// Sprites are spread over <see cref="Turn"/> frame slots, and each is baked again only on its own
    /// slot, so the sway moves at a steady cost.
    /// </summary>
    private SceneSprite.Kept Rotate(ref SceneSprite.Kept kept, ref int turn, Action<DrawingContext> draw, double scale)
    {
        // A sprite with no slot yet (turn 0) claims the least-loaded slot; turn stores slot + 1 so
        // that 0 can mean unassigned.
        if (turn == 0)
        {
            var slot = Array.IndexOf(_turnLoad, _turnLoad.Min());
            _turnLoad[slot]++;
            turn = slot + 1;
        }
        // A sprite is rebuilt when it does not exist yet or when the frame count lands on its
        // slot, so each is baked again once every Turn frames.
        if (kept is null || _seaFrame % Turn == turn - 1)
        {
            kept ??= new SceneSprite.Kept();
            var d = new DrawingGroup();
            using (var c = d.Open()) draw(c);
            SceneSprite.Keep(kept, d, scale * PixelScale);
        }
        return kept;
    }

    /// <summary>Branching coral heads on the sand, drawn in scene coordinates shifted up by 0.7 of the height.</summary>
    private static void BuildCoral(DrawingContext g, double W, double H)
    {
        // Coral spots are given as whole-view fractions; the shift places them relative to an
        // origin at 0.7 of the height.
        g.PushTransform(new TranslateTransform(0, -H * 0.7));
        var rnd = Rng(91);
        foreach (var (x, y, r, col) in new[] { (0.09, 0.968, 0.05, "#f27a8a"), (0.38, 0.975, 0.04, "#f2a25a"), (0.6, 0.972, 0.045, "#c86ad8"), (0.84, 0.97, 0.05, "#f2906a") })
        {
            double bx = x * W, by = y * H, rr = r * H;
            var pen = RoundPen(HexBrush(col), Math.Max(1, rr * 0.09));
            for (var i = 0; i < 7; i++)
            {
                // Branches fan out over the upper half-circle and fork once near their tips.
                var a = -Math.PI * (0.15 + 0.7 * i / 6.0) + (rnd() - 0.5) * 0.2;
                var len = rr * (0.7 + 0.3 * rnd());
                // The stem ends at 60% of the branch length, and each fork adds 45% more, turned
                // ±0.35 rad.
                var mid = new Point(bx + Math.Cos(a) * len * 0.6, by + Math.Sin(a) * len * 0.6);
                g.DrawLine(pen, new Point(bx, by), mid);
                foreach (var fork in new[] { -0.35, 0.35 })
                {
                    var tip = new Point(mid.X + Math.Cos(a + fork) * len * 0.45, mid.Y + Math.Sin(a + fork) * len * 0.45);
                    g.DrawLine(pen, mid, tip);
                    g.DrawEllipse(HexBrush(col), null, tip, rr * 0.07, rr * 0.07);
                }
            }
        }
        // Pop undoes the translate pushed at the start.
        g.Pop();
    }

    private static void Rock(DrawingContext g, double x, double y, double r) => new ShoreScope { G = g }.DrawRock(x, y, r);

    private sealed partial class LoafPainter
    {
        public DrawingContext g = null!;
    }
}

/*
 * Animates and paints a calm-sea scene as separate WPF layers: a sky with sun and clouds, a
 * mirrored sea band, a drifting feather, an underwater floor with caustics, fish and light shafts,
 * and a boat's reflection with water dripping from bow or stern. Two independent clocks drive it.
 * Tick advances fish and feather in fractions of the view size, and TickBoat advances the drip,
 * splash rings, spatter and ripple in fixed plate coordinates. Draw then renders one requested
 * part from that shared state. It builds a glow sprite and caustic tile once and rebuilds the
 * size-dependent bitmaps after the view size changes, so the sized parts draw nothing until Tick
 * has supplied a width and height of at least 10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Doldrums
{
    /// <summary>
    /// Each instance keeps its own animation state, brush cache and baked bitmaps; only the frozen
    /// geometry, pens and brushes at the bottom are static and shared.
    /// </summary>
    public sealed class DoldrumsWeather
    {
        /// <summary>
        /// Scales the alpha of the sun glows, and in TickBoat sets how much a hanging drop grows:
        /// .35 + .65 makes the full-grown radius exactly r0.
        /// </summary>
        private const double SunK = .65;
        private const double Heat = .5;
        private const double RefK = .55;
        private const double DripEvery = 1;
        /// <summary>
        /// Hz, Wl and Bh are fractions of view height. Hz is where the sky gradient ends and the
        /// mirrored sky folds, Wl is the top of the mirror band and the origin of its mask offsets,
        /// and Bh is the bottom of the baked sky image. The sky and the mirror band therefore
        /// overlap by one percent of the height.
        /// </summary>
        private const double Hz = .671;
        private const double Wl = .702;
        private const double Bh = .712;
        private const double Rs = .55;
        /// <summary>
        /// Sun centre as fractions of width and height, shared by the baked sky and the live glow
        /// in DrawSky.
        /// </summary>
        private const double SunX = .83;
        private const double SunY = .14;
        /// <summary>
        /// Boat-layer line widths are written as a value divided by PlateK, e.g. 1.30272 / 1.0639 ≈
        /// 1.22 plate units for the ring pens. PlateTop and RefH are used only with PlateK to place
        /// reflection rows in BuildBoatReflection.
        /// </summary>
        private const double PlateK = 1.0639;
        private const double PlateTop = 308.8;
        private const double RefH = 1085.6;
        /// <summary>
        /// Plate width and height that size everything in the boat layer: drop radius, gravity,
        /// ring radii, the wave band and the strip height all scale from them.
        /// </summary>
        private const double PW = 1804.6808910611899;
        private const double PH = 1020.3966538208476;
        /// <summary>
        /// Waterline y in plate coordinates: drops splash just above it, rings sit on it, and the
        /// boat reflection starts there. BoatLeft and BoatWidth bound the captured part of the
        /// boat, and ReflH is the height of its mirrored image below Axis.
        /// </summary>
        private const double Axis = 418.5;
        private const double BoatLeft = -12;
        private const double BoatWidth = 512;
        private const double ReflH = 234.175;

        /// <summary>
        /// Unseeded generator for the live animation (fish turns, feather and drip choices,
        /// spatter). The baked scenery uses the seeded Rng instead, so it looks the same after
        /// every rebuild.
        /// </summary>
        private readonly Random _r = new();
        /// <summary>
        /// _s is seconds since the first accepted Tick and _ps seconds since the first TickBoat; _w
        /// and _h are the last size Tick accepted.
        /// </summary>
        private double _s, _w, _h, _ps;
        /// <summary>
        /// -1 means no tick yet: the first call records its time as the origin and uses dt = 0.
        /// </summary>
        private double _last = -1, _t0 = -1;
        private double _lastP = -1, _p0 = -1;

        /// <summary>
        /// X, Hx and L are fractions of view width; Y, Hy and Ty are fractions of height. Hx/Hy is
        /// the home point the fish circles, Dir the target facing (±1), Face eases toward Dir and
        /// scales the drawn width, Wp is the tail phase, Ph a per-fish phase offset and FlipT the
        /// seconds until the next turn.
        /// </summary>
        private sealed class Fish { public bool Yb; public double X, Y, Hx, Hy, Dir, L, Ty, Face, Wp, Ph, FlipT; }
        /// <summary>
        /// X travels between Lo and Hi (fractions of width) at V per second in direction Dir; Rot
        /// is an angle in radians that turns while it drifts.
        /// </summary>
        private sealed class Feather { public double X, Lo, Hi, Dir, V, Ph, Rot; }
        /// <summary>
        /// T is seconds in the current phase sequence, Y the drop centre in plate coordinates, V
        /// the fall speed, R the radius and St the vertical stretch; Bow picks the attachment
        /// point.
        /// </summary>
        private sealed class Drip { public bool Bow; public double T, Y, V, R; public double St; public int Ph; } // Ph: 0 拉伸 1 脱落
        /// <summary>
        /// A negative T means the ring has not started yet, which staggers the rings of one splash;
        /// Rx and Ry are final radii and A the starting alpha.
        /// </summary>
        private sealed class Ring { public double X, Y, Rx, Ry, Life, A, T; }
        /// <summary>
        /// Spatter droplet with velocity in plate units per second; Y0 is the level below which a
        /// falling droplet is discarded.
        /// </summary>
        private sealed class Drop { public double X, Y, Y0, Vx, Vy, R; }
        /// <summary>
        /// At most one ripple exists; a new splash replaces it. Cx is its centre x in plate
        /// coordinates, and T runs up to Life.
        /// </summary>
        private sealed class Ripple { public double Cx, T, Life; }

        private readonly List<Fish> _fish = new();
        private readonly List<Ring> _rings = new();
        private readonly List<Drop> _drops = new();
        private Feather? _feather;
        private Drip? _drip;
        private Ripple? _ripple;
        private double _nextFeather = -1, _nextDrip = -1;

        /// <summary>
        /// _glowSp and _causTile are built once by EnsureStatic; _bg, _mirror and _coral depend on
        /// view size and are rebuilt by EnsureSized; _boatRefl is baked once from the boat visual.
        /// </summary>
        private BitmapSource? _glowSp, _causTile, _bg, _mirror, _coral, _boatRefl;
        private Brush? _underFill, _causMask;
        private bool _staticReady;
        /// <summary>
        /// The rounded size the sized bitmaps were built for; null forces a rebuild.
        /// </summary>
        private string? _sizeKey;

        /// <summary>
        /// Places three fish from a fixed table (kind, x and y as fractions, direction, length as a
        /// fraction of width) and gives each random phases so they do not move in step; each first
        /// turns after 30 to 60 seconds.
        /// </summary>
        public DoldrumsWeather()
        {
            (bool yb, double x, double y, double dir, double l)[] seed =
            [(true, 0.228, 0.936, 1, 0.018), (false, 0.64, 0.946, -1, 0.020), (true, 0.815, 0.938, -1, 0.017)];
            foreach (var s in seed)
                _fish.Add(new Fish { Yb = s.yb, X = s.x, Y = s.y, Hx = s.x, Hy = s.y, Dir = s.dir, L = s.l, Ty = s.y, Face = s.dir,
                    Wp = R() * 6, Ph = R() * 6, FlipT = 30 + R() * 30 });
        }

        /// <summary>
        /// Uniform value in [0, 1) from the shared unseeded generator.
        /// </summary>
        private double R() => _r.NextDouble();
        private static double Sgn(double v) => v > 0 ? 1 : v < 0 ? -1 : 0;

        // --- 时钟与模拟 ---------------------------------------------------

        /// <summary>场景时钟：推进鱼与羽毛。</summary>
        public void Tick(double t, double w, double h)
        {
            // Tiny sizes skip the whole tick, leaving the stored size and animation untouched, and
            // a repeated timestamp is skipped so one frame never advances twice.
            if (w < 10 || h < 10 || t == _last) return;
            if (_t0 < 0) _t0 = t;
            // dt is clamped to 0–0.05 s, so a pause, a long frame or a clock going backwards moves
            // the animation at most a twentieth of a second per call.
            double dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, .05); _last = t;
            _s = t - _t0;

            // A change of more than half a pixel stores the new size and clears _sizeKey, so the
            // next Draw rebuilds the sky, mirror and coral bitmaps.
            if (Math.Abs(w - _w) > .5 || Math.Abs(h - _h) > .5) { _w = w; _h = h; _sizeKey = null; }

            double s = _s;
            foreach (var f in _fish)
            {
                // Each fish wanders around its home: ±.004 of the width with a period of about 105
                // s, and ±.0012 of the height with a period of about 63 s.
                f.X = f.Hx + Math.Sin(s * .06 + f.Ph) * .004;
                f.Y = f.Hy + Math.Sin(s * .1 + f.Ph) * .0012;
                f.Ty = f.Y;
                f.FlipT -= dt;
                // When the countdown runs out the fish reverses its target direction and waits 35
                // to 65 seconds before the next turn.
                if (f.FlipT <= 0) { f.Dir = -f.Dir; f.FlipT = 35 + R() * 30; }
                // Face follows Dir with a two-second time constant, so a turn sweeps Face through
                // zero over a few seconds and DrawFish shows the fish narrowing and widening.
                f.Face += (f.Dir - f.Face) * Math.Min(1, dt * .5);
                f.Wp += dt * .9;
            }
            // The first feather is due six seconds after the scene clock starts.
            if (_nextFeather < 0) _nextFeather = s + 6;
            if (_feather == null && s >= _nextFeather)
            {
                // Picks the left (.10–.36) or right (.66–.96) span and a direction; the feather
                // enters at the end it moves away from.
                bool left = R() < .5; int dir = R() < .5 ? 1 : -1;
                double lo = left ? .1 : .66, hi = left ? .36 : .96;
                // Speed is .0018 to .0026 of the width per second, so crossing a .26-wide span
                // takes about 100 to 145 seconds.
                _feather = new Feather { X = dir > 0 ? lo : hi, Lo = lo, Hi = hi, Dir = dir, V = .0018 + R() * .0008, Ph = R() * 6, Rot = (R() - .5) * .6 };
            }
            if (_feather != null)
            {
                _feather.X += _feather.Dir * _feather.V * dt;
                _feather.Rot += dt * .012 * _feather.Dir;
                // Leaving the span ends the feather and schedules the next one 18 to 38 seconds
                // later. A feather starting exactly at Lo or Hi is not outside, because both tests
                // are strict.
                if (_feather.X > _feather.Hi || _feather.X < _feather.Lo) { _feather = null; _nextFeather = s + 18 + R() * 20; }
            }
        }

        /// <summary>船体层的时钟：水滴、落点圈、水花与涟漪。</summary>
        public void TickBoat(double t)
        {
            // Has its own origin and no size check, so the boat layer animates even before the
            // view has a usable size.
            if (t == _lastP) return;
            if (_p0 < 0) _p0 = t;
            double dt = _lastP < 0 ? 0 : Math.Clamp(t - _lastP, 0, .05); _lastP = t;
            _ps = t - _p0;
            double ps = _ps;

            if (_nextDrip < 0) _nextDrip = ps + 3;
            // Any scheduled time more than DripEvery + .3 = 1.3 s ahead, including the one set
            // just above, is pulled in to half a second from now.
            if (_nextDrip - ps > DripEvery + .3) _nextDrip = ps + .5;
            // 60% of drips hang from the bow point, the rest from the stern.
            if (_drip == null && ps >= _nextDrip) _drip = new Drip { Bow = R() < .6 };

            var d0 = _drip;
            if (d0 != null)
            {
                var p = d0.Bow ? Bow : Stern;
                // r0 = PH × .0034 ≈ 3.47 plate units, the radius of a full-grown drop.
                double r0 = PH * .0034;
                d0.T += dt;
                if (d0.Ph == 0)
                {
                    // Hanging phase: over 1.8 s the radius grows from .35 r0 to r0 and the stretch
                    // from 1 to 1.25, with the centre kept just under the attachment point; after
                    // 2.2 s the drop lets go from rest.
                    double grow = Math.Min(1, d0.T / 1.8);
                    d0.R = r0 * (.35 + SunK * grow); d0.St = 1 + .25 * grow;
                    d0.Y = p.Y + d0.R * d0.St * .9;
                    if (d0.T > 2.2) { d0.Ph = 1; d0.V = 0; }
                }
                else
                {
                    // Falling phase: constant acceleration of PH × .3 ≈ 306 units/s². From the bow
                    // the drop leaves near y 300 and reaches the splash level near 417 after about
                    // 0.87 s.
                    d0.V += PH * .3 * dt;
                    d0.Y += d0.V * dt; d0.R = r0; d0.St = 1.35;
                    // Reaching just above Axis creates the splash: rings, spatter and a ripple,
                    // all at the attachment point's x.
                    if (d0.Y >= Axis - PH * .0015)
                    {
                        double sx = p.X, sy = Axis - PH * .001;
                        // Four concentric rings per splash, each smaller, fainter and longer-lived
                        // than the one before and starting .55 s after it; no ring is added once
                        // MaxRings exist.
                        for (int i = 0; i < 4; i++)
                            if (_rings.Count < MaxRings)
                                _rings.Add(new Ring { X = sx, Y = sy, Rx = PW * (.05 - i * .008), Ry = PH * (.0068 - i * .0009),
                                    Life = 5.4 + i * .3, A = .8 - i * .12, T = -i * .55 });
                        // Three droplets thrown upward with a random sideways speed; each is
                        // removed once it falls back more than one unit below the splash level.
                        for (int i = 0; i < 3; i++)
                            _drops.Add(new Drop { X = sx, Y = sy, Y0 = sy + 1, Vx = (R() - .5) * PW * .01, Vy = -PH * (.02 + R() * .015), R = PH * (.0006 + R() * .0005) });
                        // Any running ripple is replaced, not added to.
                        _ripple = new Ripple { Cx = sx, T = 0, Life = 6 };
                        // The next drip starts .85 to 1.15 × DripEvery seconds after this splash.
                        _drip = null; _nextDrip = ps + DripEvery * (.85 + .3 * R());
                    }
                }
            }

            // Walks backwards so RemoveAt does not skip the element that shifts into the freed
            // index; rings with negative T keep counting up until they start.
            for (int i = _rings.Count - 1; i >= 0; i--) { _rings[i].T += dt; if (_rings[i].T >= _rings[i].Life) _rings.RemoveAt(i); }
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                // Spatter gravity is PH × .6, twice that of the falling drop, which keeps the arcs
                // short.
                var dr = _drops[i]; dr.Vy += PH * .6 * dt; dr.X += dr.Vx * dt; dr.Y += dr.Vy * dt;
                // The Vy > 0 test keeps a droplet whose upward flight has not yet peaked.
                if (dr.Vy > 0 && dr.Y > dr.Y0) _drops.RemoveAt(i);
            }
            if (_ripple != null) { _ripple.T += dt; if (_ripple.T > _ripple.Life) _ripple = null; }
        }

        // --- 绘制入口 -----------------------------------------------------

        private const int MaxRings = 40;

        /// <summary>
        /// EnsureStatic runs first because the boat drip also uses the glow sprite. The two boat
        /// parts use plate coordinates and skip the size check; the other parts need the size from
        /// Tick and the bitmaps EnsureSized builds for it.
        /// </summary>
        public void Draw(DoldrumsPart part, DrawingContext dc, Visual source)
        {
            EnsureStatic();
            if (part == DoldrumsPart.BoatMirror) { DrawBoatMirror(dc, source); return; }
            if (part == DoldrumsPart.BoatDrip) { DrawBoatDrip(dc); return; }
            if (_w < 10 || _h < 10) return;
            EnsureSized();
            switch (part)
            {
                case DoldrumsPart.Under: DrawUnder(dc); break;
                case DoldrumsPart.Sky: DrawSky(dc); break;
                // The mirror bitmap spans from the Wl line to the bottom of the view.
                case DoldrumsPart.Mirror: dc.DrawImage(_mirror!, new Rect(0, _h * Wl, _w, _h * (1 - Wl))); break;
                case DoldrumsPart.Sea: DrawSea(dc); break;
            }
        }

        // --- 视图内容 -----------------------------------------------------

        private void DrawSky(DrawingContext dc)
        {
            // The baked sky already holds a sun; this glow on top breathes in size (±3%, period
            // about 16 s) and in alpha (.24 ± .08, scaled by SunK).
            double W = _w, H = _h, s = _s;
            dc.DrawImage(_bg!, new Rect(0, 0, W, H * Bh));
            double sunX = W * SunX, sunY = H * SunY;
            double g = H * .32 * (1 + .03 * Math.Sin(s * .4));
            SceneSprite.Draw(dc, _glowSp!, SunK * (.24 + .08 * Math.Sin(s * .5)), new Rect(sunX - g / 2, sunY - g / 2, g, g));
        }

        private void DrawSea(DrawingContext dc)
        {
            // The sun's reflection pulses at .075 of the height below the Wl line, where
            // RenderMirror placed the mirrored disc, squashed to 80% height.
            double W = _w, H = _h, s = _s;
            double sunX = W * SunX, horY = H * Wl + H * .075;
            double rw = H * .13 * (1 + .05 * Math.Sin(s * .5));
            SceneSprite.Draw(dc, _glowSp!, SunK * .775 * (.38 + .1 * Math.Sin(s * .4)),
                new Rect(sunX - rw / 2, horY - rw * .4, rw, rw * .8));

            var fe = _feather;
            if (fe != null) // 渐显渐隐的羽毛，不等间隙而是只管自己进出框
            {
                // fa fades in over the first .03 of the width after Lo and out over the last .03
                // before Hi; e.g. X = Lo + .015 gives .5, and mid-span both factors are 1.
                double fa = Math.Clamp((fe.X - fe.Lo) / .03, 0, 1) * Math.Clamp((fe.Hi - fe.X) / .03, 0, 1);
                double l = W * .02, x = fe.X * W, y = H * .775 + Math.Sin(s * .3 + fe.Ph) * H * .0004;
                // The reflection sits .0065 of the height lower, flipped, at .2475 of the
                // feather's alpha.
                DrawFeather(dc, x, y + H * .0065, true, l, fe.Rot, fa * .45 * .55); // 倒影
                DrawFeather(dc, x, y, false, l, fe.Rot, fa);
            }
        }

        /// <summary>
        /// Pushes are outermost first: position, an optional vertical flip, a tilt of .15 × rot
        /// radians converted to degrees, and a scale to length l × (.85 + .15 cos rot) and height
        /// .42 l. The feather geometry is therefore defined in unit coordinates about the origin.
        /// Five pushes are matched by five pops.
        /// </summary>
        private static void DrawFeather(DrawingContext dc, double x, double y, bool flip, double l, double rot, double a)
        {
            // Nearly invisible feathers return before anything is pushed, which keeps pushes and
            // pops matched.
            if (a < .005) return;
            dc.PushOpacity(a);
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new ScaleTransform(1, flip ? -1 : 1));
            dc.PushTransform(new RotateTransform(rot * .15 * 180 / Math.PI));
            dc.PushTransform(new ScaleTransform(l * (.85 + .15 * Math.Cos(rot)), l * .42));
            dc.DrawGeometry(FeatherShadowFill, null, FeatherShadow);
            dc.DrawGeometry(FeatherVaneFill, FeatherEdge, FeatherVane);
            dc.DrawGeometry(null, FeatherShaftPen, FeatherShaft);
            dc.DrawGeometry(null, FeatherBarbPen, FeatherBarbs);
            dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
        }

        /// <summary>
        /// Back-to-front order: floor band, caustics, coral bitmap, fish, then light shafts over
        /// everything.
        /// </summary>
        private void DrawUnder(DrawingContext dc)
        {
            double W = _w, H = _h;
            dc.DrawRectangle(_underFill, null, new Rect(0, H * .84, W, H * .16));
            DrawCaustics(dc);
            dc.DrawImage(_coral!, new Rect(0, H * .7, W, H * .30));
            foreach (var f in _fish) DrawFish(dc, f);
            DrawShafts(dc);
        }

        /// <summary>海底焦散：两个相交方向的平铺瓦片层。</summary>
        private void DrawCaustics(DrawingContext dc)
        {
            // N must equal the tile's pixel size in BuildCausticTile, because the viewport is one
            // tile of N units before the matrix scales it.
            const int N = 160;
            double W = _w, H = _h, s = _s * .12;
            var cx = W * .5; var cy = H * .15; // 流光中心（偏上）
            // With u = .05W / N and a scale of 2u, one tile of the first layer spans .1 of the
            // width and .055 of it in height; at W = 1000 that is 100 × 55 pixels. The second
            // layer is 1.35 times wider, sheared and drifts the other way horizontally, so the two
            // patterns slide across each other.
            double dm = cx * .1, u = dm / N;
            // Tiles are anchored at .7 of the height, the top of the underwater rectangle.
            double ox = H * .7;
            var layers = new[] { Layer(new Matrix(2 * u, 0, 0, 2 * u * .55, 2 * s * cx * .008, ox + 2 * s * cy * .02)),
                                  Layer(new Matrix(2 * u * 1.35, 0, 2 * u * .2, 2 * u * .7, -2 * s * cx * .006, ox + 2 * s * cy * .028)) };
            ImageBrush Layer(Matrix m)
            {
                var b = new ImageBrush(_causTile!) { TileMode = TileMode.Tile, Stretch = Stretch.Fill,
                    ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, N, N), Opacity = .6,
                    Transform = new MatrixTransform(m) };
                b.Freeze(); return b;
            }
            var clip = new Rect(0, H * .7, W, H * .3);
            // The mask keeps caustics faint near the top of the underwater area and brings them to
            // full strength from about two thirds of the way down.
            dc.PushOpacityMask(_causMask);
            dc.PushOpacity(.51);
            foreach (var b in layers) dc.DrawRectangle(b, null, clip);
            dc.Pop(); dc.Pop();
        }

        /// <summary>六条斜射的光柱，每条三层由宽到窄叠加。</summary>
        private void DrawShafts(DrawingContext dc)
        {
            double W = _w, H = _h, s = _s;
            double top = H * .84, bot = H * .99;
            for (int i = 0; i < 6; i++)
            {
                // Centres start at .07 of the width and step by .16, putting the sixth at .87;
                // each sways ±.005 of the width.
                double cx = W * (.07 + i * .16) + Math.Sin(s * .05 + i * 1.7) * W * .005;
                // Top widths cycle through .016, .026 and .036 of the width; the bottom is 1.5
                // times wider.
                double t1 = W * (.016 + .010 * (i % 3)), t2 = t1 * 1.5;
                // Every bottom edge sits about 1.2% of the width to the left of its top, slanting
                // all six shafts the same way.
                double drift = -W * .012 + Math.Sin(s * .04 + i) * W * .002;
                double op = .04875 * (.75 + .25 * Math.Sin(s * .07 + i * 2.1));
                // bright stays between about .02 and .04, so each quad is faint; the three nested
                // widths overlap, so the centre line gets about three times the alpha of the
                // edges.
                double bright = Math.Min(1, 2 * op * .42);
                // The gradient peaks at .18 of the shaft's height and is transparent at both ends.
                var g = VGrad(top, bot,
                    ((255, 252, 232), 0, 0),
                    ((255, 252, 232), bright, .18),
                    ((232, 255, 248), bright * .4, .6),
                    ((232, 255, 248), 0, 1));
                foreach (var wf in new[] { 1.0, .62, .30 })
                    dc.DrawGeometry(g, null, Poly(
                        new Point(cx - t1 * wf / 2, top), new Point(cx + t1 * wf / 2, top),
                        new Point(cx + drift + t2 * wf / 2, bot), new Point(cx + drift - t2 * wf / 2, bot)));
            }
        }

        private void DrawFish(DrawingContext dc, Fish f)
        {
            double W = _w, H = _h, s = _s;
            // Converts length and position from fractions to pixels and adds a bob of ±.002 of the
            // height.
            double l = f.L * W, x = f.X * W, y = f.Y * H + Math.Sin(s * .35 + f.Ph) * H * .002;
            // roll moves the tail tips ±.06 with Wp; fc is the side the fish faces, taken as 1
            // when Face is exactly zero.
            double roll = Math.Sin(f.Wp) * .06, fc = f.Face != 0 ? Sgn(f.Face) : 1;
            double heave = Math.Clamp((f.Ty - f.Y) * 6, -.2, .2) * fc;
            // The horizontal scale is Face × l, so a negative Face mirrors the fish; near zero its
            // size is held at .12 l so a turning fish narrows but never collapses to a line.
            double xs = (Math.Abs(f.Face) < .12 ? .12 * fc : f.Face) * l;
            // Translate, rotate, then scale, so the shapes below are in unit fish coordinates with
            // the nose near x = .5 and the tail near x = -.56.
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new RotateTransform(heave * 180 / Math.PI));
            dc.PushTransform(new ScaleTransform(xs, l));
            // The tail is built each frame because roll moves its tips; it is a closed, filled
            // figure starting at the body joint x = -.30.
            var body = new StreamGeometry();
            using (var g = body.Open())
            {
                g.BeginFigure(new Point(-.30, 0), true, true);
                g.LineTo(new Point(-.56, -.2 + roll), true, false);
                g.QuadraticBezierTo(new Point(-.50, roll), new Point(-.56, .2 + roll), true, false);
            }
            body.Freeze();
            // Colours swap with Yb: one kind has a yellow body with a blue tail and stripes, the
            // other a blue body with a yellow tail and a dark side line.
            dc.DrawGeometry(f.Yb ? FishBlue : FishYellow, null, body);
            dc.DrawGeometry(f.Yb ? FishFinYellow : FishFinBlue, null, FishFin);
            dc.DrawGeometry(f.Yb ? FishYellowBody : FishBlueBody, null, FishBody);
            // Stripes and line are clipped to the body outline so they do not spill past it.
            dc.PushClip(FishBody);
            if (f.Yb) dc.DrawGeometry(FishBlue, null, FishStripes);
            else dc.DrawGeometry(null, FishLinePen, FishLine);
            dc.Pop();
            dc.DrawEllipse(White, null, new Point(.32, -.06), .06, .06);
            dc.DrawEllipse(Pupil, null, new Point(.335, -.06), .035, .035);
            // Three pops for the three transforms; the clip was popped above.
            dc.Pop(); dc.Pop(); dc.Pop();
        }

        private void DrawBoatMirror(DrawingContext dc, Visual source)
        {
            // The reflection is baked from the boat element once it is loaded and has width. Until
            // then only the rings are drawn and the bake is tried again on later calls; once baked
            // it is not rebuilt.
            if (_boatRefl == null && source is FrameworkElement fe && fe.IsLoaded && fe.ActualWidth > 0) _boatRefl = BuildBoatReflection(fe);
            if (_boatRefl != null)
            {
                double ps = _ps;
                // waveAmp ≈ 142.9 units is the wobbling band just below the waterline; lk ≈ 2.83
                // is the height of each strip in it, giving 51 strips with the last one shorter.
                double waveAmp = PH * .14, lk = 3.0155555555555553 / PlateK;
                double x0 = BoatLeft - 30, x1 = BoatLeft + BoatWidth + 30;
                var bs = _boatRefl;
                // Aliased edges keep adjacent strips from leaving faint anti-aliased seams where
                // they meet.
                var rc = new DrawingGroup(); RenderOptions.SetEdgeMode(rc, EdgeMode.Aliased);
                var g = rc.Open();
                // Passes SceneSprite.DrawWindow the bitmap's placement, shifted sideways by dx,
                // and the slice rectangle x0..x1, from rd to rd + bn below Axis. Slices narrower
                // than half a unit are skipped.
                void Strip(double rd, double bn, double dx, double x0, double x1)
                {
                    if (x1 - x0 < .5) return;
                    SceneSprite.DrawWindow(g, bs,
                        new Rect(BoatLeft + dx, Axis, BoatWidth, ReflH),
                        new Rect(x0, Axis + rd, x1 - x0, bn));
                }
                Strip(waveAmp, ReflH - waveAmp, 0, x0, x1); // 波带以下原样复制
                var rip = _ripple;
                for (double rd = 0; rd < waveAmp; rd += lk)
                {
                    double rn = Math.Min(lk, waveAmp - rd);
                    // u is depth as a fraction of PH; y is the same depth times 1000 and sets the
                    // wave's vertical frequency.
                    double u = rd / PH, y = u * 1000;
                    // Idle wobble of at most PW × .0006 ≈ 1.08 units, halving about every .042 ×
                    // PH of depth, with a sine in depth and time modulated by a slower second
                    // sine.
                    double dx = PW * .0006 * Math.Exp(-u / .06) * Math.Sin(y * .21 + ps * .8) * (.6 + .4 * Math.Sin(y * .047 - ps * .5));
                    if (rip == null) { Strip(rd, rn, dx, x0, x1); continue; }
                    // The ripple's sideways amplitude a starts at PW × .0024 ≈ 4.3 units and fades
                    // with (1 − rt)^1.6 and with depth, while its half-width L widens from .018 to
                    // .068 of PW.
                    double rt = rip.T / rip.Life;
                    double L = PW * (.018 + .05 * Math.Pow(rt, .6));
                    double a = PW * .0024 * Math.Pow(1 - rt, 1.6) * Math.Exp(-u / .035);
                    // Below .15 units the ripple is ignored and the row is drawn as one strip.
                    if (a < .15) { Strip(rd, rn, dx, x0, x1); continue; }
                    double xa = rip.Cx - L, xb = rip.Cx + L;
                    // Inside ±L of the ripple centre the row is cut into 8 pieces. Each piece gets
                    // an extra offset of a × sin^1.5 of its position across the span, near 0 at
                    // the ends and 1 in the middle, times a wave that moves outward from Cx over
                    // time.
                    const int nn = 8; double st = (xb - xa) / nn;
                    Strip(rd, rn, dx, x0, xa);
                    for (int k = 0; k < nn; k++) Strip(rd, rn, dx + a * Math.Pow(Math.Sin(Math.PI * (k + .5) / nn), 1.5) * Math.Sin(y * .35 + Math.Abs(xa + (k + .5) * st - rip.Cx) / PW * 400 - rip.T * 2.4), xa + k * st, xa + (k + 1) * st);
                    Strip(rd, rn, dx, xb, x1);
                }
                g.Close(); dc.DrawDrawing(rc);
            }

            // Ring pens are about 1.22 units wide. Each ring is drawn twice: a darker blue copy
            // .9/PlateK lower at .55 of the alpha, then a white one on top.
            double th = 1.3027199999999999 / PlateK;
            foreach (var rg in _rings)
                if (rg.T >= 0)
                {
                    // e eases out, so a ring grows fast, then slows, from 8% to its full radius;
                    // at t = .5, e = 1 − .5^2.2 ≈ .78. Alpha falls as (1 − t)^1.4.
                    double t = rg.T / rg.Life, e = 1 - Math.Pow(1 - t, 2.2);
                    double rx = rg.Rx * (.08 + .92 * e) + .5 / PlateK, ry = rg.Ry * (.08 + .92 * e) + .3 / PlateK, a = rg.A * Math.Pow(1 - t, 1.4);
                    // Solid caches the brushes by colour and quantized alpha, so these per-frame
                    // pens reuse a small set of brushes.
                    dc.DrawEllipse(null, Frozen(new Pen(Solid(70, 112, 154, a * .55), th)), new Point(rg.X, rg.Y + .9 / PlateK), rx, ry);
                    dc.DrawEllipse(null, Frozen(new Pen(Solid(255, 255, 255, a), th)), new Point(rg.X, rg.Y), rx, ry);
                }
        }

        /// <summary>船的倒影：把船体条带翻转压扁，以两倍分辨率烘焙成位图，再按深度渐隐。</summary>
        private static BitmapSource BuildBoatReflection(Visual art)
        {
            // Opacity for a reflection row ly units below Axis. It multiplies a depth profile,
            // piecewise-linear through .92, .80, .58, .34 and .12 at depths 0, .06, .12, .18 and
            // .24 of PH, by a fade mk and by .55. E.g. ly = .09 × PH lies halfway between .06 and
            // .12, giving pm = .69.
            static double Alpha(double ly)
            {
                double t = ly / PH;
                double[] prof = [0, .06, .12, .18, .24]; double[] pv = [.92, .80, .58, .34, .12];
                double pm = pv[^1];
                for (int i = 0; i < prof.Length - 1; i++)
                    if (t <= prof[i + 1]) { pm = pv[i] + (pv[i + 1] - pv[i]) * (t - prof[i]) / (prof[i + 1] - prof[i]); break; }
                // Places the row as a fraction of RefH through PlateTop and PlateK; mk then fades
                // from 1 at .855 to .55 at .905 and to 0 at .955, the same breakpoints
                // RenderMirror's mask uses.
                double y = (PlateTop + PlateK * (Axis + ly)) / RefH;
                double mk = y <= .855 ? 1 : (y <= .905 ? 1 - .45 * (y - .855) / .05
                          : (y <= .955 ? .55 * (.955 - y) / .05 : 0));
                return .55 * pm * mk;
            }
            // Samples the boat visual above the waterline, x from BoatLeft across BoatWidth and y
            // from 0 to Axis, in its own coordinates.
            var strip = new VisualBrush(art)
            {
                Stretch = Stretch.Fill,
                Viewbox = new Rect(BoatLeft, 0, BoatWidth, Axis), ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(BoatLeft, 0, BoatWidth, Axis), ViewportUnits = BrushMappingMode.Absolute,
            };
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // Baking at twice the size gives 1024 × 468.35 pixels for the BoatWidth × ReflH region,
                // which keeps the strips sharp when they are sampled.
                dc.PushTransform(new ScaleTransform(2, 2)); // 两倍分辨率烘焙
                // Maps y to .55 × (Axis − y), which puts the waterline at the top and turns the
                // boat upside down at 55% of its height, 230.175 units tall; x shifts so that
                // BoatLeft lands at 0.
                dc.PushTransform(new MatrixTransform(1, 0, 0, -.55, -BoatLeft, Axis * .55));
                var rect = new Rect(BoatLeft, 0, BoatWidth, Axis);
                dc.DrawRectangle(strip, null, rect);
                // 在船体形状内压一层暗蓝。
                dc.PushOpacityMask(strip);
                // The mask is the same boat brush, so the wash only covers pixels the boat covers
                // and transparent parts stay transparent.
                dc.DrawRectangle(Fixed(30, 70, 115, .26), null, rect);
                dc.Pop();
                dc.Pop(); dc.Pop();
            }
            // Snap rounds 468.35 up to 469 pixel rows.
            var data = Snap(vis, 1024, 468.35);
            var mask = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 468.35) };
            // A 25-stop vertical mask samples Alpha every ReflH/24 of depth; because the bake is
            // at twice the scale, its 468.35-pixel height covers the full ReflH.
            for (int k = 0; k <= 24; k++) { double ly = ReflH * k / 24d; mask.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Round(Alpha(ly) * 255), 0, 0, 0), k / 24d)); }
            mask.Freeze();
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen()) { dc.PushOpacityMask(mask); dc.DrawImage(data, new Rect(0, 0, 1024, 468.35)); dc.Pop(); }
            // Baking the masked image again means the mask is applied once here instead of on
            // every frame.
            return Snap(v, 1024, 468.35);
        }

        private void DrawBoatDrip(DrawingContext dc)
        {
            var d = _drip;
            if (d != null)
            {
                // While the drop hangs, a line from the attachment point to the top of the drop
                // forms its neck, at least .6/PlateK wide.
                var p = d.Bow ? Bow : Stern;
                // 水滴留在原地拉长，再因自重下坠。
                if (d.Ph == 0)
                    dc.DrawLine(new Pen(StemFill, Math.Max(.6 / PlateK, d.R * .35)), p,
                        new Point(p.X, d.Y - d.R * d.St * .6));
                // The drop's reflection mirrors its distance above Axis below it at 55% and
                // squashes the stretch likewise, drawn at .275 alpha.
                DrawDropShape(dc, p.X, Axis + (Axis - d.Y) * .55, d.R, d.St * .55, .275);
                DrawDropShape(dc, p.X, d.Y, d.R, d.St, 1);
            }
            foreach (var dr in _drops) dc.DrawEllipse(SpatterFill, SpatterPen, new Point(dr.X, dr.Y), dr.R, dr.R);
        }

        /// <summary>
        /// Draws the drop body with an outline and a small highlight up and to the left, then a
        /// glow seven radii across at half the drop's alpha. The opacity layer is pushed only when
        /// needed, and the glow comes after the pop because it carries its own alpha.
        /// </summary>
        private void DrawDropShape(DrawingContext dc, double x, double y, double r, double st, double a)
        {
            if (a < .999) dc.PushOpacity(a);
            dc.DrawEllipse(DropFill, new Pen(Solid(60, 100, 145, .6), Math.Max(.6 / PlateK, r * .28)), new Point(x, y), r, r * st);
            dc.DrawEllipse(White, null, new Point(x - r * .35, y - r * .3 * st), r * .32, r * .32);
            if (a < .999) dc.Pop();
            double gg = r * 7;
            SceneSprite.Draw(dc, _glowSp!, a * .5, new Rect(x - gg / 2, y - gg / 2, gg, gg));
        }

        // --- 静态资源 -----------------------------------------------------

        private void EnsureStatic()
        {
            // The flag is set before building, so the build is attempted at most once.
            if (_staticReady) return;
            _staticReady = true;
            var dv = new DrawingVisual();
            // Glow sprite: a 128-pixel radial gradient from white at the centre to transparent at
            // the rim, with most of its light in the inner half.
            using (var dc = dv.RenderOpen()) dc.DrawRectangle(RGrad(64, 64, 64, ((255, 255, 252), 1, 0), ((255, 255, 248), .6, .2), ((255, 252, 236), .16, .5), ((255, 252, 236), 0, 1)), null, new Rect(0, 0, 128, 128));
            _glowSp = Snap(dv, 128, 128);
            _causTile = BuildCausticTile();
        }

        /// <summary>可平铺的焦散瓦片：取最近两个种子点的距离差，边界处发亮，生成 Pbgra32 位图。</summary>
        private static BitmapSource BuildCausticTile()
        {
            // N must match the viewport size in DrawCaustics.
            const int N = 160;
            // The fixed seed 77 gives the same 16 cell centres every run.
            var rnd = Rng(77);
            var pts = Enumerable.Range(0, 16).Select(_ => (x: rnd() * N, y: rnd() * N)).ToArray();
            var px = new byte[N * N * 4];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    double d1 = 1e9, d2 = 1e9;
                    foreach (var pt in pts)
                    {
                        // Distances wrap around the tile edges (a gap over N/2 is measured the
                        // other way), so the pattern continues across tile seams.
                        double dx = Math.Abs(x - pt.x), dy = Math.Abs(y - pt.y);
                        if (dx > N / 2) dx = N - dx;
                        if (dy > N / 2) dy = N - dy;
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        // Keeps the nearest (d1) and second-nearest (d2) seed distances.
                        if (dist < d1) { d2 = d1; d1 = dist; } else if (dist < d2) d2 = dist;
                    }
                    // Brightness peaks where the two nearest seeds are nearly equidistant, along
                    // cell borders, and reaches 0 once d2 − d1 is .045 × N = 7.2 pixels; cubing
                    // sharpens the lines. E.g. d2 − d1 = 3.6 gives .5, then .125, an alpha of 32.
                    double a = Math.Max(0, 1 - (d2 - d1) / (.045 * N));
                    a = a * a * a;
                    int i = (y * N + x) * 4;
                    // Premultiplied BGRA: every colour byte stays at or below the alpha byte, as
                    // Pbgra32 needs.
                    px[i] = (byte)Math.Round(240 * a); px[i + 1] = (byte)Math.Round(253 * a); px[i + 2] = (byte)Math.Round(255 * a); px[i + 3] = (byte)Math.Round(255 * a);
                }
            var bi = BitmapSource.Create(N, N, 96, 96, PixelFormats.Pbgra32, null, px, 4 * N);
            bi.Freeze();
            return bi;
        }

        private void EnsureSized()
        {
            // The key uses whole pixels; a cleared key from Tick always fails this comparison and
            // forces the rebuild.
            string k = $"{_w:0}x{_h:0}";
            if (_sizeKey == k) return;
            _sizeKey = k;
            double W = _w, H = _h;

            _bg = RenderSky(W, H);
            // The mirror is made from the new sky bitmap, so the sky must be rendered first.
            _mirror = RenderMirror(W, H, _bg);
            _coral = RenderCoral(W, H);
            _underFill = VGrad(H * .84, H, ((185, 225, 235), .4, 0), ((205, 232, 232), .22, 1)); // #b9e1eb→#cde8e8
            // Caustic mask: its alpha rises slowly to .2 by .55 of the underwater span, then to 1
            // by .66.
            _causMask = VGrad(H * .7, H, ((0, 0, 0), 0, 0), ((0, 0, 0), .13, .15), ((0, 0, 0), .2, .55), ((0, 0, 0), 1, .66), ((0, 0, 0), 1, 1));
        }

        /// <summary>天幕、地平线雾带、云团与太阳的静态底图。</summary>
        private static BitmapSource RenderSky(double W, double H)
        {
            // horY is where the sky gradient meets the pale haze band and botY is the bottom of
            // the image; everything is clipped to that height.
            double horY = H * Hz, botY = H * Bh;
            double sunX = W * SunX, sunY = H * SunY, sk = SunK;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var rc = new Rect(0, 0, W, botY);
                dc.PushClip(new RectangleGeometry(rc));
                dc.DrawRectangle(VGrad(0, horY,
                    ((172, 211, 234), 1.00, 0), ((195, 224, 239), 1.00, .30),
                    ((220, 236, 243), 1.00, .60), ((238, 246, 246), 1.00, .85),
                    ((248, 251, 248), 1.00, 1)), null, new Rect(0, 0, W, horY));
                dc.DrawRectangle(VGrad(horY, botY,
                    ((248, 251, 248), 1.00, 0), ((245, 250, 248), 1.00, 1)), null,
                    new Rect(0, horY, W, botY - horY));
                // A wide sun halo with a radius of 1.1 × H across the whole image, its alpha
                // scaled by SunK.
                dc.DrawRectangle(RGrad(sunX, sunY, H * 1.1,
                    ((255, 254, 244), .60 * sk, 0), ((255, 250, 228), .30 * sk, .25),
                    ((255, 250, 232), .10 * sk, .60), ((255, 250, 232), 0, 1)), null, rc);

                // Haze rising from transparent .12 of the height above the horizon to .6 alpha at
                // it.
                double yt = horY - H * .12;
                dc.DrawRectangle(VGrad(yt, botY, ((252, 253, 250), 0, 0),
                    ((252, 253, 250), .60, (horY - yt) / (botY - yt)), ((250, 252, 250), .40, 1)),
                    null, new Rect(0, yt, W, botY - yt));

                // Two clouds, each given as a centre (fractions), a width as a fraction of W, a
                // height as a fraction of H, and a peak alpha.
                foreach ((double fx, double fy, double wr, double hr, double a0) in new[] { (.17, .638, .2, .0055, .55), (.8, .622, .26, .007, .45) })
                {
                    double rw = hr * H, cw = wr * W, x = fx * W, y = fy * H;
                    // Stretches x by cw/rw about the cloud centre (x maps to itself), so a circle
                    // of radius rw becomes an ellipse with horizontal radius cw. E.g. W = 1600 and
                    // H = 900 give the first cloud rw = 4.95 and cw = 320, a 64.6× stretch.
                    dc.PushTransform(new MatrixTransform(cw / rw, 0, 0, 1, x - x * cw / rw, 0));
                    dc.DrawEllipse(RGrad(x, y, rw, ((255, 255, 255), a0, 0), ((255, 255, 255), a0 * .45, .5), ((255, 255, 255), 0, 1)), null, new Point(x, y), rw, rw);
                    // A faint grey circle half a radius lower shades the cloud's underside.
                    dc.DrawEllipse(RGrad(x, y + rw * .5, rw * .7, ((190, 204, 216), a0 * .22, 0), ((190, 204, 216), 0, 1)), null, new Point(x, y + rw * .5), rw * .7, rw * .7);
                    dc.Pop();
                }
                dc.DrawEllipse(RGrad(sunX, sunY, H * .30, ((255, 255, 252), .8 * sk, 0), ((255, 252, 232), .38 * sk, .30), ((255, 250, 228), 0, 1)), null, new Point(sunX, sunY), H * .3, H * .3);
                // Sun disc radius: .052 × H × (.85 + .3 × .65) ≈ .054 × H.
                double cr = H * .052 * (.85 + .30 * sk);
                dc.DrawEllipse(RGrad(sunX, sunY, cr, ((255, 255, 255), 1.0, 0), ((255, 255, 254), 1.0, .50), ((255, 253, 236), .5 + .3 * sk, .72), ((255, 250, 228), 0, 1)), null, new Point(sunX, sunY), cr, cr);
                dc.Pop();
            }
            return Snap(dv, W, botY);
        }

        /// <summary>海面倒影底图：天幕翻转压扁后叠上海色与太阳倒影，并向下渐隐。</summary>
        private static BitmapSource RenderMirror(double W, double H, BitmapSource sky)
        {
            // The image covers only the band from the Wl line to the bottom, height h; M turns a
            // fraction of full view height into a gradient offset inside that band.
            double horY = H * Hz, botY = H * Wl, h = H - botY;
            // E.g. M(.855) = (.855 − .702) / .298 ≈ .51, M(.905) ≈ .68 and M(.955) ≈ .85.
            double M(double r) => Math.Clamp((r - Wl) * H / h, 0, 1);
            double sunX = W * SunX, sunY = H * .075, sk = SunK;
            Brush mask = VGrad(0, h,
                ((0, 0, 0), 1.00, 0), ((0, 0, 0), 1.00, M(.855)), ((0, 0, 0), .55, M(.905)),
                ((0, 0, 0), 0, M(.955)), ((0, 0, 0), 0, 1));
            var rc = new DrawingVisual();
            using (var dc = rc.RenderOpen())
            {
                var rect = new Rect(0, 0, W, h);
                dc.PushClip(new RectangleGeometry(rect));
                dc.PushOpacityMask(mask);
                dc.DrawRectangle(Fixed(245, 250, 248, 1), null, rect);
                // Flips the sky about its Hz line and squashes it to 55%, so the horizon lands at
                // the top of the band.
                dc.PushTransform(new MatrixTransform(1, 0, 0, -.55, 0, horY * .55));
                dc.DrawImage(sky, new Rect(0, 0, W, H * Bh));
                dc.Pop();
                // Sea tint from transparent at the top to .12 alpha at a depth of .1 of the
                // height, and .2 at the bottom.
                dc.DrawRectangle(VGrad(0, h,
                    ((120, 180, 215), 0, 0), ((120, 180, 215), 0.12, Math.Min(1, H * .1 / h)),
                    ((110, 170, 210), 0.2, 1)), null, rect);
                dc.DrawEllipse(RGrad(sunX, sunY, H * .17,
                    ((255, 255, 252), .85 * sk, 0), ((255, 252, 236), .35 * sk, .3), ((255, 252, 236), 0, 1)), null, new Point(sunX, sunY), H * .17, H * .17);
                double cr = H * .036 * (.85 + .30 * sk);
                // Squashes the bright disc to 80% height about sunY: y maps to .8y + .2 sunY, so
                // sunY itself stays put.
                dc.PushTransform(new MatrixTransform(1, 0, 0, .8, 0, sunY * .2));
                dc.DrawEllipse(RGrad(sunX, sunY, cr, ((255, 255, 255), 1.00, 0), ((255, 255, 252), .95, .55), ((255, 252, 236), 0, 1)), null, new Point(sunX, sunY), cr, cr);
                // Pops the squash, the mask and the clip.
                dc.Pop(); dc.Pop(); dc.Pop();
            }
            return Snap(rc, W, h);
        }

        /// <summary>珊瑚与海葵一次性烘焙进位图，每帧只画这张图。</summary>
        private static BitmapSource RenderCoral(double W, double H)
        {
            // Coral is placed in full-view coordinates and shifted up by baseY = .7 × H, so the
            // bitmap starts at the top of the underwater area.
            double baseY = H * .7;
            // Seed 99 repeats the layout on every rebuild only while the calls below keep their
            // order, because each call takes numbers from the same sequence.
            var rnd = Rng(99);
            var frame = new DrawingGroup();
            using (var g = frame.Open())
            {
                g.PushTransform(new TranslateTransform(0, -baseY));
                SeaAnemone(W * .195, H * .915, H * .075, (255, 111, 168), (255, 208, 228));
                Coral(W * .25, H * .922, H * .06, (255, 138, 61));
                Polyp(W * .163, H * .93, H * .022, (255, 210, 63));
                Star(W * .302, H * .936, H * .05, (185, 139, 255), (107, 63, 196));
                Polyp(W * .400, H * .94, H * .016, (255, 127, 182));
                SeaAnemone(W * .615, H * .93, H * .055, (176, 124, 255), (236, 220, 255));
                Polyp(W * .655, H * .936, H * .018, (255, 177, 63));
                Star(W * .795, H * .936, H * .04, (255, 224, 102), (224, 162, 26));
                Coral(W * .832, H * .922, H * .065, (255, 95, 122));
                SeaAnemone(W * .972, H * .925, H * .06, (255, 138, 61), (255, 224, 176));
                g.Pop();

                /// <summary>自底向上的分枝：x,y 是起点，a 是伸出方向，len/wd 是本段长度与线宽，
                /// d 是余下的分枝层数（最末一层画圆形枝端）。每段末端再分出两到三支。</summary>
                void PushBranch(double x, double y, double a, double len, double wd, int d, Brush col, Brush tip)
                {
                    // Each segment is a quadratic curve bent .3 rad off its direction, stroked
                    // with round caps so joints look continuous.
                    double x1 = x + Math.Cos(a) * len, y1 = y + Math.Sin(a) * len;
                    var path = new StreamGeometry();
                    using (var c = path.Open())
                    {
                        c.BeginFigure(new Point(x, y), false, false);
                        c.QuadraticBezierTo(new Point(x + Math.Cos(a + .3) * len * .5, y + Math.Sin(a + .3) * len * .5), new Point(x1, y1), true, false);
                    }
                    path.Freeze();
                    g.DrawGeometry(null, RoundPen(col, wd), path);
                    if (d > 0)
                    {
                        // Two children, or three with probability .35; starting at depth 3, one
                        // stalk ends in 8 to 27 round tips.
                        int n = 2 + (rnd() < .35 ? 1 : 0);
                        for (int i = 0; i < n; i++)
                        {
                            // Children fan out .55 rad apart around the parent's direction with up
                            // to ±.125 rad of jitter, clamped between −π + .35 and −.35 so every
                            // branch points upward.
                            double aa = Math.Clamp(a + (i - (n - 1) / 2d) * .55 + (rnd() - .5) * .25, -Math.PI + .35, -.35);
                            // Each generation is .68–.80 as long and .72 as thick as its parent.
                            PushBranch(x1, y1, aa, len * (.68 + rnd() * .12), wd * .72, d - 1, col, tip);
                        }
                    }
                    else g.DrawEllipse(tip, null, new Point(x1, y1), wd * .75, wd * .75);
                }

                void Coral(double x, double y, double h, (int r, int g, int b) c)
                {
                    var col = Fixed(c, 1);
                    var pts = new List<Point> { new Point(x, y) };
                    // Fan outline: 17 rim points over the upper half from −.88π to −.12π, radius
                    // .92–1.04 h, narrowed horizontally to .85, closed back to the base point and
                    // filled at half alpha.
                    for (int k = 0; k <= 16; k++)
                    {
                        double a = -Math.PI * (.88 - .76 * k / 16);
                        double rr = h * (.92 + .12 * rnd());
                        pts.Add(new Point(x + Math.Cos(a) * rr * .85, y + Math.Sin(a) * rr));
                    }
                    g.DrawGeometry(Fixed(c, .5), null, Poly(pts.ToArray()));

                    // Eleven ribs curve from the base out to .8 h across and .95 h up.
                    var line = new StreamGeometry();
                    using (var gc = line.Open())
                        for (int i = 0; i <= 10; i++)
                        {
                            double a = -Math.PI * (.86 - .72 * i / 10);
                            gc.BeginFigure(new Point(x, y), false, false);
                            gc.QuadraticBezierTo(
                                new Point(x + Math.Cos(a) * h * .4, y + Math.Sin(a) * h * .55),
                                new Point(x + Math.Cos(a) * h * .8, y + Math.Sin(a) * h * .95), true, false);
                        }
                    line.Freeze();
                    g.DrawGeometry(null, new Pen(col, Math.Max(1, h * .035)), line);

                    // Two concentric arcs at .45 and .7 of the size, between the same two fixed
                    // angles.
                    var mouth = new StreamGeometry();
                    using (var gc = mouth.Open())
                        foreach (double rr in new[] { .45, .7 })
                        {
                            double a1 = h * .85 * rr, a2 = h * rr;
                            double a = -2.701769682087222, b = -.4398229715025711;
                            gc.BeginFigure(new Point(x + a1 * Math.Cos(a), y + a2 * Math.Sin(a)), false, false);
                            gc.ArcTo(new Point(x + a1 * Math.Cos(b), y + a2 * Math.Sin(b)), new Size(a1, a2), 0, false, SweepDirection.Clockwise, true, false);
                        }
                    mouth.Freeze();
                    g.DrawGeometry(null, new Pen(Fixed(c, .7), Math.Max(.6, h * .018)), mouth);
                }

                void Polyp(double x, double y, double r, (int r, int g, int b) c)
                {
                    // The highlight is offset up and to the right; colour runs from pale yellow
                    // through the given colour to dark brown at the rim.
                    var grow = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute,
                        GradientOrigin = new Point(x + r * .3, y - r * .55), Center = new Point(x, y), RadiusX = r * 1.1, RadiusY = r * 1.1 };
                    grow.GradientStops.Add(new GradientStop(Color.FromRgb(255, 243, 176), 0));
                    grow.GradientStops.Add(new GradientStop(Rgba(c, 1), .5));
                    grow.GradientStops.Add(new GradientStop(Rgba((120, 60, 40), .9), 1));
                    grow.Freeze();

                    // Dome: the upper half of an ellipse r wide and .78 r tall, closed along its
                    // base.
                    var dome = new StreamGeometry();
                    using (var gc = dome.Open())
                    {
                        gc.BeginFigure(new Point(x - r, y), true, true);
                        gc.ArcTo(new Point(x + r, y), new Size(r, r * .78), 0, false, SweepDirection.Clockwise, true, false);
                    }
                    dome.Freeze();
                    g.DrawGeometry(grow, null, dome);

                    var rings = new StreamGeometry();
                    using (var gc = rings.Open())
                    {
                        // Three slightly wobbling arcs at a quarter, a half and three quarters of
                        // r across the same upper half.
                        for (int k = 1; k <= 3; k++)
                            for (int j = 0; j <= 14; j++)
                            {
                                double a = Math.PI + Math.PI * j / 14, rr = r * k / 4 * (1 + .08 * Math.Sin(j * 2.3 + k));
                                var pt = new Point(x + Math.Cos(a) * rr, y + Math.Sin(a) * rr * .78);
                                if (j == 0) gc.BeginFigure(pt, false, false); else gc.LineTo(pt, true, false);
                            }
                    }
                    rings.Freeze();
                    g.DrawGeometry(null, new Pen(Fixed(120, 60, 30, .4), Math.Max(.6, r * .06)), rings);
                }

                void Star(double x, double y, double h, (int r, int g, int b) c, (int r, int g, int b) dark)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Five tubes spaced .17 h apart and centred on x, each .13 h wide with a
                        // random height of .45 to 1.0 h.
                        double ax = x + (i - 2) * h * .17, ah = h * (.45 + .55 * rnd()), wd = h * .13;
                        var shaft = new StreamGeometry();
                        using (var gc = shaft.Open())
                        {
                            gc.BeginFigure(new Point(ax - wd / 2, y), true, true);
                            gc.LineTo(new Point(ax - wd / 2, y - ah), true, false);
                            gc.ArcTo(new Point(ax + wd / 2, y - ah), new Size(wd / 2, wd * .25), 0, false, SweepDirection.Clockwise, true, false);
                            gc.LineTo(new Point(ax + wd / 2, y), true, false);
                        }
                        shaft.Freeze();
                        // Shaded left to right from the colour to its dark tone, with a dark oval
                        // opening on top.
                        g.DrawGeometry(HGradStatic(ax - wd / 2, ax + wd / 2, (c, 1, 0), (dark, 1, 1)), null, shaft);
                        g.DrawEllipse(Fixed(dark, 1), null, new Point(ax, y - ah), wd * .36, wd * .15);
                    }
                }

                void SeaAnemone(double x, double y, double h, (int r, int g, int b) c, (int r, int g, int b) tip)
                {
                    var t1 = Fixed(c, 1); var t2 = Fixed(tip, 1);
                    // Three branching stalks, straight up and .4 rad to either side, each three
                    // levels deep.
                    for (int i = 0; i < 3; i++)
                        PushBranch(x + (i - 1) * h * .12, y, -Math.PI / 2 + (i - 1) * .4, h * .3, h * .07, 3, t1, t2);
                }
            }
            frame.Freeze();
            double w = W, h = H * .30;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var vp = new Rect(0, 0, w, h);
                dc.PushClip(new RectangleGeometry(vp));
                dc.DrawDrawing(frame);
                // The drawing is its own opacity mask, with the viewbox equal to the viewport and
                // no stretch, so both tint washes land exactly on coral pixels.
                dc.PushOpacityMask(new DrawingBrush(frame)
                {
                    Stretch = Stretch.None,
                    ViewboxUnits = BrushMappingMode.Absolute, Viewbox = vp,
                    ViewportUnits = BrushMappingMode.Absolute, Viewport = vp,
                    AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                });
                dc.DrawRectangle(Fixed(150, 195, 210, .32), null, vp);
                dc.DrawRectangle(Fixed(240, 245, 240, .10), null, vp);
                dc.Pop(); dc.Pop();
            }
            return Snap(dv, w, h);
        }

        // --- 确定性随机与建造工具 ------------------------------------------

        /// <summary>Mulberry32。</summary>
        private static Func<double> Rng(int seed)
        {
            // Each call advances the captured state a and returns a value in [0, 1) by dividing an
            // unsigned 32-bit result by 2^32; unchecked lets the arithmetic wrap.
            int a = seed;
            return () =>
            {
                unchecked
                {
                    a += 0x6D2B79F5;
                    int t = (a ^ (int)((uint)a >> 15)) * (1 | a);
                    t = t + (t ^ (int)((uint)t >> 7)) * (61 | t) ^ t;
                    return (uint)(t ^ (int)((uint)t >> 14)) / 4294967296.0;
                }
            };
        }

        /// <summary>
        /// Stop offsets are fractions of y0..y1 in absolute coordinates, so the gradient stays put
        /// whatever shape it fills; each stop carries its own alpha.
        /// </summary>
        private static Brush VGrad(double y0, double y1, params ((int r, int g, int b) c, double a, double off)[] stops)
        {
            var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, y0), EndPoint = new Point(0, y1) };
            foreach (var (c, a, off) in stops) b.GradientStops.Add(new GradientStop(Rgba(c, a), off));
            b.Freeze();
            return b;
        }

        private static Brush HGradStatic(double x0, double x1, params ((int r, int g, int b) c, double a, double off)[] stops)
        {
            var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(x0, 0), EndPoint = new Point(x1, 0) };
            foreach (var (c, a, off) in stops) b.GradientStops.Add(new GradientStop(Rgba(c, a), off));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Two fully opaque stops at the ends of the span.
        /// </summary>
        private static Brush VGradStatic(double y0, double y1, (int r, int g, int b) c0, (int r, int g, int b) c1)
            => VGrad(y0, y1, (c0, 1, 0), (c1, 1, 1));

        /// <summary>
        /// Absolute radial gradient with its origin at the centre, so every ring of colour is
        /// concentric.
        /// </summary>
        private static Brush RGrad(double cx, double cy, double r, params ((int r, int g, int b) c, double a, double off)[] stops)
        {
            var b = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = r, RadiusY = r };
            foreach (var (c, a, off) in stops) b.GradientStops.Add(new GradientStop(Rgba(c, a), off));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Pixel size rounds up with a minimum of 1 (468.35 becomes 469), at 96 dpi so one pixel is
        /// one device-independent unit.
        /// </summary>
        private static BitmapSource Snap(Visual v, double w, double h)
        {
            var host = new ContainerVisual();
            host.Children.Add(v);
            var r = new RenderTargetBitmap((int)Math.Max(1, Math.Ceiling(w)), (int)Math.Max(1, Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
            r.Render(host);
            r.Freeze();
            return r;
        }

        /// <summary>
        /// Closed and filled; the first point starts the figure, so at least one point is required.
        /// </summary>
        private static Geometry Poly(params Point[] p)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            { c.BeginFigure(p[0], true, true); c.PolyLineTo(p.Skip(1).ToList(), true, true); }
            g.Freeze();
            return g;
        }

        private static Pen RoundPen(Brush b, double w)
        { var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; p.Freeze(); return p; }

        /// <summary>
        /// Per-instance cache of frozen brushes keyed by colour and quantized alpha.
        /// </summary>
        private readonly Dictionary<long, SolidColorBrush> _solids = new();
        private SolidColorBrush Solid(int r, int g, int b, double a)
        {
            // 透明度按 1/64 量化，冻结后的画刷按颜色缓存复用。
            int q = Math.Clamp((int)Math.Round(a * 64), 0, 64);
            // Packs r, g, b and q into one key, distinct for channel values 0–255; e.g. a = .5
            // gives q = 32 and a brush of alpha 32/64.
            long key = ((long)r << 24) | ((long)g << 16) | ((long)b << 8) | q;
            if (_solids.TryGetValue(key, out var cached)) return cached;
            return _solids[key] = Fixed((r, g, b), q / 64d);
        }
        /// <summary>
        /// Alpha is clamped to 0–1 before scaling to a byte; the colour channels are cast as given.
        /// </summary>
        private static Color Rgba((int r, int g, int b) c, double a)
            => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);
        private static SolidColorBrush Fixed((int r, int g, int b) c, double a) { var b = new SolidColorBrush(Rgba(c, a)); b.Freeze(); return b; }
        private static SolidColorBrush Fixed(int r, int g, int b, double a) => Fixed((r, g, b), a);
        private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

        // --- 装配时冻结的几何与画刷 ---------------------------------------
        private static readonly Point Bow = new Point(463.5, 296);
        /// <summary>
        /// Bow and Stern are the drip attachment points in plate coordinates.
        /// </summary>
        private static readonly Point Stern = new Point(25, 351);
        /// <summary>
        /// Feather shapes are in unit coordinates about the origin, roughly one unit long, and
        /// DrawFeather scales them.
        /// </summary>
        private static readonly Geometry FeatherShadow = Frozen(new EllipseGeometry(new Point(0, .12), .52, .08));
        private static readonly Geometry FeatherVane = Frozen(Geometry.Parse("M-0.5,0.02 C-0.25,-0.22 0.25,-0.24 0.5,-0.06 C0.3,0.1 -0.2,0.13 -0.5,0.02 Z"));
        private static readonly Geometry FeatherShaft = Frozen(Geometry.Parse("M-0.64,0.06 Q0,-0.05 0.5,-0.06"));
        /// <summary>
        /// Five barb pairs along the shaft, each a stroke up to y = −.13 and one down to .08;
        /// invariant formatting keeps the decimal separator a dot for Geometry.Parse in any
        /// culture.
        /// </summary>
        private static readonly Geometry FeatherBarbs = Frozen(Geometry.Parse(string.Join(" ", Enumerable.Range(1, 5).Select(i =>
        {
            double bx = -.40 + i * .14, by = -.005 - .010 * i * .2;
            return FormattableString.Invariant($"M{bx},{by} L{bx + .08},-0.13 M{bx},0 L{bx + .07},0.08");
        }))));
        private static readonly Brush FeatherShadowFill = Fixed(80, 110, 140, .22);
        private static readonly Brush FeatherVaneFill = VGradStatic(-.2, .12, (255, 255, 255), (214, 223, 232));
        private static readonly Pen FeatherEdge = Frozen(new Pen(Fixed(100, 122, 145, .6), .03));
        private static readonly Pen FeatherShaftPen = Frozen(new Pen(Fixed(160, 170, 182, .95), .035));
        private static readonly Pen FeatherBarbPen = Frozen(new Pen(Fixed(170, 185, 200, .5), .02));

        /// <summary>
        /// Fish shapes share DrawFish's unit frame: the body runs from x = −.35 to the nose at .5.
        /// </summary>
        private static readonly Geometry FishBody = Frozen(Geometry.Parse("M0.5,0 C0.4,-0.34 -0.2,-0.34 -0.35,0 C-0.2,0.34 0.4,0.32 0.5,0 Z"));
        private static readonly Geometry FishFin = Frozen(Geometry.Parse("M0.15,-0.26 Q-0.1,-0.42 -0.28,-0.12 L-0.1,-0.2 Z"));
        private static readonly Geometry FishStripes = Frozen(Geometry.Parse("M0.26,-0.4 L0.34,-0.4 L0.28,0.4 L0.2,0.4 Z M0.02,-0.4 L0.1,-0.4 L0.04,0.4 L-0.04,0.4 Z M-0.2,-0.4 L-0.12,-0.4 L-0.18,0.4 L-0.26,0.4 Z"));
        private static readonly Geometry FishLine = Frozen(Geometry.Parse("M0.32,-0.12 C0.1,-0.02 -0.1,-0.2 -0.3,0.02"));
        private static readonly Brush FishYellowBody = VGradStatic(-.3, .3, (255, 228, 90), (255, 176, 0));
        private static readonly Brush FishBlueBody = VGradStatic(-.3, .3, (63, 124, 240), (29, 79, 194));
        private static readonly SolidColorBrush FishBlue = Fixed(31, 95, 214, 1), FishYellow = Fixed(255, 210, 63, 1), FishFinYellow = Fixed(255, 194, 26, 1),
            FishFinBlue = Fixed(28, 63, 158, 1), White = Fixed(255, 255, 255, 1), Pupil = Fixed(16, 21, 28, 1);
        private static readonly Pen FishLinePen = Frozen(new Pen(Fixed(15, 37, 96, 1), .07));

        private static readonly Brush DropFill = Fixed(226, 244, 255, .92);
        private static readonly Brush SpatterFill = Fixed(236, 248, 255, .95);
        /// <summary>
        /// The spatter outline width follows the same division by PlateK as the other boat-layer
        /// pens.
        /// </summary>
        private static readonly Pen SpatterPen = Frozen(new Pen(Fixed(70, 110, 150, .5), .6 / PlateK));
        private static readonly Brush StemFill = Fixed(200, 230, 250, .8);
    }
}

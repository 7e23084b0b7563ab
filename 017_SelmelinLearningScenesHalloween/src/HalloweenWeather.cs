/*
 * Animates and paints a layered Halloween harbor scene with WPF drawing primitives. Each frame a
 * host calls Tick with a clock time and the viewport size, then Draw once per layer (Sky, Sea,
 * Front) into a DrawingContext. Tick advances the shared clock _s, the two lamp flicker values,
 * the lightning and the bat flock, and the draw methods only read that timing state. Brushes, the
 * moon bitmap and the island drawing that depend on size are rebuilt when the size key changes.
 * The ghost ship, ghost sprites and boat outline are built once, on the first draw. Boat and Pier
 * draw in their own fixed coordinates with clocks set by TickBoat and TickPier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Scenes.Halloween
{
    /// <summary>
    /// The Geometry properties Sail, Jib, Flag, Mast and Hull must be set before the first Draw or
    /// DrawBoat call, because EnsureStatic reads them only once and never again.
    /// </summary>
    public sealed class HalloweenWeather
    {
        /// <summary>
        /// The numeric value of each member indexes a row of GlowSpec and forms part of the glow
        /// cache key (kind * 100 + bucket), so the member order must match the GlowSpec rows.
        /// </summary>
        private enum GlowKind
        {
            Lamp,
            Eye,
            Ghost,
            BatEye,
        }

        /// <summary>
        /// Average seconds between lightning strikes; StepBolt picks each gap as 0.8 to 1.2 times
        /// this, so 20 to 30 seconds.
        /// </summary>
        private const double BoltEvery = 25;
        /// <summary>
        /// Multiplies the halo radius and halo alphas in DrawMoon; at 1 the halo radius is 4.2 moon
        /// radii before pulsing.
        /// </summary>
        private const double MoonBright = 1;
        /// <summary>
        /// Fraction of viewport height where the sky rectangle ends; HZ = H * 0.671, so a 1000 px
        /// tall view has its sky bottom at 671 px.
        /// </summary>
        private const double Hz = 0.671;
        private const int BatCount = 6;
        /// <summary>
        /// Moon center as fractions of width (MoonX) and height (MoonY), and moon radius as a
        /// fraction of height (MoonR).
        /// </summary>
        private const double MoonX = 0.84;
        private const double MoonY = 0.43;
        private const double MoonR = 0.082;
        /// <summary>
        /// Largest horizontal shear in WarpGhost, as a fraction of sprite width, reached at the
        /// bottom row; DrawPumpkin also uses it as a plain 0.09 factor.
        /// </summary>
        private const double GhostSway = 0.09;
        /// <summary>
        /// Margin added to each side of a ghost sprite, as a fraction of its width, so the sheared
        /// rows stay inside the buffer. The same 0.1 also appears as a factor in crow, bat,
        /// moon-mark and pumpkin coordinates, so changing it reshapes those too.
        /// </summary>
        private const double GhostPad = 0.1;
        /// <summary>
        /// Design canvas size and boat placement; BoatX, BoatY, BoatLen and DrawPier repeat these
        /// numbers as literals, so the two must be kept in step.
        /// </summary>
        private const double DesignW = 1920;
        private const double DesignH = 1085.6;
        private const double BoatX0 = 700;
        private const double BoatY0 = 308.7;
        private const double BoatScale = 1.0639;
        private const double PierShift = 643.7;

        /// <summary>
        /// Seconds since _t0 as of the last accepted Tick; every animation phase in the Sky, Sea
        /// and Front layers reads this.
        /// </summary>
        private double _s;
        /// <summary>
        /// Viewport size accepted by Tick; Draw returns early while either is below 10.
        /// </summary>
        private double _w;
        private double _h;
        /// <summary>
        /// Seconds since _t0 as set by TickBoat and TickPier; they run apart from _s so the boat
        /// and pier can be ticked by a separate caller.
        /// </summary>
        private double _boatS;
        private double _pierS;
        /// <summary>
        /// Lightning brightness from 0 to 1, recomputed by StepBolt each Tick and read by the sky,
        /// ghosts, ship, waves and the Front tint.
        /// </summary>
        private double _flash;

        /// <summary>
        /// Two polylines in unit coordinates (x as a fraction of width, y as a fraction of height):
        /// index 0 is the main stroke and index 1 the branch.
        /// </summary>
        private List<Point>[] _bolt;
        /// <summary>
        /// Null while no bats are in flight; StepBats creates and clears it.
        /// </summary>
        private Flock _flock;

        /// <summary>
        /// These fields are rebuilt by EnsureSized for the size recorded in _key; Tick sets _key to
        /// null to force a rebuild.
        /// </summary>
        private BitmapSource _moonBmp;
        private Drawing _isle;
        private Brush _skyFill, _vignette, _backFill, _frontFill;
        private string _key;
        /// <summary>
        /// Set before anything is built, so a failure during the one-time setup is not retried on
        /// later frames.
        /// </summary>
        private bool _staticReady;
        /// <summary>
        /// Null when the sprite images could not be read; DrawGhosts then draws nothing.
        /// </summary>
        private GhostSprite[] _ghosts;
        /// <summary>
        /// Ship shapes in unit coordinates (y negative is up), scaled to pixels by DrawGhostShip.
        /// </summary>
        private Geometry _shipBody, _shipLines;

        /// <summary>
        /// Built once by BuildBoatShapes from the Geometry properties; they stay null if any
        /// property was missing.
        /// </summary>
        private BitmapSource _rimBmp;
        private Geometry _boatAll, _sailAll;
        /// <summary>
        /// Half the 977.54 × 840 size at which the rim bitmap is rendered, because BuildBoatShapes
        /// renders at scale 2.
        /// </summary>
        private const double BoatW = 977.54 / 2, BoatH = 840.0 / 2;
        /// <summary>
        /// Maps a fraction of the design width into boat-local units by removing the boat origin
        /// and scale; BoatX(0.612) = (1175.04 − 700) / 1.0639 ≈ 446.5.
        /// </summary>
        private static double BoatX(double fx) => (fx * 1920 - 700) / 1.0639;
        /// <summary>
        /// Same mapping for height; BoatY(0.57) = (618.79 − 308.7) / 1.0639 ≈ 291.5.
        /// </summary>
        private static double BoatY(double fy) => (fy * 1085.6 - 308.7) / 1.0639;
        /// <summary>
        /// Converts a height fraction to a boat-local length with no offset; callers multiply by
        /// 1920 / 1085.6 to turn it into a width fraction.
        /// </summary>
        private static double BoatLen(double fh) => fh * 1085.6 / 1.0639;

        private readonly Random _r = new Random();
        /// <summary>
        /// Time of the last accepted Tick, −1 before the first one; a repeated timestamp is
        /// ignored.
        /// </summary>
        private double _last = -1;
        /// <summary>
        /// Shared time origin: whichever of Tick, TickBoat or TickPier runs first sets it, so all
        /// three clocks count from the same instant.
        /// </summary>
        private double _t0 = -1;

        /// <summary>
        /// Fills the star list and tree segments once; nothing here depends on the viewport size.
        /// </summary>
        public HalloweenWeather() => InitFx();

        /// <summary>
        /// Read only once, inside BuildBoatShapes during the first draw; changing them later has no
        /// effect.
        /// </summary>
        public Geometry Sail { get; set; }
        public Geometry Jib { get; set; }
        public Geometry Flag { get; set; }
        public Geometry Mast { get; set; }
        public Geometry Hull { get; set; }

        /// <summary>
        /// Uniform value in [0, 1) from the instance Random, so stars, lightning and bats differ
        /// between runs.
        /// </summary>
        private double R() => _r.NextDouble();

        private void InitFx()
        {
            // Creates 22 stars. Raising R() to the power 1.4 pushes Y toward 0, so stars gather
            // near the top of the sky. Size ranges 0.6 to 1.5 px, base alpha 0.12 to 0.37, twinkle
            // rate 0.4 to 1.9 rad/s, and the phase covers a full turn.
            for (int i = 0; i < 22; i++) _stars.Add(new Star
            {
                X = R(),
                Y = Math.Pow(R(), 1.4) * 0.55,
                R = 0.6 + R() * 0.9,
                A = 0.12 + R() * 0.25,
                F = 0.4 + R() * 1.5,
                P = R() * 6.28,
            });

            // A Lehmer generator modulo 2^31 − 1 with a fixed seed of 11, so the tree has the same
            // shape on every run, unlike the stars.
            long seed = 11;
            double Rnd() { seed = (seed * 16807) % 2147483647; return seed / 2147483647.0; }

            // Adds one branch segment and recurses d more levels. ang is measured from vertical:
            // sin gives x and minus cos gives y, so an angle of 0 points straight up.
            void Grow(double x, double y, double ang, double len, double w, int d)
            {
                double x1 = x + Math.Sin(ang) * len, y1 = y - Math.Cos(ang) * len;
                _tree.Add((x, y, x1, y1, w));
                if (d == 0) return;
                // Levels with d above 2 always fork in two; lower levels fork in two or, with
                // chance 0.4, three.
                int n = d > 2 ? 2 : 2 + (Rnd() < 0.4 ? 1 : 0);
                for (int i = 0; i < n; i++)
                {
                    // Siblings are spread 0.75 rad apart, centered on the parent angle, with up to
                    // ±0.45 rad of jitter; for n = 2 the base offsets are −0.375 and +0.375.
                    double a = ang + (Rnd() - 0.5) * 0.9 + (i - (n - 1) / 2.0) * 0.75;
                    // Each level keeps 62–77% of the parent length and exactly 62% of its width.
                    Grow(x1, y1, a, len * (0.62 + Rnd() * 0.15), w * 0.62, d - 1);
                }
            }
            // Trunk starts at the local origin (the trunk base in BuildIsle), 0.03 of height long
            // and tilted 0.1 rad, with four levels of branching.
            Grow(0, 0, 0.1, 0.03, 0.0055, 4);
            // Three fixed segments in the same units (fractions of height from the trunk base) add
            // a side limb to the left.
            _tree.Add((0.0017, -0.021, -0.042, -0.027, 0.0026));
            _tree.Add((-0.042, -0.027, -0.05, -0.034, 0.0014));
            _tree.Add((-0.03, -0.0255, -0.035, -0.031, 0.0012));
        }

        public void Tick(double t, double w, double h)
        {
            // Viewports under 10 px are ignored, and so is a repeated timestamp, so dt is never
            // computed from a zero step.
            if (w < 10 || h < 10 || t == _last) return;
            if (_t0 < 0) _t0 = t;
            // The first frame uses dt = 0; later steps are capped at 50 ms so a stalled frame does
            // not make the flicker jump.
            double dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
            _last = t;
            _s = t - _t0;
            // A size change of more than half a pixel clears _key, so the next Draw rebuilds the
            // size-dependent brushes and bitmaps.
            if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
            {
                _w = w; _h = h; _key = null;
            }

            // Two independent lamp flickers: _fl[0] drives the island window and the pier lantern,
            // and _fl[1] drives the boat lantern.
            for (int i = 0; i < 2; i++)
            {
                var f = _flickers[i];
                f.N -= dt;
                // When the countdown runs out, a new target of 0.6 to 1.0 is chosen and held for
                // 0.05 to 0.17 s.
                if (f.N <= 0) { f.T = 0.6 + R() * 0.4; f.N = 0.05 + R() * 0.12; }
                // Eases toward the target at a rate of 18 per second; Min(1, …) prevents overshoot
                // when dt is large. At dt = 0.016 it closes 28.8% of the gap.
                f.V += (f.T - f.V) * Math.Min(1, dt * 18);
                // Adds a fast ±0.04 ripple, so the output stays roughly between 0.56 and 1.04.
                _fl[i] = f.V + 0.04 * Math.Sin(_s * 31 + i * 3);
            }

            // Runs after _s is updated, since both steps schedule against the new time.
            StepBolt();
            StepBats();
        }

        /// <summary>
        /// Updates only the boat clock; it does not move _s or the flicker values, which only Tick
        /// advances.
        /// </summary>
        public void TickBoat(double t)
        {
            if (_t0 < 0) _t0 = t;
            _boatS = t - _t0;
        }
        public void TickPier(double t)
        {
            if (_t0 < 0) _t0 = t;
            _pierS = t - _t0;
        }

        /// <summary>
        /// Water surface y at pixel x for layer 0 (back) or 1 (front), made of travelling sines
        /// with amplitude scale A = 1.2H. Layer 0 sits at 0.684H ± 0.012H and layer 1 at 0.697H ±
        /// 0.024H.
        /// </summary>
        private double Surf(double x, int layer)
        {
            double H = _h, A = 1.2 * H, fx = x / _w, s = _s;
            if (layer == 0)
                return H * 0.684 + A * 0.006 * Math.Sin(fx * 9.5 - s * 1.1) + A * 0.004 * Math.Sin(fx * 23 + s * 1.7);
            return H * 0.697 + A * 0.011 * Math.Sin(fx * 6.3 - s * 0.9 + 1.2)
                 + A * 0.006 * Math.Sin(fx * 15.7 + s * 1.5) + A * 0.003 * Math.Sin(fx * 37 - s * 2.6);
        }

        private void StepBolt()
        {
            double s = _s;
            // Schedules the first strike 6 s after start.
            if (_nextBolt < 0)
                _nextBolt = s + 6;
            if (s >= _nextBolt)
            {
                _boltT = s;
                var main = new List<Point>();
                // The main stroke starts at the top edge between 0.10 and 0.26 of the width. It
                // descends in steps of 0.025 to 0.055 of height until it reaches a target of 0.30
                // to 0.42, drifting up to ±0.011 in x on each step.
                double x = 0.1 + R() * 0.16, y = 0;
                double ty = 0.3 + R() * 0.12;
                while (y < ty)
                {
                    main.Add(new Point(x, y));
                    y += 0.025 + R() * 0.03;
                    x += (R() - 0.5) * 0.022;
                }
                main.Add(new Point(x, ty));
                // Branch start index lies in 2 to Count − 2, so it leaves from an inner point. The
                // descent always gives at least seven points, so Count − 3 stays positive.
                int bi = 2 + (int)Math.Floor(R() * (main.Count - 3));
                var p = main[bi];
                var branch = new List<Point> { p };
                double bx = p.X, by = p.Y;
                // Three branch segments, each stepping right and down.
                for (int i = 0; i < 3; i++) { bx += 0.008 + R() * 0.012; by += 0.02 + R() * 0.02; branch.Add(new Point(bx, by)); }
                _bolt = new[] { main, branch };
                _nextBolt = s + BoltEvery * (0.8 + R() * 0.4);
            }
            // Seconds since the last strike; _boltT starts at −99, so the flash is effectively 0
            // before the first strike.
            double d = s - _boltT;
            double G(double c, double wd) => Math.Exp(-Math.Pow((d - c) / wd, 2));
            // Two Gaussian bumps, a 0.7 pre-flash at 0.06 s and the main flash at 0.3 s, plus a
            // 0.3 tail that decays at rate 3.5 after 0.3 s. Both branches of the tail equal 0.3 at
            // d = 0.3, so the curve is continuous. Its peak of about 1.3 is clamped to 1.
            double g = 0.7 * G(0.06, 0.05) + G(0.3, 0.08) + (d > 0.3 ? 0.3 * Math.Exp(-(d - 0.3) * 3.5) : 0.3 * G(0.3, 0.08));
            _flash = Math.Clamp(g, 0, 1);
        }

        private void StepBats()
        {
            double s = _s;
            // Schedules the first flock 2 s after start.
            if (_nextFlock < 0)
                _nextFlock = s + 2;
            // Only one flock exists at a time; a new one is created only after the previous one
            // has been cleared.
            if (_flock == null && s >= _nextFlock)
            {
                // Each flock crosses the screen in 12 to 15 s.
                var fl = new Flock { T0 = s, Dur = 12 + R() * 3 };
                // Per bat: x offset −0.03 to 0.07 of width, y offset ±0.035 of height, size 0.75
                // to 1.25, wingbeat 9 to 13 rad/s, plus random flap and wobble phases.
                for (int i = 0; i < BatCount; i++)
                    fl.Bats.Add(new Bat
                    {
                        Dx = (R() - 0.3) * 0.1,
                        Dy = (R() - 0.5) * 0.07,
                        Sc = 0.75 + R() * 0.5,
                        Ph = R() * 6.28,
                        F = 9 + R() * 4,
                        Wob = R() * 6.28,
                    });
                _flock = fl;
            }
            // The flock is kept until progress reaches 1.15, when x = 1.1 − 1.25 × 1.15 ≈ −0.34 of
            // width, well past the left edge. The next flock then follows after 5 to 10 s.
            if (_flock != null && (s - _flock.T0) / _flock.Dur > 1.15)
            {
                _flock = null;
                _nextFlock = s + 5 + R() * 5;
            }
        }

        /// <summary>
        /// Boat and Pier are dispatched before the size check because they use fixed coordinates
        /// and do not need _w or _h.
        /// </summary>
        public void Draw(HalloweenPart part, DrawingContext dc)
        {
            if (part == HalloweenPart.Boat) { DrawBoat(dc); return; }
            if (part == HalloweenPart.Pier) { DrawPier(dc); return; }
            if (_w < 10 || _h < 10) return;
            EnsureStatic();
            EnsureSized();
            switch (part)
            {
                case HalloweenPart.Sky:
                    // Painter's order from far to near: gradient and stars, moon, island, ghosts,
                    // ghost ship, then bats on top.
                    DrawSky(dc); DrawMoon(dc); DrawIsland(dc); DrawGhosts(dc); DrawGhostShip(dc); DrawBats(dc); break;
                case HalloweenPart.Sea:
                    // The back wave fill ends at 0.71H; the moon reflection is painted over it.
                    DrawWave(dc, 0, _h * 0.71, _backFill, BackCrest); DrawMoonPath(dc); break;
                case HalloweenPart.Front:
                    DrawWave(dc, 1, _h * 0.75, _frontFill, FrontCrest);
                    DrawEyes(dc);
                    // The vignette and the lightning tint come last so they cover every other
                    // layer.
                    dc.DrawRectangle(_vignette, null, new Rect(0, 0, _w, _h));
                    if (_flash > 0.01)
                        dc.DrawRectangle(Solid(215, 205, 255, _flash * 0.16), null, new Rect(0, 0, _w, _h));
                    break;
            }
        }

        private void DrawSky(DrawingContext dc)
        {
            double W = _w, H = _h, HZ = H * Hz, s = _s;
            dc.DrawRectangle(_skyFill, null, new Rect(0, 0, W, HZ));
            foreach (var st in _stars)
            {
                // Twinkle goes from 0 to 1 and scales alpha between 40% and 100% of the star's
                // base alpha.
                double tw = 0.5 + 0.5 * Math.Sin(s * st.F + st.P);
                // Star size grows with height above 900 px but never falls below 0.6 of its base.
                double r = st.R * Math.Max(0.6, H / 900.0);
                dc.DrawRectangle(Solid(242, 232, 255, st.A * (0.4 + 0.6 * tw)), null,
                    new Rect(st.X * W - r / 2, st.Y * HZ - r / 2, r, r));
            }
            double a = _flash;
            if (a <= 0.01) return;
            // Tints the whole sky, then adds a radial burst centered at (0.2W, 0.2H), clipped to
            // the left 60% of the width.
            dc.DrawRectangle(Solid(150, 130, 215, a * 0.3), null, new Rect(0, 0, W, HZ));
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, W * 0.6, HZ)));
            dc.DrawEllipse(RGrad(0.2 * W, 0.2 * H, 0.5 * H, ((200, 190, 255), a * 0.3, 0), ((200, 190, 255), 0, 1)), null, new Point(0.2 * W, 0.2 * H), 0.5 * H, 0.5 * H);
            dc.Pop();

            // The bolt itself is drawn only while the flash is above 0.15, that is, near the
            // peaks.
            if (_bolt == null || a <= 0.15) return;
            // Two strokes per polyline: a wide faint halo (alpha 0.18) and then a thin bright core
            // (0.9). The loop index picks the polyline, and the branch (index 1) is drawn at 60%
            // alpha. Unit points are scaled by W and H.
            foreach (var (lw, al) in new[] { (Math.Max(4, H * 0.006), 0.18), (Math.Max(1.2, H * 0.0016), 0.9) })
            {
                for (int pass = 0; pass < _bolt.Length; pass++)
                {
                    var geo = new StreamGeometry();
                    using (var c = geo.Open())
                    {
                        c.BeginFigure(new Point(_bolt[pass][0].X * W, _bolt[pass][0].Y * H), false, false);
                        c.PolyLineTo(_bolt[pass].Skip(1).Select(q => new Point(q.X * W, q.Y * H)).ToList(), true, true);
                    }
                    geo.Freeze();
                    dc.DrawGeometry(null, RoundPen(Solid(225, 215, 255, a * al * (pass == 0 ? 1 : 0.6)), lw), geo);
                }
            }
        }

        private void DrawMoon(DrawingContext dc)
        {
            double W = _w, H = _h, HZ = H * Hz, s = _s;
            const double f = MoonBright;
            var cx = MoonX * W;
            var cy = MoonY * H;
            var r = MoonR * H;
            // Slow breathing factor between 0.89 and 1.11.
            double pulse = 1 + 0.07 * Math.Sin(s * 0.5) + 0.04 * Math.Sin(s * 1.3 + 1);
            // Halo radius is r × 4.2 × pulse; core is the moon edge as a fraction of that radius.
            // With pulse 1, core = 0.8 / 4.2 ≈ 0.19, and the later stops are spaced over the rest
            // of the radius.
            double gr = r * (3.2 + f) * pulse, core = r * 0.8 / gr;
            var halo = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = gr, RadiusY = gr };
            halo.GradientStops.Add(new GradientStop(Rgba((255, 220, 140), Math.Min(0.85, 0.5 * f * pulse)), core));
            halo.GradientStops.Add(new GradientStop(Rgba((255, 170, 80), 0.24 * f), core + 0.18 * (1 - core)));
            halo.GradientStops.Add(new GradientStop(Rgba((255, 120, 50), 0.08 * f), core + 0.50 * (1 - core)));
            halo.GradientStops.Add(new GradientStop(Rgba((255, 100, 40), 0), 1));
            halo.Freeze();
            // The halo rectangle's height is cut off at HZ so no glow falls below the sky, and it
            // is never negative.
            dc.DrawRectangle(halo, null, new Rect(cx - gr, cy - gr, gr * 2, Math.Max(0, Math.Min(gr * 2, HZ - (cy - gr)))));
            // Draws the baked bitmap with the same 2 px margin that BuildMoon adds on each side.
            dc.DrawImage(_moonBmp, new Rect(cx - r - 2, cy - r - 2, r * 2 + 4, r * 2 + 4));
            // Inside the disc clip, three soft light patches drift on slow independent sines.
            dc.PushClip(new EllipseGeometry(new Point(cx, cy), r, r));
            for (int band = 0; band < 3; band++)
            {
                var bcx = cx + r * 1.6 * Math.Sin(s * (0.05 + band * 0.02) + band * 2.1);
                var bcy = cy + r * 0.8 * Math.Sin(s * (0.07 + band * 0.015) + band * 1.3);
                double br = r * (0.7 + 0.2 * band);
                dc.DrawEllipse(RGrad(bcx, bcy, br, ((255, 240, 200), 0.13 * f, 0), ((255, 240, 200), 0, 1)), null, new Point(bcx, bcy), br, br);
            }
            // Two thin dark streaks with opacity 0.10 to 0.22. Their x creeps right and wraps
            // every 3r through the modulo; starting at cx − 1.5r, each wrap crosses the disc
            // again.
            double O = 0.16 + 0.06 * Math.Sin(s * 0.3);
            for (int k = 0; k < 2; k++)
            {
                double bcy = cy + r * (-0.3 + k * 0.6) + r * 0.1 * Math.Sin(s * 0.2 + k);
                double bcx = cx - r * 1.5 + ((s * 0.012 * r * (1 + k * 0.4) + k * r) % (r * 3));
                dc.DrawEllipse(Solid(70, 40, 60, O), null, new Point(bcx, bcy), r * 0.9, r * 0.09);
            }
            dc.Pop();
        }

        private void DrawIsland(DrawingContext dc)
        {
            double W = _w, H = _h, HZ = H * Hz, s = _s;
            // The matrix moves (W, HZ + 0.008H), the island's right base point, to the origin,
            // scales by 1.69 and moves it back. The island therefore grows up and left while its
            // base stays on the sky line.
            var swayM = Matrix.Identity;
            swayM.Translate(-W, -HZ - 0.008 * H);
            swayM.Scale(1.69, 1.69);
            swayM.Translate(W, HZ + 0.008 * H);
            dc.PushTransform(new MatrixTransform(swayM));
            dc.DrawDrawing(_isle);
            // These positions repeat the house layout in BuildIsle (cx, roofY, u) so the lit
            // windows land on the baked towers under the same transform.
            double cx = 0.968 * W, roofY = HZ - 0.012 * H, u = 0.01 * H;
            (double mx, double my, double k)[] arr = new[] { (0.0, -3.6, 1.0), (-2.1, -2.6, 0.8), (1.9, -2.3, 0.7), (0.9, -1.2, 0.6) };
            for (int i = 0; i < arr.Length; i++)
            {
                var (mx, my, k) = arr[i];
                var x = cx + mx * u;
                var y = roofY + my * u;
                // Window brightness runs from 0.3 to 0.9; only the first window also follows lamp
                // flicker 0.
                double flick = (0.6 + 0.3 * Math.Sin(s * 1.1 + i * 2)) * (i == 0 ? _fl[0] : 1);
                DrawGlow(dc, GlowKind.Lamp, flick * 0.6, x, y, u * 1.2, u * 1.2);
                dc.DrawRectangle(Solid(255, 176, 74, flick), null, new Rect(x - 0.18 * u * k, y - 0.3 * u * k, 0.36 * u * k, 0.6 * u * k));
            }
            // Crows are placed relative to the same trunk base BuildIsle uses for the tree.
            double crX = 0.918 * W, crY = HZ - 0.019 * H;
            var black = Fixed(7, 3, 12, 1);
            for (int i = 0; i < Crows.Length; i++)
            {
                var (mx, my, sd) = Crows[i];
                double r = 0.0075 * H;
                // Each crow faces its Crows sign but turns around while its slow sine is above
                // 0.55.
                double side = sd * (Math.Sin(s * 0.45 + i * 2.2) > 0.55 ? -1 : 1);
                // Nonzero only while the sine is above 0.9; ×10 maps that to 0–1, and the sine of
                // π times it lifts the bird up to 0.5r and back in a short hop.
                double dip = Math.Max(0, Math.Sin(s * 0.8 + i * 4) - 0.9) * 10;
                double bx = crX + mx * H, by = crY + my * H - 0.0012 * H;
                by -= Math.Sin(Math.Min(1, dip) * 3.14) * r * 0.5;
                // Peck amount: short bursts when a sine passes 0.6, plus a small constant bob; it
                // moves the head forward and down.
                double pk = Math.Max(0, Math.Sin(s * 2.1 + i * 2.7) - 0.6) * 2.5 + 0.12 * Math.Sin(s * 3.3 + i);
                // Wing lift appears only while a slow sine is above 0.75, then flutters with
                // |sin(16s)|.
                double wf = Math.Max(0, Math.Sin(s * 0.7 + i * 3.1) - 0.75) * 4 * Math.Abs(Math.Sin(s * 16)) * r * 1.3;
                double ex = bx + side * r * (0.62 + 0.15 * pk), ey = by - r * (1.55 - 0.35 * pk);
                var body = new EllipseGeometry(new Point(bx, by - r * 0.85), r * 0.72, r * 0.5)
                { Transform = new RotateTransform(-0.4 * side * 180 / Math.PI, bx, by - r * 0.85) };
                // Body, wing, head and beak are merged in one nonzero group so they fill as one
                // black shape; the legs are stroked separately.
                var bird = new GeometryGroup { FillRule = FillRule.Nonzero };
                bird.Children.Add(body);
                bird.Children.Add(Poly(new Point(bx - side * r * 0.5, by - r * 0.95), new Point(bx - side * r * 1.45, by - r * 0.25 - wf * 1.6), new Point(bx - side * r * 1.25, by - r * 0.12), new Point(bx - side * r * 0.30, by - r * 0.50)));
                bird.Children.Add(new EllipseGeometry(new Point(ex, ey), r * 0.36, r * 0.36));
                bird.Children.Add(Poly(new Point(ex + side * r * 0.25, ey - r * GhostPad), new Point(ex + side * r * 0.85, ey + r * 0.06), new Point(ex + side * r * 0.25, ey + r * 0.15)));
                bird.Freeze();
                dc.DrawGeometry(black, null, bird);
                var leg = new Pen(black, Math.Max(0.6, r * GhostPad)); leg.Freeze();
                dc.DrawLine(leg, new Point(bx - r * GhostPad, by - r * 0.45), new Point(bx - r * 0.12, by));
                dc.DrawLine(leg, new Point(bx + r * 0.15, by - r * 0.45), new Point(bx + r * 0.14, by));
            }
            dc.Pop();
        }

        /// <summary>
        /// Bakes the island silhouette (hill, house, tree) for the current size into a frozen
        /// DrawingGroup; EnsureSized calls it only when the size key changes.
        /// </summary>
        private Drawing BuildIsle()
        {
            double W = _w; 
            double H = _h;
            double HZ = H * Hz;
            var ink = Fixed(10, 6, 18, 1);
            var dg = new DrawingGroup();
            using (var c = dg.Open())
            {
                var mtn = new StreamGeometry();
                using (var g = mtn.Open())
                {
                    // Closed hill outline from 0.845W to the right edge, peaking about 0.022H
                    // above the sky bottom.
                    g.BeginFigure(new Point(0.845 * W, HZ + 0.004 * H), true, true);
                    g.BezierTo(new Point(0.87 * W, HZ - 0.012 * H), new Point(0.89 * W, HZ - 0.022 * H), new Point(0.92 * W, HZ - 0.021 * H), true, true);
                    g.BezierTo(new Point(0.95 * W, HZ - 0.020 * H), new Point(0.975 * W, HZ - 0.010 * H), new Point(W, HZ - 0.008 * H), true, true);
                    g.LineTo(new Point(W, HZ + 0.008 * H), true, true);
                }
                mtn.Freeze();
                c.DrawGeometry(ink, null, mtn);
                var cx = 0.968 * W;
                var roofY = HZ - 0.012 * H;
                double u = 0.01 * H;
                // The house is a base block plus four towers, each with a triangular roof, topped
                // by two thin rectangles forming a cross on the tallest tower.
                var house = new GeometryGroup { FillRule = FillRule.Nonzero };
                house.Children.Add(new RectangleGeometry(new Rect(cx - 2.6 * u, roofY - 2.6 * u, 5.2 * u, 2.8 * u)));
                foreach (var (mx, w, hh, pk) in new[] { (-2.1, 1.1, 3.8, 1.6), (0.0, 1.5, 5.0, 2.2), (1.9, 1.0, 3.4, 1.4), (-0.95, 0.7, 4.0, 1.1) })
                {
                    house.Children.Add(new RectangleGeometry(new Rect(cx + mx * u - w * u / 2, roofY - hh * u, w * u, hh * u)));
                    house.Children.Add(Poly(new Point(cx + mx * u - w * u * 0.65, roofY - hh * u), new Point(cx + mx * u, roofY - (hh + pk) * u), new Point(cx + mx * u + w * u * 0.65, roofY - hh * u)));
                }
                house.Children.Add(new RectangleGeometry(new Rect(cx - 0.06 * u, roofY - 7.9 * u, 0.12 * u, 0.8 * u)));
                house.Children.Add(new RectangleGeometry(new Rect(cx - 0.30 * u, roofY - 7.65 * u, 0.6 * u, 0.12 * u)));
                house.Freeze();
                c.DrawGeometry(ink, null, house);
                var trunkBase = new Point(0.918 * W, HZ - 0.019 * H);
                // Tree segments are stored in fractions of height relative to the trunk base; pens
                // are never thinner than 0.8 px.
                foreach (var (x1, y1, x2, y2, wd) in _tree)
                    c.DrawLine(RoundPen(ink, Math.Max(0.8, wd * H)), new Point(trunkBase.X + x1 * H, trunkBase.Y + y1 * H),
                        new Point(trunkBase.X + x2 * H, trunkBase.Y + y2 * H));
            }
            dg.Freeze();
            return dg;
        }

        private void DrawGhosts(DrawingContext dc)
        {
            if (_ghosts == null) return;
            double W = _w, H = _h, s = _s;
            // Stops at the shorter of the loaded sprites and GhostPaths, so extra entries in
            // either are ignored.
            for (int i = 0; i < _ghosts.Length && i < GhostPaths.Length; i++)
            {
                var p = GhostPaths[i];
                var g = _ghosts[i];
                // Center in fractions of the viewport, swaying in x and y on sines; f and f2 are
                // in cycles per second, hence the factor 6.28.
                double x = p.x + p.ax * Math.Sin(s * p.f * 6.28 + p.ph), y = p.y + p.ay * Math.Sin(s * p.f2 * 6.28 + p.ph * 1.7) + 0.008 * Math.Sin(s * 0.7 + i);
                // Height is a fraction of H and width keeps the sprite's pixel aspect; ghost 0 is
                // 0.169H tall.
                double hh = p.h * H, wdp = hh * g.W / g.H;
                // Opacity ranges 0.50 to 0.82, rises up to 40% during lightning, and is capped at
                // 1.
                double op = Math.Min(1, (0.66 + 0.16 * Math.Sin(s * 0.7 + i * 3)) * (1 + _flash * 0.4));
                // The ghost is drawn in local coordinates centered on its position, then tilted by
                // up to ±0.05 rad.
                dc.PushTransform(new TranslateTransform(x * W, y * H));
                dc.PushTransform(new RotateTransform(0.05 * Math.Sin(s * 0.4 + i * 2) * 180 / Math.PI));

                var aura = hh * 0.9;
                // The aura is centered 0.1 of its radius below the ghost center.
                DrawGlow(dc, GlowKind.Ghost, op * 0.45, 0, aura * GhostPad, aura, aura);
                // Re-shears the sprite bitmap for this frame before it is drawn.
                WarpGhost(g, s, i);
                double kw = wdp / g.W;
                // kw converts sprite pixels to screen units; the padded bitmap is shifted left by
                // its pad so the unpadded ghost stays centered.
                SceneSprite.Draw(dc, g.Bmp, op,
                    new Rect(-wdp / 2 - g.Pad * kw, -hh / 2, g.Pw * kw, hh));
                // Mouth center and size are fractions of the unpadded ghost box, turned into
                // offsets from its center.
                var (px, py, pwr, pph) = GhostMouths[i];
                double gape = 0.5 + 0.5 * Math.Sin(s * (1.5 + i * 0.4) + i * 1.3);
                double px0 = (px - 0.5) * wdp, py0 = (py - 0.5) * hh;
                double rx = pwr * wdp * 0.5, ry = pph * hh * 0.5;
                Brush dk = Solid(26, 20, 50, op * 0.92);
                // Ghost 0 has an oval mouth that opens with gape; the others get a crescent whose
                // lower curve sinks as gape grows.
                if (i == 0)
                    dc.DrawEllipse(dk, null, new Point(px0, py0), rx * (0.55 + 0.35 * gape), ry * (0.12 + 0.88 * gape));
                else
                {
                    double top = py0 - ry * 0.45;
                    var o = new StreamGeometry();
                    using (var c = o.Open())
                    {
                        c.BeginFigure(new Point(px0 - rx, top), true, true);
                        c.QuadraticBezierTo(new Point(px0, top + ry * (0.35 + 2.4 * gape)), new Point(px0 + rx, top), true, true);
                        c.QuadraticBezierTo(new Point(px0, top + ry * 0.3), new Point(px0 - rx, top), true, true);
                    }
                    o.Freeze();
                    dc.DrawGeometry(dk, null, o);
                }
                dc.Pop();
                dc.Pop();
            }
        }

        /// <summary>
        /// Shears each row horizontally into the padded buffer and uploads it. Rows in the top 30%
        /// move only by Pad; below that the offset grows with the power 1.4 toward the bottom. The
        /// fractional part of the offset blends two neighbouring source pixels, channel by channel,
        /// on the premultiplied 4-byte pixels.
        /// </summary>
        private static void WarpGhost(GhostSprite g, double s, int i)
        {
            int W = g.W, H = g.H, PW = g.Pw, Pad = g.Pad;
            var src = g.Src;
            var o = g.Buf;
            // Clears the buffer so pixels the shifted row does not cover stay transparent.
            Array.Clear(o);
            for (int y = 0; y < H; y++)
            {
                double fy = (double)y / H;
                // The sway term is at most 0.09W and Pad is ceil(0.1W), so the shift stays between
                // about 0.01W and 0.19W and the row always fits inside the padded width.
                double sh = Math.Pow(Math.Max(0, fy - 0.3) / 0.7, 1.4) * W * GhostSway
                    * (Math.Sin(s * 1.6 - fy * 7 + i * 2) * 0.7 + Math.Sin(s * 2.7 - fy * 13 + i) * 0.3) + Pad;
                int bx = (int)Math.Floor(sh);
                double fr = sh - bx;
                int srcRow = y * W * 4, dstRow = y * PW * 4;
                for (int x = 0; x < PW; x++)
                {
                    int j = x - bx;
                    // j = 0 and j = W each read one real neighbour and one zero, which gives a
                    // one-pixel fade at each edge of the row.
                    if (j < 0 || j > W) continue;
                    for (int c = 0; c < 4; c++)
                    {
                        double a0 = j >= W ? 0 : src[srcRow + j * 4 + c];
                        double a1 = j <= 0 ? 0 : src[srcRow + (j - 1) * 4 + c];
                        // Adding 0.5 before the byte cast rounds to nearest.
                        o[dstRow + x * 4 + c] = (byte)(a0 * (1 - fr) + a1 * fr + 0.5);
                    }
                }
            }
            g.Bmp.WritePixels(new Int32Rect(0, 0, PW, H), o, PW * 4, 0);
        }

        private void DrawGhostShip(DrawingContext dc)
        {
            double W = _w, H = _h, HZ = H * Hz, s = _s;
            // The ship repeats every 120 s. It fades in over the first 8% (9.6 s) and out over the
            // last 8%, and stays fully faded in between.
            double cyc = s % 120, e = cyc / 120, fade = Math.Min(1, Math.Min(e / 0.08, (1 - e) / 0.08));
            // Base opacity is 0.55, raised toward 1 by lightning.
            double Op = Math.Max(0, fade) * Math.Min(1, 0.55 + _flash * 0.6);
            if (Op <= 0) return;
            // Across the cycle the ship drifts from 0.15W to 0.30W and sinks slightly, while its
            // scale ss doubles from 0.022H to 0.044H.
            double x = (0.15 + 0.15 * e) * W, y = HZ + (0.001 + 0.004 * e) * H + Math.Sin(s * 0.9) * 0.001 * H, ss = (0.022 + 0.022 * e) * H;
            dc.DrawEllipse(RGrad(x, y - ss * 0.8, ss * 4, ((160, 150, 200), Op * (0.18 + _flash * 0.3), 0), ((160, 150, 200), 0, 1)), null, new Point(x, y - ss * 0.8), ss * 4, ss * 4);
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new RotateTransform(Math.Sin(s * 0.8) * 0.03 * 180 / Math.PI));
            // Scales the unit ship to pixels, which is why ShipPen has width 0.05.
            dc.PushTransform(new ScaleTransform(ss, ss));
            dc.PushOpacity(Op * 0.85);
            var fillB = Fixed(12, 8, 22, 1);
            dc.DrawGeometry(fillB, null, _shipBody);
            dc.DrawGeometry(null, ShipPen, _shipLines);
            // Pennant tip flutters ±0.03 units at 5 rad/s.
            var pennant = Poly(new Point(0.05, -1.72), new Point(0.35, -1.66 + Math.Sin(s * 5) * 0.03), new Point(0.22, -1.62), new Point(0.32, -1.56), new Point(0.05, -1.58));
            dc.DrawGeometry(fillB, null, pennant);
            // Four pops balance the three transforms and the opacity push.
            dc.Pop();
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }

        private void BuildShip()
        {
            var body = new GeometryGroup { FillRule = FillRule.Nonzero };
            // Hull outline in unit coordinates: keel along y = 0, bow on the right and a raised
            // stern on the left.
            body.Children.Add(Freeze(Geometry.Parse("M-0.9,0 L0.8,0 Q1.0,-0.12 1.08,-0.3 L0.72,-0.22 L-0.7,-0.24 L-0.95,-0.42 L-1.02,-0.28 Z")));
            // Adds one sail: a top edge, a right side, then five points running left along a
            // ragged foot.
            void Add(double mx, double y1, double y2, double w, int seed)
            {
                var pts = new List<Point> { new Point(mx - w, y1), new Point(mx + w, y1), new Point(mx + w * 0.9, y2) };
                // Points where (i + seed) is odd drop 0.14, the others 0.02, so seed chooses which
                // points are notched.
                for (int i = 1; i <= 5; i++)
                    pts.Add(new Point(mx + w * 0.9 - i / 5.0 * w * 1.85, y2 - ((i + seed) % 2 == 1 ? 0.14 : 0.02)));
                body.Children.Add(Poly(pts.ToArray()));
            }
            Add(-0.45, -1.35, -0.95, 0.28, 0);
            Add(-0.45, -0.88, -0.45, 0.33, 1);
            Add(0.05, -1.62, -1.12, 0.30, 1);
            Add(0.05, -1.05, -0.50, 0.38, 0);
            Add(0.55, -1.22, -0.78, 0.25, 0);
            Add(0.55, -0.72, -0.40, 0.30, 1);
            body.Freeze();
            _shipBody = body;
            var ld = new GeometryGroup();
            // Three masts rise from deck height −0.22, plus a bowsprit line off the bow.
            foreach (var (dx, len) in new[] { (-0.45, 1.25), (0.05, 1.50), (0.55, 1.12) })
                ld.Children.Add(new LineGeometry(new Point(dx, -0.22), new Point(dx, -0.22 - len)));
            ld.Children.Add(new LineGeometry(new Point(1.02, -0.28), new Point(1.45, -0.52)));
            ld.Freeze();
            _shipLines = ld;
        }

        private void DrawBats(DrawingContext dc)
        {
            var fl = _flock;
            if (fl == null) return;
            // f is flock progress, 0 at creation and 1 after Dur seconds.
            double W = _w, H = _h, s = _s, f = (s - fl.T0) / fl.Dur;
            var black = Fixed(7, 3, 12, 1);
            // Bodies are drawn in a first pass and eyes in a second, so no bat body covers another
            // bat's eyes.
            foreach (var bt in fl.Bats)
            {
                // x moves from 1.1W to −0.15W as f goes from 0 to 1; y rises 0.22H with a small
                // wobble.
                double x = (1.1 - 1.25 * f + bt.Dx) * W;
                double y = (0.5 - 0.22 * f + 0.02 * Math.Sin(f * 8 + bt.Wob) + bt.Dy) * H;
                double r = 0.0196 * H * bt.Sc;
                dc.PushTransform(new TranslateTransform(x, y));
                dc.PushTransform(new ScaleTransform(r, r));
                // The wing pose argument swings between −1 and 1 at each bat's own flap rate.
                dc.DrawGeometry(black, null, BatShape(Math.Sin(s * bt.F + bt.Ph)));
                dc.Pop();
                dc.Pop();
            }
            foreach (var bt in fl.Bats)
            {
                double x = (1.1 - 1.25 * f + bt.Dx) * W;
                double y = (0.5 - 0.22 * f + 0.02 * Math.Sin(f * 8 + bt.Wob) + bt.Dy) * H;
                double r = 0.0196 * H * bt.Sc, er = r * 0.12;
                foreach (int sd in new[] { -1, 1 })
                    DrawGlow(dc, GlowKind.BatEye, 0.9, x + sd * r * 0.05, y - r * 0.04, er, er);
            }
        }

        /// <summary>
        /// Unit bat centered at the origin. f from −1 to 1 raises or lowers the wingtips. The two
        /// wings are mirrored through sd, the ears form one polyline figure, and the body is an
        /// ellipse.
        /// </summary>
        private static Geometry BatShape(double f)
        {
            var body = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var c = body.Open())
            {
                foreach (double sd in new[] { 1.0, -1 })
                {
                    double X(double v) => v * sd;
                    c.BeginFigure(new Point(X(0.08), -0.06), true, true);
                    c.QuadraticBezierTo(new Point(X(0.45), -0.30 - 0.35 * f), new Point(X(1.0), -0.12 - 0.6 * f), true, true);
                    c.QuadraticBezierTo(new Point(X(0.9), -0.45 * f), new Point(X(0.76), 0.06 - 0.42 * f), true, true);
                    c.QuadraticBezierTo(new Point(X(0.66), -0.02 - 0.3 * f), new Point(X(0.54), GhostPad - 0.28 * f), true, true);
                    c.QuadraticBezierTo(new Point(X(0.42), 0.02 - 0.16 * f), new Point(X(0.3), 0.12 - 0.12 * f), true, true);
                    c.QuadraticBezierTo(new Point(X(0.2), 0.06), new Point(X(0.08), 0.12), true, true);
                }
                c.BeginFigure(new Point(-0.10, -0.12), true, true);
                c.PolyLineTo(new[] { new Point(-0.08, -0.28), new Point(-0.02, -0.16), new Point(0.02, -0.16), new Point(0.08, -0.28), new Point(GhostPad, -0.12) }, true, true);
            }
            var gg = new GeometryGroup { FillRule = FillRule.Nonzero };
            gg.Children.Add(body);
            gg.Children.Add(new EllipseGeometry(new Point(0, 0.02), 0.13, 0.19));
            gg.Freeze();
            return gg;
        }

        private void DrawWave(DrawingContext dc, int layer, double bottom, Brush fill, Pen crest)
        {
            double W = _w, H = _h;
            // Samples the surface every 4 px or more (W/240 on wide views) out to W + STEP, so the
            // edge reaches past the right side.
            double STEP = Math.Max(4, W / 240);
            var pts = new List<Point>();
            for (double x = 0; x <= W + STEP; x += STEP) pts.Add(new Point(x, Surf(x, layer)));
            var fillG = new StreamGeometry();
            using (var c = fillG.Open())
            {
                c.BeginFigure(pts[0], true, true);
                // The fill figure is not stroked; the crest line is drawn afterwards as its own
                // geometry.
                c.PolyLineTo(pts.Skip(1).ToList(), false, false);
                c.LineTo(new Point(W + STEP, bottom), false, false);
                c.LineTo(new Point(0, bottom), false, false);
            }
            fillG.Freeze();
            dc.DrawGeometry(fill, null, fillG);
            var ln = new StreamGeometry();
            using (var c = ln.Open())
            {
                c.BeginFigure(pts[0], false, false);
                c.PolyLineTo(pts.Skip(1).ToList(), true, true);
            }
            ln.Freeze();
            double cw = Math.Max(0.8, H / 1000);
            // Only the crest pen's brush is used; its width is replaced by one scaled with height,
            // at least 0.8 px.
            dc.DrawGeometry(null, new Pen(crest.Brush, cw), ln);
            // During lightning an extra pale stroke brightens the crest.
            if (_flash > 0.02)
                dc.DrawGeometry(null, new Pen(Solid(215, 205, 255, Math.Min(0.7, _flash * 0.5)), Math.Max(1.4, H / 560)), ln);
        }

        private void DrawMoonPath(DrawingContext dc)
        {
            double W = _w, H = _h, s = _s;
            // Glints fill the water from the sky bottom to 0.8H, in rows spaced 1.8 STEP apart.
            double HZ = H * Hz, BOT = H * 0.8;
            double STEP = Math.Max(2, H * 0.0045);
            int row = 0;
            for (double y = HZ + STEP; y < BOT; y += STEP * 1.8)
            {
                double fy = (y - HZ) / (BOT - HZ);
                double d = Math.Sin(s * 1.7 + row * 1.73) * 0.5 + 0.5;
                double ch = Math.Sin(s * 2.6 - row * 2.41) * 0.5 + 0.5;
                // fy is depth from 0 to 1; glints grow from 1.4% to 4.4% of the width with depth,
                // scaled by a per-row pulse of 0.4 to 1.3.
                double len = W * (0.014 + fy * 0.03) * (0.4 + d * 0.9);
                // Centered under the moon; the sideways sway grows up to four times toward the
                // bottom.
                double cx = MoonX * W + Math.Sin(s * 0.7 + row * 0.9) * W * 0.004 * (1 + fy * 3);
                // Alpha (1 − fy) × (0.12 to 0.47), capped at 0.7, fades the glints with depth.
                dc.DrawEllipse(Solid(255, 140, 60, Math.Min(0.7, (1 - fy) * (0.12 + 0.35 * ch) * 1)), null, new Point(cx, y), len / 2, STEP * 0.45);
                row++;
            }
        }

        private void DrawEyes(DrawingContext dc)
        {
            double W = _w, H = _h, s = _s;
            for (int i = 0; i < Eyes.Length; i++)
            {
                // Each entry gives x and y as viewport fractions and a size factor for both the
                // glow and the bright dot.
                var (ux, uy, al) = Eyes[i];
                double op = 0.55 + 0.25 * Math.Sin(s * 1.3 + i * 1.7);
                double r = H * 0.008 * al;
                DrawGlow(dc, GlowKind.Eye, op, ux * W, uy * H, r, r);
                double cdot = H * 0.0014 * al;
                dc.DrawEllipse(Solid(190, 255, 180, op * 0.9), null, new Point(ux * W, uy * H), cdot, cdot);
            }
        }

        /// <summary>
        /// Draws in boat-local units through BoatX, BoatY and BoatLen, not viewport pixels. It
        /// calls EnsureStatic itself because it may run before any Sky, Sea or Front draw, and it
        /// draws nothing if the boat outline was never built.
        /// </summary>
        public void DrawBoat(DrawingContext dc)
        {
            EnsureStatic();
            if (_boatAll == null) return;
            double s = _boatS, fl = _fl[1];
            // Darkens the whole outline with a horizontal fade that starts near the stern.
            dc.DrawGeometry(SternShade, null, _boatAll);
            // The rim bitmap is rendered at twice size and drawn at 488.77 × 420 units, half its
            // pixel size.
            if (_rimBmp != null)
                SceneSprite.Draw(dc, _rimBmp, 0.75,
                    new Rect(0, 0, 488.77, 420));
            // The lantern glow is clipped to the boat outline, and its opacity goes from 0.5 to 1
            // with flicker 1.
            dc.PushClip(_boatAll);
            dc.PushOpacity(0.5 + 0.5 * fl);
            {
                double cx = BoatX(0.612), cy = BoatY(0.57), r = BoatLen(0.15);
                dc.DrawEllipse(SailGlow, null, new Point(cx, cy), r, r);
            }
            dc.Pop();
            dc.Pop();

            // Four reflection ellipses below the lantern, each wider and fainter (alpha 0.34,
            // 0.27, 0.20, 0.13 times flicker). Multiplying by 1920 / 1085.6 turns the height-based
            // BoatLen into a width fraction.
            for (int i = 0; i < 4; i++)
            {
                double gw = BoatLen(0.006) * 1920 / 1085.6 * (1 + i * 0.5) * (0.7 + 0.3 * Math.Sin(s * 2 + i + 1));
                dc.DrawEllipse(Solid(255, 140, 50, (0.34 - i * 0.07) * fl), null,
                    new Point(BoatX(0.612) + Math.Sin(s * 1.3 + i) * BoatLen(0.002) * 1920 / 1085.6, BoatY(0.705 + i * 0.011)),
                    gw, BoatLen(0.0022));
            }
            // Lantern centered at width fraction 0.612, bottom at height fraction 0.578, size
            // 0.024 of height.
            double lamX = BoatX(0.612), lamSz = BoatLen(0.024);
            DrawPumpkin(dc, lamX, BoatY(0.578), lamSz, fl);
        }

        public void DrawPier(DrawingContext dc)
        {
            // Uses the pier clock and flicker 0, the one shared with the island window.
            double s = _pierS, fl = _fl[0];
            double lamX = 42.239999999999995;
            for (int i = 0; i < 4; i++)
            {
                double gw = 11.52 * (1 + i * 0.5) * (0.7 + 0.3 * Math.Sin(s * 2 + i));
                // Reflection y is a design-height fraction minus the pier offset; for i = 0 that
                // is 0.69 × 1085.6 − 643.7 ≈ 105.4.
                dc.DrawEllipse(Solid(255, 140, 50, (0.34 - i * 0.07) * fl), null,
                    new Point(lamX + Math.Sin(s * 1.3 + i) * 1920 * 0.002, (0.69 + i * 0.011) * 1085.6 - 643.7),
                    gw, 2.3883199999999998);
            }
            DrawPumpkin(dc, lamX, 46.19879999999989, 58.62239999999999, fl);
        }

        /// <summary>
        /// Jack-o'-lantern centered on x with its bottom at yb, sz tall and 1.4 sz wide. Order:
        /// glow, two-tone stem, five rib ellipses (outer ones first, strokes on the four side ribs
        /// only), crease arcs, highlight, glowing face, teeth clipped to the mouth, then the face
        /// outline.
        /// </summary>
        private void DrawPumpkin(DrawingContext dc, double x, double yb, double sz, double fl)
        {
            double w = sz * 1.4, h = sz;
            // Height at xw on a quadratic curve with end heights 0.03 and middle control b, over
            // xw from −0.4 to 0.4. Because the control sits at the midpoint in x, xw maps linearly
            // to the curve parameter: xw = 0 with b = 0.30 gives 0.165h, the middle of the mouth's
            // top edge.
            double Qy(double xw, double b) { double tt = (xw + 0.4) / 0.8; return ((1 - tt) * (1 - tt) * 0.03 + 2 * tt * (1 - tt) * b + tt * tt * 0.03) * h; }
            // Point on an ellipse with radii 0.1w and 0.49h, used for the two crease arcs on
            // either side of center.
            Point E(double a) => new Point(w * GhostPad * Math.Cos(a), h * 0.49 * Math.Sin(a));
            double cy = yb - h * 0.5;
            // Glow size is 4.2 times the lantern height, and its strength follows the flicker
            // value passed in.
            DrawGlow(dc, GlowKind.Lamp, 0.55 * fl, x, cy, sz * 4.2, sz * 4.2);
            dc.PushTransform(new TranslateTransform(x, cy));
            var stem = new StreamGeometry();
            using (var c = stem.Open()) { c.BeginFigure(new Point(0, -h * 0.4), false, false); c.QuadraticBezierTo(new Point(-w * 0.03, -h * 0.66), new Point(w * 0.12, -h * 0.72), true, true); }
            stem.Freeze();
            dc.DrawGeometry(null, RoundPen(Fixed(47, 74, 20, 1), h * 0.15), stem);
            dc.DrawGeometry(null, RoundPen(Fixed(95, 143, 42, 1), h * GhostPad), stem);
            var skin = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientOrigin = new Point(-w * 0.12, -h * 0.25), Center = new Point(0, 0), RadiusX = w * 0.6, RadiusY = w * 0.6 };
            skin.GradientStops.Add(new GradientStop(Color.FromRgb(255, 154, 54), 0.08));
            skin.GradientStops.Add(new GradientStop(Color.FromRgb(240, 106, 26), 0.6));
            skin.GradientStops.Add(new GradientStop(Color.FromRgb(184, 66, 12), 1));
            skin.Freeze();
            var stroke = new Pen(Solid(140, 40, 8, 0.55), Math.Max(0.6, h * 0.025)); stroke.Freeze();
            var ribs = new[] { (-0.34, 0.2, 0.44), (0.34, 0.2, 0.44), (-0.17, 0.25, 0.49), (0.17, 0.25, 0.49), (0.0, 0.23, 0.5) };
            for (int k = 0; k < ribs.Length; k++)
            {
                var (rx, ry, rh) = ribs[k];
                dc.DrawEllipse(skin, k < 4 ? stroke : null, new Point(rx * w, 0), ry * w, rh * h);
            }
            var L = new StreamGeometry();
            using (var c = L.Open())
            {
                c.BeginFigure(E(-1.2), false, false);
                c.ArcTo(E(1.2), new Size(w * GhostPad, h * 0.49), 0, false, SweepDirection.Clockwise, true, false);
                c.BeginFigure(E(1.94), false, false);
                c.ArcTo(E(4.34), new Size(w * GhostPad, h * 0.49), 0, false, SweepDirection.Clockwise, true, false);
            }
            L.Freeze();
            dc.DrawGeometry(null, new Pen(Solid(140, 40, 8, 0.5), Math.Max(0.6, h * 0.022)), L);
            double ang = -0.5;
            // Tilts the highlight −0.5 rad about its own center.
            dc.PushTransform(new RotateTransform(ang * 180 / Math.PI, -w * 0.2, -h * 0.28));
            dc.DrawEllipse(Solid(255, 210, 140, 0.28), null, new Point(-w * 0.2, -h * 0.28), w * GhostSway, h * 0.08);
            dc.Pop();
            var tri = new StreamGeometry();
            using (var c = tri.Open())
            {
                c.BeginFigure(new Point(-w * 0.4, h * 0.03), true, true);
                c.QuadraticBezierTo(new Point(0, h * 0.3), new Point(w * 0.4, h * 0.03), true, true);
                c.QuadraticBezierTo(new Point(0, h * 0.72), new Point(-w * 0.4, h * 0.03), true, true);
            }
            tri.Freeze();
            var face = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (double sd in new[] { -1.0, 1 })
                face.Children.Add(Poly(new Point(sd * w * 0.33, -h * 0.04), new Point(sd * w * GhostPad, -h * 0.03), new Point(sd * w * 0.18, -h * 0.28)));
            face.Children.Add(tri);
            face.Freeze();
            var glow = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(0, h * 0.05), GradientOrigin = new Point(0, h * 0.05), RadiusX = w * 0.45, RadiusY = w * 0.45 };
            // The inner glow grows brighter and whiter with flicker: at fl = 1 the green channel
            // reaches 255.
            glow.GradientStops.Add(new GradientStop(Color.FromRgb(255, ToByte((236 + 19 * fl) / 255), ToByte((120 + 60 * fl) / 255)), 0));
            glow.GradientStops.Add(new GradientStop(Color.FromRgb(255, ToByte((170 + 40 * fl) / 255), 40), 0.55));
            glow.GradientStops.Add(new GradientStop(Color.FromRgb(255, 122, 16), 1));
            glow.Freeze();
            dc.DrawGeometry(glow, null, face);
            var cut = Fixed(232, 98, 26, 1);
            double gt = w * GhostSway;
            // Tooth rectangles are clipped to the mouth, so only their inside parts show. The
            // upper teeth hang from the top curve (b = 0.30) and the lower ones rise from the
            // bottom curve (b = 0.72).
            dc.PushClip(tri);
            {
                foreach (double gx in new[] { -0.13, 0.13 })
                {
                    double gyb = Qy(gx, 0.30);
                    dc.DrawRectangle(cut, null, new Rect(gx * w - gt / 2, gyb - h * 0.06, gt, h * 0.14));
                }
                foreach (double gx in new[] { -0.27, 0.0, 0.27 })
                {
                    double gyb = Qy(gx, 0.72);
                    dc.DrawRectangle(cut, null, new Rect(gx * w - gt / 2, gyb - h * 0.065, gt, h * 0.12));
                }
            }
            dc.Pop();
            dc.DrawGeometry(null, new Pen(Solid(150, 50, 10, 0.6), Math.Max(0.6, h * 0.020)), face);
            dc.Pop();
        }

        private void EnsureSized()
        {
            // The key rounds the size to whole pixels, so sub-pixel changes that pass Tick's 0.5
            // px test may still reuse the cached brushes.
            string key = $"{_w:0}x{_h:0}";
            if (_key == key) return;
            var W = _w;
            var H = _h;
            double HZ = H * Hz;
            var sky = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, HZ), MappingMode = BrushMappingMode.Absolute };
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(7, 4, 15), 0.0));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(20, 10, 38), 0.4));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(42, 18, 56), 0.75));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(74, 26, 68), 1.0));
            sky.Freeze();
            _skyFill = sky;
            _backFill = VFill(H * 0.672, H * 0.71, (42, 18, 68), 0.6);
            _frontFill = VFill(H * 0.68, H * 0.75, (18, 8, 36), 0.62);
            // The vignette stays clear out to 0.45H from the center. As a fraction of the 0.62W
            // radius, 1920 × 1080 gives k ≈ 0.408; the 0.99 cap keeps the stop below the outer
            // stop on tall views.
            double k = 0.45 * H / (0.62 * W);
            var vig = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(W / 2, H / 2), GradientOrigin = new Point(W / 2, H / 2), RadiusX = 0.62 * W, RadiusY = 0.62 * W };
            vig.GradientStops.Add(new GradientStop(Rgba((6, 3, 14), 0), Math.Min(0.99, k)));
            vig.GradientStops.Add(new GradientStop(Rgba((6, 3, 14), 0.55), 1));
            vig.Freeze();
            _vignette = vig;
            _moonBmp = BuildMoon(MoonR * H);
            _isle = BuildIsle();
            _key = key;
        }

        /// <summary>
        /// Renders the moon to a bitmap of side 2r + 4, centered at c = r + 2. Layers: shaded disc,
        /// blurred blotches, small crater dots, then edge darkening, all clipped to the disc.
        /// </summary>
        private static BitmapSource BuildMoon(double r)
        {
            double K = r * 2 + 4, c = r + 2;
            var shape = new EllipseGeometry(new Point(c, c), r, r);
            shape.Freeze();
            var moon = new ContainerVisual();

            var body = new DrawingVisual();
            using (var d = body.RenderOpen())
            {
                var g = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientOrigin = new Point(c - r * 0.3, c - r * 0.35), Center = new Point(c, c), RadiusX = r, RadiusY = r };
                g.GradientStops.Add(new GradientStop(Color.FromRgb(255, 246, 216), 0.1));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(251, 224, 160), 0.55));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(240, 184, 96), 0.865));
                g.GradientStops.Add(new GradientStop(Color.FromRgb(224, 145, 62), 1));
                g.Freeze();
                d.DrawGeometry(g, null, shape);
            }
            moon.Children.Add(body);

            // The blotches are blurred; an outer container with the same clip trims the blur spill
            // at the rim.
            var marks = new DrawingVisual { Clip = shape, Effect = new System.Windows.Media.Effects.BlurEffect { Radius = Math.Max(1, r * 0.04) * 3, KernelType = System.Windows.Media.Effects.KernelType.Gaussian } };
            using (var d = marks.RenderOpen())
            {
                var mb = Fixed(176, 120, 60, 0.2);
                foreach (var (mx, my, k) in new[] { (-0.32, -0.18, 0.22), (0.22, 0.12, 0.30), (-0.08, 0.46, 0.16), (0.4, -0.38, 0.12), (-0.5, 0.3, 0.12), (0.05, -0.5, GhostPad), (0.55, 0.4, 0.14) })
                {
                    d.PushTransform(new RotateTransform(0.3 * 180 / Math.PI, c + mx * r, c + my * r));
                    d.DrawEllipse(mb, null, new Point(c + mx * r, c + my * r), k * r, k * r * 0.85);
                    d.Pop();
                }
            }
            var clipped = new ContainerVisual { Clip = shape };
            clipped.Children.Add(marks);
            moon.Children.Add(clipped);

            var terrain = new DrawingVisual { Clip = shape };
            using (var d = terrain.RenderOpen())
            {
                var eb = Fixed(150, 96, 50, 0.18);
                for (int i = 0; i < 26; i++)
                {
                    // Angles step by about 2.4 rad while the radius grows with the square root of
                    // the index, which spreads 26 dots fairly evenly over 85% of the disc. Dot
                    // size cycles through four steps.
                    double phi = i * 2.39996, dd = Math.Sqrt((i + 0.5) / 26.0) * 0.85, ce = r * (0.025 + (i % 4) * 0.012);
                    d.DrawEllipse(eb, null, new Point(c + Math.Cos(phi) * dd * r, c + Math.Sin(phi) * dd * r), ce, ce);
                }
                // Transparent out to 0.476 of 1.05r, then darkening toward the rim.
                var sh = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientOrigin = new Point(c - r * 0.35, c - r * 0.35), Center = new Point(c, c), RadiusX = r * 1.05, RadiusY = r * 1.05 };
                sh.GradientStops.Add(new GradientStop(Rgba((120, 60, 20), 0), 0.476));
                sh.GradientStops.Add(new GradientStop(Rgba((120, 60, 20), 0.28), 1));
                sh.Freeze();
                d.DrawRectangle(sh, null, new Rect(0, 0, K, K));
            }
            moon.Children.Add(terrain);
            return Snap(moon, K, K);
        }

        /// <summary>
        /// Renders a visual into a frozen 96-DPI premultiplied bitmap whose size is rounded up and
        /// is at least 1 × 1.
        /// </summary>
        private static BitmapSource Snap(Visual v, double w, double h)
        {
            var host = new ContainerVisual();
            host.Children.Add(v);
            var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(host);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Closed, filled and stroked polygon from the points in order; it needs at least one
        /// point.
        /// </summary>
        private static Geometry Poly(params Point[] p)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(p[0], true, true);
                c.PolyLineTo(p.Skip(1).ToList(), true, true);
            }
            g.Freeze();
            return g;
        }

        private static Pen RoundPen(Brush b, double w) => Frozen(
            new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round });

        /// <summary>
        /// Runs its setup only once. A failed ghost image load is logged and leaves _ghosts null,
        /// and the scene continues without ghosts. BuildBoatShapes runs outside the try, so its
        /// exceptions reach the caller.
        /// </summary>
        private void EnsureStatic()
        {
            if (_staticReady) return;
            _staticReady = true;
            BuildShip();
            try
            {
                // Loads two sprite images from the assembly's resources; OnLoad decodes them at
                // once.
                _ghosts = new[] { "Ghost1.png", "Ghost2.png" }.Select(name =>
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri($"pack://application:,,,/Selmelin.Learning.Scenes.Halloween;component/{name}");
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    bi.Freeze();
                    // Converts to Pbgra32 so WarpGhost can treat each pixel as four premultiplied
                    // bytes.
                    var f = new FormatConvertedBitmap(bi, PixelFormats.Pbgra32, null, 0);
                    int W = f.PixelWidth, H = f.PixelHeight;
                    // Pad is ceil(0.1W) on each side; Buf and Bmp are reused on every warp, so no
                    // per-frame allocation is needed.
                    int pad = (int)Math.Ceiling(W * GhostPad), PW = W + pad * 2;
                    var src = new byte[W * H * 4];
                    f.CopyPixels(src, W * 4, 0);
                    return new GhostSprite { W = W, H = H, Pad = pad, Pw = PW, Src = src, Buf = new byte[PW * H * 4]
, Bmp = new WriteableBitmap(PW, H, 96, 96, PixelFormats.Pbgra32, null) };
                }).ToArray();
            }
            catch (Exception ex)
            {
                _ghosts = null;
                // Logs the failure as a warning.
                AppLog.Warn("[장면] 할로윈 유령 그림을 못 읽음 — 유령 없이", ex);
            }
            BuildBoatShapes();
        }

        private void BuildBoatShapes()
        {
            // If any input is missing, _boatAll stays null, DrawBoat draws nothing, and no later
            // attempt is made.
            if (Sail == null || Jib == null || Flag == null || Mast == null || Hull == null) return;
            var boatGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
            boatGroup.Children.Add(Sail);
            boatGroup.Children.Add(Jib);
            boatGroup.Children.Add(Flag);
            boatGroup.Children.Add(Mast);
            // Sails, jib, flag and mast are united into one flattened outline that is the source
            // for the rim glow.
            var sailFlat = boatGroup.GetFlattenedPathGeometry();
            // Each call clones the outline and offsets the copy; a clone of a frozen geometry can
            // be changed, so this also works after the freeze below.
            Geometry Shift(double dx, double dy) { var c = (Geometry)sailFlat.Clone(); c.Transform = new TranslateTransform(dx, dy); return c; }
            sailFlat.Freeze();
            _sailAll = sailFlat;

            // Widening the hull by an 8-unit pen and uniting it with the hull and sails gives the
            // full outline used as the shade fill and glow clip.
            var stroke = new Pen(Brushes.Black, 8) { LineJoin = PenLineJoin.Round };
            var rim = (Geometry)Hull.GetWidenedPathGeometry(stroke);

            var combiner = new CombinedGeometry(GeometryCombineMode.Union, Hull, rim);
            var all = (Geometry)new CombinedGeometry(GeometryCombineMode.Union, sailFlat, combiner).GetFlattenedPathGeometry();
            all.Freeze();
            _boatAll = all;

            // Removing a copy shifted 2.85 left from the sails leaves a thin strip along their
            // right edges; the copy shifted down leaves a strip along their top edges. Their union
            // is the lit rim.
            var x = new CombinedGeometry(GeometryCombineMode.Exclude, sailFlat, Shift(-2.85, 0));
            var y = new CombinedGeometry(GeometryCombineMode.Exclude, sailFlat, Shift(0, 2.85));
            var rimG = (Geometry)new CombinedGeometry(GeometryCombineMode.Union, x, y).GetFlattenedPathGeometry();
            rimG.Freeze();
            var amber = Fixed(255, 150, 62, 1);
            // Both a blurred and a sharp amber copy are rendered at scale 2 into a 977.54 × 840
            // bitmap, which DrawBoat draws at half size.
            var host = new ContainerVisual { Transform = new ScaleTransform(2, 2) };
            var glow = new DrawingVisual { Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 13.6, KernelType = System.Windows.Media.Effects.KernelType.Gaussian } };
            using (var d = glow.RenderOpen()) d.DrawGeometry(amber, null, rimG);
            var line = new DrawingVisual();
            using (var d = line.RenderOpen()) d.DrawGeometry(amber, null, rimG);
            host.Children.Add(glow);
            host.Children.Add(line);
            _rimBmp = Snap(host, 977.54, 840);
        }

        private void DrawGlow(DrawingContext dc, GlowKind kind, double a, double cx, double cy, double rx, double ry)
        {
            // Alpha is quantized to 41 levels and one brush is cached per kind and level, so the
            // cache holds at most 164 brushes. For example, a = 0.33 gives bucket 13 and opacity
            // 0.325. A zero bucket or a radius under 0.2 px draws nothing.
            int bucket = Math.Clamp((int)Math.Round(a * 40), 0, 40);
            if (bucket == 0 || rx < 0.2 || ry < 0.2) return;
            int key = (int)kind * 100 + bucket;
            if (!_glows.TryGetValue(key, out var b))
            {
                var (r, g, bl, steep, soft) = GlowSpec[(int)kind];
                double op = bucket / 40.0;
                // Relative mapping lets one cached brush fill an ellipse of any size.
                var brush = new RadialGradientBrush();
                brush.GradientStops.Add(new GradientStop(Rgba((r, g, bl), op), 0));
                // The middle stop at the kind's steep position keeps soft times the center alpha,
                // which sets how quickly the glow falls off.
                brush.GradientStops.Add(new GradientStop(Rgba((r, g, bl), op * soft), steep));
                brush.GradientStops.Add(new GradientStop(Rgba((r, g, bl), 0), 1));
                brush.Freeze();
                _glows[key] = brush;
                b = brush;
            }
            dc.DrawEllipse(b, null, new Point(cx, cy), rx, ry);
        }

        /// <summary>
        /// Vertical fade from alpha a at y = top to transparent at y = bottom, in absolute pixels.
        /// </summary>
        private static Brush VFill(double top, double bottom, (int, int, int) c, double a)
        {
            var g = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, top), EndPoint = new Point(0, bottom) };
            g.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
            g.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
            g.Freeze();
            return g;
        }

        private static readonly (double, double, double)[] Eyes = { (0.842, 0.8565, 1.3), (0.7184, 0.767, 0.8), (0.1002, 0.7514, 0.75), (0.995, 0.8207, 1.0) };
        /// <summary>
        /// Per ghost: base center (x, y), sway amplitudes (ax, ay), frequencies f and f2 in cycles
        /// per second, phase ph, and height h as a fraction of H.
        /// </summary>
        private static readonly (double x, double y, double ax, double ay, double f, double f2, double ph, double h)[] GhostPaths =
        {
            (0.20, 0.13, 0.080, 0.035, 0.018, 0.028, 0, 0.169),
            (0.80, 0.12, 0.080, 0.030, 0.015, 0.024, 2.1, 0.12),
        };
        /// <summary>
        /// Mouth center and size as fractions of each ghost's unpadded box; the index matches the
        /// ghost index.
        /// </summary>
        private static readonly (double x, double y, double w, double h)[] GhostMouths =
        {
            (0.445, 0.272, 0.100, 0.150),
            (0.525, 0.258, 0.190, 0.075),
        };
        /// <summary>
        /// Crow offsets from the trunk base in fractions of height, plus the default facing sign.
        /// </summary>
        private static readonly (double mx, double my, int s)[] Crows =
        {
            (-0.016, -0.0234, -1),
            (-0.036, -0.0262, 1),
        };

        private static Brush HGrad(double x0, double x1, (int, int, int) c, double a)
        {
            var g = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(x0, 0), EndPoint = new Point(x1, 0) };
            g.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
            g.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Builds a new frozen absolute radial brush on every call; these brushes are not cached.
        /// </summary>
        private static Brush RGrad(double cx, double cy, double r, params ((int r, int g, int b), double a, double at)[] stops)
        {
            var g = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = r, RadiusY = r };
            foreach (var (c, a, t) in stops) g.GradientStops.Add(new GradientStop(Rgba(c, a), t));
            g.Freeze();
            return g;
        }

        private static Brush RGradUnit(params ((int r, int g, int b), double a, double at)[] stops)
        {
            var g = new RadialGradientBrush();
            foreach (var (c, a, t) in stops) g.GradientStops.Add(new GradientStop(Rgba(c, a), t));
            g.Freeze();
            return g;
        }

        private static Pen Frozen(Pen p) { p.Freeze(); return p; }
        private static Geometry Freeze(Geometry g) { g.Freeze(); return g; }

        /// <summary>
        /// Shared pens. ShipPen is 0.05 wide because it is drawn under the ship's ss scale;
        /// DrawWave reuses only the crest pens' brushes.
        /// </summary>
        private static readonly Pen ShipPen = Frozen(new Pen(Fixed(12, 8, 22, 1), 0.05));
        private static readonly Pen BackCrest = Frozen(new Pen(Fixed(255, 150, 90, 0.22), 1));
        private static readonly Pen FrontCrest = Frozen(new Pen(Fixed(190, 140, 230, 0.3), 1));
        /// <summary>
        /// Fades from about −8.3 to about 117.3 boat units, starting at BoatX(0.36).
        /// </summary>
        private static readonly Brush SternShade = HGrad(BoatX(0.36), BoatX(0.36) + BoatLen(0.0696) * 1920 / 1085.6, (6, 2, 14), 0.5);
        /// <summary>
        /// Relative radial brush, so it fits whatever ellipse DrawBoat draws.
        /// </summary>
        private static readonly Brush SailGlow = RGradUnit(
            ((255, 140, 50), 0.6, 0), ((255, 120, 40), 0.2, 0.4), ((255, 110, 40), 0, 1));

        /// <summary>
        /// Rows in GlowKind order: color, position of the middle stop, and the alpha factor at that
        /// stop.
        /// </summary>
        private static readonly (int r, int g, int b, double steep, double soft)[] GlowSpec =
        {
            (255, 140, 50, 0.30, 0.35),
            (150, 255, 140, 0.25, 0.40),
            (120, 180, 255, 0.35, 0.25),
            (255, 200, 70, 0.30, 0.45),
        };

        /// <summary>
        /// X is a fraction of width, Y a fraction of sky height, R size in pixels, A base alpha, F
        /// twinkle rate and P phase.
        /// </summary>
        private sealed class Star
        {
            public double X, Y, R, A, F, P;
        }

        /// <summary>
        /// N is the seconds left before a new target, V the eased current value and T the target.
        /// </summary>
        private sealed class Flicker
        {
            public double N;
            public double V = 0.8, T = 0.8;
        }

        private readonly List<Star> _stars = new List<Star>();
        private readonly Flicker[] _flickers = { new Flicker(), new Flicker() };
        /// <summary>
        /// Flicker outputs read by the draw code; they start at 0.8 so the first frame before any
        /// Tick looks lit.
        /// </summary>
        private readonly double[] _fl = { 0.8, 0.8 };
        /// <summary>
        /// Tree segments relative to the trunk base, in fractions of height, with line width in the
        /// same units.
        /// </summary>
        private readonly List<(double x0, double y0, double x1, double y1, double w)> _tree = new();
        private double _boltT = -99;
        /// <summary>
        /// −1 means not yet scheduled; the first step sets a delay counted from that moment.
        /// </summary>
        private double _nextBolt = -1;
        private double _nextFlock = -1;

        private sealed class Bat
        {
            /// <summary>
            /// Dx and Dy offset the bat within the flock, Sc scales it, F and Ph set the wingbeat,
            /// and Wob is the vertical wobble phase.
            /// </summary>
            public double Dx, Dy, Sc, Ph, F, Wob;
        }

        private sealed class Flock
        {
            public double T0, Dur;
            public List < Bat > Bats = new List<Bat>();
        }

        /// <summary>
        /// Solid brushes keyed by packed color and alpha level; entries are never removed.
        /// </summary>
        private readonly Dictionary<long, SolidColorBrush> _solids = new();
        private readonly Dictionary<int, Brush> _glows = new();

        private sealed class GhostSprite
        {
            /// <summary>
            /// W and H are the source size in pixels, Pad the margin on each side and Pw the padded
            /// width; Src holds the source pixels and Buf the warped frame.
            /// </summary>
            public int W, H, Pad, Pw;
            public byte[] Src = Array.Empty<byte>();
            public byte[] Buf = Array.Empty<byte>();
            public WriteableBitmap Bmp;
        }

        private SolidColorBrush Solid(int r, int g, int b, double a)
        {
            // Alpha is quantized to 65 levels. For example, a = 0.16 gives level 10 and alpha
            // 10/64 ≈ 0.156. The level fits in the low byte of the key, and the color bytes fill
            // the higher bits.
            int A = Math.Clamp((int)Math.Round(a * 64), 0, 64);
            long key = ((long)r << 24) | ((long)g << 16) | ((long)b << 8) | A;
            if (_solids.TryGetValue(key, out var br)) return br;
            return _solids[key] = Fixed(r, g, b, A / 64.0);
        }

        /// <summary>
        /// Clamps to 0–1 and scales to a rounded byte.
        /// </summary>
        private static byte ToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

        /// <summary>
        /// Only the alpha is clamped; the color channels are cast to bytes directly.
        /// </summary>
        private static Color Rgba((int r, int g, int b) c, double a) =>
            Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);

        /// <summary>
        /// Builds a new frozen brush on each call, unlike the cached Solid.
        /// </summary>
        private static SolidColorBrush Fixed(int r, int g, int b, double a)
        {
            var br = new SolidColorBrush(Rgba((r, g, b), a));
            br.Freeze();
            return br;
        }
    }
}

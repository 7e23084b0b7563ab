/*
 * Holds the state and simulation of a sunset sea scene and draws its sky layers. The constructor
 * seeds the particle lists with random normalized values. Tick advances a clock `_s` (seconds
 * since the first tick), ages and moves fairies, mist, petals, spray, dust and birds, then hands
 * the step to `TickSea`. Draw dispatches per layer to routines that only read that shared state.
 * Draw returns early for every part except the pier until a Tick has set a size of at least 10×10.
 * A size change clears the pixel-space spark lists and `_sizeKey`, because those sparks hold
 * absolute pixel positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

/// <summary>The living sea at sunset: stars, falls with their spray, fairies, gulls, mist, petals, a faint rainbow and the swash glow, each drawn as its own layer.</summary>
public sealed partial class OgygiaWeather
{
    /// <summary>
    /// `Hz` is the horizon as a fraction of height; `hz = H * Hz` is where the sky texture stops,
    /// where each fall ends and where the swash glow sits.
    /// </summary>
    private const double SunTilt = 0.5, Clarity = 0.8, Waves = 0.5, Gk = 0.8, Hz = 0.671;
    /// <summary>
    /// Hot glints are scattered horizontally around `SunX`.
    /// </summary>
    private const double SunX = 0.17, SunY = 0.5775; // normalized sun point

    // the pier's own reference design (1920 x 1085.6): all its parts scale together
    private const double RefH = 1085.6, RefW = 1920;
    private const double PierK = 0.9455128205128205; // the pier compressed horizontally
    /// <summary>
    /// Maps fractions of the reference design into pier space: x is scaled by the compressed width,
    /// and y is shifted so that yf = 0.633 lands at 45. For example, (0.5, 0.733) gives (about
    /// 907.7, 45 + 0.1 × 1085.6 = 153.56).
    /// </summary>
    private static Point PierAt(double xf, double yf) => new(xf * RefW * PierK, 45 + (yf - 0.633) * RefH);

    // sprites
    private BitmapSource _sparkSp = null!, _goldSp = null!, _limeSp = null!, _tealSp = null!, _pinkSp = null!; // fairy colours
    private BitmapSource _violSp = null!, _haloSp = null!, _mistSp = null!, _mist2Sp = null!, _puffSp = null!, _grapeSp = null!; // violet fairy / halo / mist tiles / swash puffs / grape
    private BitmapSource _causTile = null!;
    private CroppedBitmap[,] _gullCells = null!;
    private const int GullNx = 12;
    private const int GullNy = 5;
    /// <summary>
    /// `_s` is seconds since the first Tick; `_w` and `_h` are the last accepted surface size in
    /// pixels, both zero until then.
    /// </summary>
    private double _s, _w, _h;

    private static readonly (double, double, double)[] Falls;
    private static readonly Brush PetalFill;
    private static readonly Brush PetalShine;
    private static readonly Brush VineStem;
    private static readonly Brush VineLight;
    private static readonly Brush VineDark;
    private static readonly Pen GrapeStem;
    private static Dictionary<string, SolidColorBrush> _hexBrushes;

    private BitmapSource _bg = null!, _refl = null!, _sunPath = null!, _sand = null!, _coral = null!;
    private double _reflX, _reflW, _reflH, _sunPathH;

    private static readonly Dictionary<string, FishType> FT;
    private const int Turn = 3;
    private int _seaFrame;
    private double _keptW, _keptH;
    private static readonly (double, double, double, string, string)[] Anem;
    private static readonly Brush BubShine;
    private static readonly Brush WeedShade;
    private static readonly Brush LobeShade;
    private static Dictionary<(string, double), Pen> _linePens;
    private static Dictionary<Color, SolidColorBrush> _plainBrushes;
    private static readonly Brush Pupil;
    private static readonly Brush SchoolBody;
    private static readonly Brush SchoolTail;
    private static readonly Brush SchoolEye;
    private static readonly Brush RayBody;

    /// <summary>
    /// A value of -1 in `_last`, `_t0`, `_lastP` or `_p0` means "no tick yet"; `_ps` is seconds
    /// since the first pier tick.
    /// </summary>
    private readonly Random _r = new(); private double _last = -1, _t0 = -1, _lastP = -1, _p0 = -1, _ps;
    private readonly List<Glint> _glints = [];
    private readonly List<Bub> _bubs = [];
    private readonly List<Mote> _motes = [];
    private readonly List<Fly> _fairy = [];
    private readonly List<Bird> _birds = [];
    private readonly List<Star> _stars = [];
    private readonly List<Bfly> _bflies = [];
    private readonly List<Jelly> _jellies = [];
    private readonly List<Petal> _petals = [];
    private readonly List<MistPuff> _mists = [];
    private readonly List<Spark> _dust = [], _trail = [], _spray = [];
    private readonly Dictionary<long, SolidColorBrush> _solids = new();
    private double _gullAspect = 0.38;
    private readonly List<(double, double, int)> _violets = [];
    private readonly SceneSprite.Kept[] _anemKept = new SceneSprite.Kept[Anem.Length];
    private readonly int[] _anemTurn = new int[Anem.Length];
    private readonly int[] _turnLoad = new int[3];

    public double PixelScale { get; set; } = 1;

    private readonly List<Fish> _fish = [];
    private readonly List<SchoolFish> _school = [];
    private double _schoolX = 0.3, _schoolDir = 1, _schoolTurnAt = 9;
    private double _rayX = 0.95, _rayY = 0.87;
    private readonly List<Weed> _weeds = [];

    private bool _staticReady;
    private string? _sizeKey;

    public OgygiaWeather()
    {
        // Each glint gets a random starting phase, which is also stored as its `Last` value.
        for (var i = 0; i < 90; i++) { var g = new Glint(); NewGlint(g, R()); _glints.Add(g); }
        for (var i = 0; i < 12; i++) { var b = new Bub(); NewBub(b, true); _bubs.Add(b); }
        // Motes start in the band y 0.72–0.97; `C` picks one of three values, 0 to 2.
        for (var i = 0; i < 22; i++) _motes.Add(new Mote { X = R(), Y = 0.72 + R() * 0.25, V = 0.004 + R() * 0.006, Ph = R() * 6, C = (int)Math.Floor(R() * 3) });
        // Indices 10 to 13 become roamers (see `NewFly`), so four of the fourteen fairies travel
        // and the rest hover.
        for (var i = 0; i < 14; i++) { var f = new Fly(); NewFly(f, i, true); _fairy.Add(f); }
        // Each tuple is a start angle, the ellipse radii, the angular speed in rad/s and the size
        // as a fraction of height.
        foreach (var (a, rx, ry, w, s) in new (double, double, double, double, double)[] { (0, 0.047, 0.018, 0.25, 0.034), (2.2, 0.038, 0.014, 0.25, 0.030), (4.1, 0.052, 0.020, 0.22, 0.028) })
            _birds.Add(new Bird { A = a, Rx = rx, Ry = ry, W = w, S = s, Ph = R() * 6 });
        foreach (var (x, y) in new (double, double)[] { (0.78, 0.05), (0.835, 0.115), (0.94, 0.045), (0.955, 0.15), (0.875, 0.028), (0.73, 0.13), (0.985, 0.20), (0.905, 0.22), (0.76, 0.24) })
            _stars.Add(new Star { X = x, Y = y, Sp = 0.8 + R() * 1.6, Ph = R() * 6, Sz = 0.6 + R() * 0.7 });
        foreach (var (cx, cy, rx, ry) in new (double, double, double, double)[] { (0.78, 0.600, 0.05, 0.03), (0.90, 0.575, 0.055, 0.035), (0.72, 0.625, 0.035, 0.022) })
            _bflies.Add(new Bfly { Cx = cx, Cy = cy, Rx = rx, Ry = ry, Sp = 0.8 + R() * 0.5, Ph = R() * 6 });
        foreach (var (x, y, sz, pink) in new (double, double, double, bool)[] { (0.28, 0.83, 0.016, true), (0.55, 0.88, 0.012, false), (0.90, 0.80, 0.014, true) })
            _jellies.Add(new Jelly { X = x, Y = y, Sz = sz, Pink = pink, Vx = (R() - 0.5) * 0.006, Sp = 0.8 + R() * 0.4, Ph = R() * 6 });
        for (var i = 0; i < 6; i++) _petals.Add(new Petal { X = R(), Y = 0.688 + R() * 0.035, V = 0.003 + R() * 0.004, Rot = R() * 6, Ph = R() * 6 });
        for (var i = 0; i < 9; i++) _mists.Add(new MistPuff { X = 0.6 + R() * 0.46, Dy = (R() - 0.5) * 0.008, W = 0.08 + R() * 0.07, H = 0.016 + R() * 0.012, V = 0.004 + R() * 0.004, A = 0.3 + R() * 0.2, Gold = R() < 0.6, Ph = R() * 6 });
        InitSea();
    }

    private double R() => _r.NextDouble();
    private static double Cl(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Glints outside the sun path avoid a box (x 0.39–0.61, y below 0.715) by rejection. Hot
    /// glints lie within SunX ± 0.125 = 0.045–0.295, so they never hit the box and only cold glints
    /// can repeat the loop.
    /// </summary>
    private void NewGlint(Glint g, double c)
    {
        double x, y;
        bool hot;
        do
        {
            hot = R() < 0.55;
            if (hot)
            {
                // `Pow(R(), 1.2)` biases depth toward the top of the band, and the horizontal
                // spread widens with depth, from ±0.025 at dy = 0 to ±0.125 at dy = 1.
                var dy = Math.Pow(R(), 1.2);
                y = 0.674 + dy * 0.10;
                x = Math.Clamp(SunX + (R() - 0.5) * (0.05 + 0.20 * dy), 0.005, 0.995);
            }
            else
            {
                x = 0.03 + R() * 0.96;
                y = 0.676 + Math.Pow(R(), 1.4) * 0.09;
            }
        }
        while (x > 0.39 && x < 0.61 && y < 0.715);
        // Hot glints cycle faster (period 0.6–2.0 s against 1.0–2.4 s) and are larger; 40% get the
        // `Pk` flag.
        g.X = x; g.Y = y; g.Hot = hot; g.Per = (hot ? 0.6 : 1) + R() * 1.4; g.Ph = c; g.Last = c; g.Sz = (hot ? 0.8 : 0.5) + R() * 0.9; g.Pk = R() < 0.4;
    }

    private void NewBub(Bub b, bool init)
    {
        // Bubbles go into one of two side bands, 0.60–0.98 or 0.03–0.36, leaving the middle clear.
        b.X = R() < 0.5 ? 0.6 + R() * 0.38 : 0.03 + R() * 0.33;
        // At construction they fill the whole column (0.72–0.95); a respawn starts near the bottom
        // (0.93–0.95).
        b.Y = init ? 0.72 + R() * 0.23 : 0.93 + R() * 0.02;
        b.R = 0.0018 + R() * 0.0022; b.V = 0.03 + R() * 0.03; b.Ph = R() * 6;
    }

    private void NewFly(Fly f, int i, bool init)
    {
        // Roamers all start from the fixed point (0.865, 0.615) and travel to a target drawn in x
        // 0.64–0.72, y 0.56–0.62; hoverers get a jittered base instead.
        var roam = i >= 10;
        f.I = i; f.Roam = roam;
        f.Bx = roam ? 0.865 : 0.865 + (R() - 0.5) * 0.100;
        f.By = roam ? 0.615 : 0.556 + R() * 0.080;
        f.Ph = R() * 6; f.Sp = 0.4 + R() * 0.6; f.Lime = R() < 0.4; f.Sz = 0.6 + R() * 0.7;
        // An initial `T` of up to 14 s can exceed `Life` (12–20 s); such a fairy is respawned on
        // the first Tick. A respawn restarts at T = 0.
        f.T = init ? R() * 14 : 0; f.Life = 12 + R() * 8;
        f.Tx = 0.64 + R() * 0.080; f.Ty = 0.56 + R() * 0.06;
    }

    /// <summary>
    /// Returns the pixel y of the water surface at pixel x. Layer 0 is the upper line near 0.684 H
    /// with two sines; any other layer value gives the lower, rougher line near 0.697 H with three
    /// sines. Since `h` is half the height, layer 0 moves at most ±0.005 H.
    /// </summary>
    private double Surf(double x, int layer)
    {
        var h = 0.5 * _h; var xf = x / _w; var s = _s * 1.25;
        return layer == 0
            ? _h * 0.684 + h * 0.006 * Math.Sin(xf * 9.5 - s * 1.1) + h * 0.004 * Math.Sin(xf * 23 + s * 1.7)
            : _h * 0.697 + h * 0.011 * Math.Sin(xf * 6.3 - s * 0.9 + 1.2) + h * 0.006 * Math.Sin(xf * 15.7 + s * 1.5) + h * 0.003 * Math.Sin(xf * 37 - s * 2.6);
    }

    /// <summary>
    /// The mean is 0.75 and the sine amplitudes add up to 0.25, so the result stays within 0.5–1.0.
    /// </summary>
    private static double Flick(double s, double o = 0) => 0.75 + 0.12 * Math.Sin(s * 6.1 + o) + 0.08 * Math.Sin(s * 10.7 + 1.3 + o) + 0.05 * Math.Sin(s * 17.3 + 0.4 + o);

    /// <summary>Advances the pier's own clock.</summary>
    public void TickPier(double t) { if (t == _lastP) return; if (_p0 < 0) _p0 = t; _lastP = t; _ps = t - _p0; }

    // =============================================================== SIM

    /// <summary>Advance the weather one step. Call at the engine tick rate; t seconds, w×h the live sky size.</summary>
    public void Tick(double t, double w, double h)
    {
        // Repeated calls with the same `t` are ignored, so the scene never advances twice in one
        // frame.
        if (w < 10 || h < 10 || t == _last) return;
        if (_t0 < 0) _t0 = t;
        // The first tick moves nothing; a gap is capped at 0.05 s so a stall does not throw
        // particles far, and time running backwards gives 0.
        var dt = _last < 0 ? 0.0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t; _s = t - _t0;
        // The 0.5 px tolerance ignores sub-pixel jitter; spray, dust and trail store pixel
        // coordinates, so they are dropped on a real resize.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5) { _w = w; _h = h; _sizeKey = null; _dust.Clear(); _trail.Clear(); _spray.Clear(); }
        var W = _w; var H = _h; var s = _s;
        var hz = H * Hz;

        // Only roamers age; once past their life they are re-seeded with `init` false, which
        // restarts them at T = 0.
        foreach (var f in _fairy) if (f.Roam) { f.T += dt; if (f.T > f.Life) NewFly(f, f.I, false); }
        // Mist wraps from 1.1 back to 0.56 and petals from 1.04 to -0.04, both in normalized x.
        foreach (var m in _mists) { m.X += m.V * dt; if (m.X > 1.1) m.X = 0.56; }
        foreach (var p in _petals) { p.X += p.V * dt; if (p.X > 1.04) p.X = -0.04; }
        // the spray off the falls hitting the water line
        if (R() < dt * 28 && _spray.Count < 26) { var fi = (int)Math.Floor(R() * 3); var e = FallEnd(fi); _spray.Add(new Spark { X = e.X, Y = e.Y - 1, Vx = (R() - 0.5) * W * 0.020, Vy = -H * (0.015 + R() * 0.025), L = 0.5 + R() * 0.5 }); }
        // The loop runs backwards so `RemoveAt` never skips an element; gravity is 0.07 H per
        // second squared.
        for (var si = _spray.Count - 1; si >= 0; si--) { var p = _spray[si]; p.T += dt; if (p.T > p.L) { _spray.RemoveAt(si); continue; } p.Vy += H * 0.07 * dt; p.X += p.Vx * dt; p.Y += p.Vy * dt; }
        if (_dust.Count < 40)
        {
            // Dust rises off the lower water line in x 0.40–0.62 W; `R() - 0.3` puts most of it
            // slightly below the line.
            if (R() < dt * 12) { var x = W * (0.40 + R() * 0.22); _dust.Add(new Spark { X = x, Y = Surf(x, 1) + H * 0.004 * (R() - 0.3), L = 0.5 + R() * 0.7, Z = 0.6 + R() * 0.8 }); }
            if (R() < dt * 9) _dust.Add(new Spark { X = W * (0.665 + R() * 0.255), Y = hz - H * 0.004 * R(), L = 0.5 + R() * 0.8, Z = 0.5 + R() * 0.7 });
        }
        // Dust drifts upward at 0.004 H per second until its life runs out.
        for (var i = _dust.Count - 1; i >= 0; i--) { var d = _dust[i]; d.T += dt; if (d.T > d.L) { _dust.RemoveAt(i); continue; } d.Y -= H * 0.004 * dt; }

        // ---- birds: an elliptic circuit, gliding or beating their wings, shedding a trail ----
        foreach (var b in _birds)
        {
            b.A += b.W * dt;
            // `Ph` never changes, so each bird keeps its own fixed circuit centre.
            var cxn = 0.855 + 0.010 * Math.Sin(b.Ph); var cyn = 0.285 + 0.006 * Math.Cos(b.Ph);
            var x = (cxn + b.Rx * Math.Cos(b.A)) * W; var y0 = (cyn + b.Ry * Math.Sin(b.A)) * H;
            // `tx` is the sign of the horizontal velocity along the ellipse. `Dir` flips the bird
            // to face it, with a magnitude of at least 0.3 so the sprite never collapses to zero
            // width.
            var tx = -Math.Sin(b.A);
            // Gliding holds while `sin > -0.2`, about 56% of each 12.6 s cycle; the rest is fast
            // wingbeats with eight times the amplitude.
            var f = Math.Sin(s * 0.5 + b.Ph) > -0.2 ? 0.10 * Math.Sin(s * 1.4 + b.Ph) : 0.8 * Math.Sin(s * 5.5 + b.Ph); // glide vs wingbeat
            b.Dir = -Math.Sign(tx == 0 ? 1 : tx) * Math.Max(0.3, Math.Abs(tx));
            // The apparent size swells by ±12% around the circuit.
            b.Gw = b.S * H * (1 + 0.12 * Math.Sin(b.A));
            b.X = x; b.Y = y0 + f * b.S * H * 0.04; b.F = f; b.Tilt = -0.05 + 0.08 * Math.Cos(b.A);
            // Trail sparks drop from a wingtip at ±0.45 of the width, at about ten per second per
            // bird, with at most 30 alive.
            if (R() < dt * 10 && _trail.Count < 30) { var side = R() < 0.5 ? -1 : 1; _trail.Add(new Spark { X = x + side * b.Gw * 0.45, Y = b.Y - b.Gw * 0.12 * f, L = 1.0 + R() }); }
        }
        // Trail sparks sink at 0.006 H per second.
        for (var i = _trail.Count - 1; i >= 0; i--) { var p = _trail[i]; p.T += dt; if (p.T > p.L) { _trail.RemoveAt(i); continue; } p.Y += H * 0.006 * dt; }

        TickSea(dt);
    }

    // ============================================ DRAWING

    /// <summary>Draw a part: Sky = the sky pass, Under = the dim pass, Sea = the live sea, Front = the pass over it, Pier = the pier. Draw order is the caller's.</summary>
    public void Draw(OgygiaPart part, DrawingContext dc)
    {
        EnsureStatic();
        // the pier is drawn ahead of the size guard
        if (part == OgygiaPart.Pier) { DrawPier(dc); return; }
        // Other parts need a size set by Tick; before that, nothing is drawn.
        if (_w < 10 || _h < 10) return;
        EnsureSized();
        switch (part)
        {
            case OgygiaPart.Sky: DrawSky(dc); break;
            case OgygiaPart.Under: DrawUnder(dc); break;
            case OgygiaPart.Sea: DrawSea(dc); break;
            case OgygiaPart.Front: DrawFront(dc); break;
        }
    }

    /// <summary>The sky layer: background, shimmer strips, stars, the falls, a faint rainbow, the fairies and the swash glow.</summary>
    private void DrawSky(DrawingContext dc)
    {
        var W = _w; var H = _h; var s = _s;
        var hz = H * Hz;

        // sky texture, then seven shimmering strips just above the horizon
        dc.DrawImage(_bg, new Rect(0, 0, W, hz + 3));
        // A band of 0.03 H just above the horizon is cut into seven strips, each redrawn with its
        // own horizontal offset.
        var strip = H * 0.03 / 7;
        var floor = hz - H * 0.03;
        var left = W * 0.64;
        for (var i = 0; i < 7; i++)
        {
            var y = floor + i * strip;
            // The offset amplitude grows with `i`, from 0.0012 W / 7 for the top strip to about
            // 0.0010 W for the bottom one.
            var shimmer = Math.Sin(s * 2.6 + i * 1.9) * W * 0.0012 * (i + 1) / 7;
            // The clip is 0.64 W wide from the shifted left edge, so only the left part of the
            // band shimmers.
            dc.PushClip(new RectangleGeometry(new Rect(shimmer, y, left, strip)));
            SceneSprite.Draw(dc, _bg, 0.55, new Rect(shimmer, 0, W, hz + 3));
            dc.Pop();
        }
        var starA = 0.775;
        foreach (var t in _stars)
        {
            // Twinkle `tw` runs 0–1, so opacity runs (0.2 to 0.9) × 0.775, about 0.155–0.70, and
            // size runs 70–100%.
            var tw = 0.5 + 0.5 * Math.Sin(s * t.Sp + t.Ph);
            var sz = H * 0.02 * t.Sz * (0.7 + 0.3 * tw);
            SceneSprite.Draw(dc, _sparkSp, (0.2 + 0.7 * tw * tw) * starA, new Rect(t.X * W - sz / 2, t.Y * H - sz / 2, sz, sz));
        }

        DrawFalls(dc);

        // a faint rainbow low over the far horizon
        {
            var rx = W * 0.957;
            var r0 = H * 0.02;
            var bw = H * 0.0019;
            // Band opacity pulses between 0.12 and 0.28.
            var ra = 0.2 + 0.08 * Math.Sin(s * 0.7);
            var bands = new (int, int, int)[] { (255, 90, 110), (255, 170, 80), (255, 236, 110), (120, 230, 140), (110, 180, 255), (180, 130, 255) };
            for (var i = 0; i < 6; i++)
                dc.DrawGeometry(null, Frozen(new Pen(Solid(bands[i].Item1, bands[i].Item2, bands[i].Item3, ra), bw)), Arc(rx, hz - H * 0.002, r0 + (5 - i) * bw, 3.392920065876977, 6.031857894892402));
        }

        DrawFairy(dc);

        // glow at the water's edge
        DrawSwash(dc);
    }

    /// <summary>
    /// This must match the tt = 1 sample of the wobble in `DrawFalls`, so that spray and puffs sit
    /// on the foot of each drawn fall.
    /// </summary>
    private Point FallEnd(int i) { var f = Falls[i]; var W = _w; var H = _h; return new Point(f.Item1 * W + W * 0.0035 * Math.Sin(1.6) * (i == 1 ? -1 : 1) + Math.Sin(_s * 3 + 8 + i) * W * 0.0003, Hz * H); }

    private void DrawFalls(DrawingContext dc)
    {
        var W = _w; var H = _h; var s = _s;
        var hz = H * Hz;
        for (var i = 0; i < 3; i++)
        {
            // Each entry of `Falls` gives the normalized top x, top y and a stroke scale.
            var F = Falls[i]; var nx = F.Item1; var ny = F.Item2; var scale = F.Item3;
            var x0 = nx * W; var y0 = ny * H;
            var P = new List<Point>();
            // There are 15 points from the top to the horizon; the middle fall bows the opposite
            // way to the other two.
            for (var s2 = 0; s2 <= 14; s2++)
            {
                var tt = s2 / 14.0; var wob = Math.Sin(tt * 1.6) * W * 0.0035 * (i == 1 ? -1 : 1) + Math.Sin(s * 3 + tt * 8 + i) * W * 0.0003;
                P.Add(new Point(x0 + wob, y0 + tt * (hz - y0)));
            }
            var g = Line(P);
            // A wide translucent stroke lies under the flowing dashes.
            dc.DrawGeometry(null, RoundPen(Fixed(205, 240, 248, 0.5), H * 0.0032 * scale), g);
            // white dashes flowing down the fall
            {
                var w = H * 0.0014 * scale;
                // WPF dash lengths and offsets are in multiples of the pen thickness, so each is
                // divided by w. The offset falls with time, which makes the dashes flow down.
                var flow = new Pen(Fixed(255, 255, 255, 0.9), w) { DashStyle = new DashStyle(new double[] { (H * 0.006) / w, (H * 0.008) / w }, (i * 7 - s * H * 0.07) / w), DashCap = PenLineCap.Round };
                flow.Freeze();
                dc.DrawGeometry(null, flow, g);
            }
            // the little star riding the fall
            var pos = P[(int)Math.Floor((s * 0.7 + i * 0.37) % 1.0 * 14)];
            var sz2 = H * 0.012;
            SceneSprite.Draw(dc, _goldSp, 0.8, new Rect(pos.X - sz2 / 2, pos.Y - sz2 / 2, sz2, sz2));
        }
        // the spray off the falls hitting the water line
        foreach (var p in _spray) dc.DrawEllipse(Solid(255, 255, 255, 0.8 * (1 - p.T / p.L)), null, new Point(p.X, p.Y), H * 0.0011, H * 0.0011);
        // two soft puffs where each fall meets the sea, drifting side to side gently
        for (var i = 0; i < 3; i++)
        {
            var end = FallEnd(i);
            for (var k = 0; k < 2; k++)
            {
                // The puffs are 0.022 H and 0.032 H across, and the larger one is raised slightly.
                var sz = H * (0.022 + 0.010 * k);
                SceneSprite.Draw(dc, _puffSp, 0.2 + 0.08 * Math.Sin(s * 1.3 + i * 2 + k), new Rect(end.X - sz / 2 + (k - 0.5) * W * 0.006 + Math.Sin(s * 0.6 + i) * W * 0.002, end.Y - sz * 0.62 - H * 0.003 * k, sz, sz * 0.8));
            }
        }
    }

    private void DrawFairy(DrawingContext dc)
    {
        var W = _w; var H = _h; var s = _s;
        foreach (var f in _fairy)
        {
            // Brightness runs 0.1–1.0.
            var fl = 0.55 + 0.45 * Math.Sin(s * (2 + f.Sp) + f.Ph * 3);
            double nx, ny;
            if (f.Roam)
            {
                // A smoothstep eases the travel; for example, k = 0.25 gives e = 0.156.
                var k = f.T / f.Life; var e = k * k * (3 - 2 * k);
                nx = f.Bx + (f.Tx - f.Bx) * e + 0.012 * Math.Sin(s * 0.9 * f.Sp + f.Ph);
                // The path bows upward by up to 0.02 at mid-life, since sin(πk) peaks at k = 0.5.
                ny = f.By + (f.Ty - f.By) * e - 0.020 * Math.Sin(Math.PI * k) + 0.008 * Math.Sin(s * 1.3 + f.Ph);
                // The fairy fades in over the first eighth of its life and out over the last
                // quarter; for example, k = 0.05 gives a factor of 0.4.
                fl *= Cl(k * 8) * Cl((1 - k) * 4);
            }
            else
            {
                nx = f.Bx + 0.012 * Math.Sin(s * 0.5 * f.Sp + f.Ph) + 0.005 * Math.Sin(s * 1.3 + f.Ph * 2);
                ny = f.By + 0.008 * Math.Sin(s * 0.7 * f.Sp + f.Ph * 1.7);
            }
            var sz = H * 0.016 * f.Sz;
            SceneSprite.Draw(dc, f.Lime ? _limeSp : _goldSp, fl, new Rect(nx * W - sz / 2, ny * H - sz / 2, sz, sz));
        }
        // `_violets` holds pixel positions, not fractions; an odd `kind` draws the violet sprite
        // and an even one the halo.
        foreach (var (tx, ty, kind) in _violets)
        {
            var fl = 0.4 + 0.35 * Math.Sin(s * 1.4 + kind);
            var sz = H * 0.012;
            SceneSprite.Draw(dc, kind % 2 == 1 ? _violSp : _haloSp, fl, new Rect(tx - sz / 2, ty - sz / 2, sz, sz));
        }
    }

    private void DrawSwash(DrawingContext dc)
    {
        var W = _w; var H = _h; var s = _s; var hz = H * Hz;
        var x0 = W * 0.662; var x1 = W * 0.924;
        // This is a constant: 0.6 + 0.4 × 0.5 = 0.8.
        var pulse = 0.6 + 0.4 * Math.Min(2, 0.5);
        var upper = new List<Point>();
        for (var k = 0; k <= 60; k++)
        {
            var x = x0 + (x1 - x0) * k / 60.0; var tX = x / W;
            // fast rise, held for 0.35 of the cycle, then a slow fall, staggered along the shore
            var raw = (((s * 0.16 + 0.25 * Math.Sin(tX * 38) + 0.1 * Math.Sin(tX * 97)) % 1) + 1) % 1;
            // For example, raw = 0.175 gives sin(π/4) ≈ 0.71, and raw = 0.675 gives 1 − 0.325/0.65
            // = 0.5.
            var u = raw < 0.35 ? Math.Sin(raw / 0.35 * Math.PI / 2) : 1 - (raw - 0.35) / 0.65;
            // tapered towards both ends
            var swell = 0.0075 * u * Math.Min(1, Math.Min(k / 6.0, (60 - k) / 6.0)) * pulse;
            upper.Add(new Point(x, hz - H * swell));
        }
        // A copy is used so that `upper` stays an open line for the wet edge; the polygon closes 1
        // px below the horizon.
        var poly = upper.ToList(); poly.Add(new Point(x1, hz + 1)); poly.Add(new Point(x0, hz + 1));
        // The gradient runs vertically from 0.009 H above the horizon down to the horizon.
        dc.DrawGeometry(Grad(0, hz - H * 0.009, 0, hz, new[] { (Rgba((175, 240, 225), 0.35), 0.0), (Rgba((110, 215, 205), 0.6), 1.0) }), null, Poly([.. poly]));
        // a little wet line running along the upper edge of the glow
        dc.DrawGeometry(null, RoundPen(Fixed(255, 255, 255, 0.85), Math.Max(1.0, H * 0.0014)), Line(upper));
    }
}

/// <summary>Which layer of the scene to draw: Sky (sky pass), Under (dim pass), Sea (over the sea), Front (the pass over it), Pier (the pier).</summary>
public enum OgygiaPart { Sky, Under, Sea, Front, Pier }

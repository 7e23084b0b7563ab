/*
 * Animates a rainy scene in WPF: drifting cloud sprites, a scrolling overcast band, wind-slanted
 * rain, splashes on a wavy water surface and lightning flashes. Tick advances all state from a
 * clock time and the current size, and Draw renders nothing until Tick has stored a size of at
 * least 10×10. Each Draw call renders one part: the sky, the flash, bolt, back wave and rain, or
 * the front wave and splashes. Cloud bitmaps, wave fills and pens are cached and rebuilt only when
 * the size changes or a new bucket key appears. Clouds are kept in fractions of width and height,
 * while drops and splashes are kept in pixels and are discarded on resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.Rainy;

public sealed class RainyWeather
{
    /// <summary>
    /// Base drop count. The actual target swings between 0.55 and 1.15 times this value.
    /// </summary>
    private const double Intensity = 350;
    /// <summary>
    /// Base rain angle in degrees from vertical. Tick adds up to ±13 degrees of gusting to it.
    /// </summary>
    private const double WindDeg = 12;
    /// <summary>
    /// Scales the wave amplitude in Surf, as a multiple of height.
    /// </summary>
    private const double Waves = 1.6;
    private const int MaxDrops = 420;
    private const int MaxSplashes = 260;
    /// <summary>
    /// Sprites are rasterised at half size and stretched back when drawn, which cuts bitmap memory
    /// and blur cost.
    /// </summary>
    private const double SpriteScale = 0.5;

    /// <summary>
    /// One straight piece of a lightning bolt, in pixels, with its base stroke width.
    /// </summary>
    private readonly record struct Seg(double Ax, double Ay, double Bx, double By, double Width)
    {
    };

    /// <summary>
    /// One soft disc of a cluster. U is its horizontal fraction of the cluster width, while V (lift
    /// above the base) and R (radius) are fractions of the cluster height.
    /// </summary>
    private sealed class Puff
    {
        public double U;
        public double V, R;
    }

    /// <summary>
    /// A group of puffs baked into one sprite. Du is its offset inside the cloud in width units and
    /// drifts by Dv. DxAmp, F and Ph drive a horizontal sway; Af and APh drive an opacity pulse.
    /// Pad and BaseY let DrawSky line the bitmap up with the cloud base.
    /// </summary>
    private sealed class Cluster
    {
        public double Du;
        public List<Puff> Puffs = [];
        public double W, H, DxAmp, F, Ph, APh, Af, Dv;
        public BitmapSource? Sprite;
        public double Pad, BaseY, SpriteW, SpriteH;
    }

    /// <summary>
    /// X is the left edge and W the total width, both as fractions of scene width. Base is the
    /// fractional height of the cloud bottom. Layer 0 is the lighter, slower back layer.
    /// </summary>
    private sealed class Cloud
    {
        public int Layer;
        public double X, Base, W, V, VPh, Vf;
        public List<Cluster> Clusters = [];
    }

    /// <summary>
    /// A band puff: U is its horizontal fraction, R its radius and Dy its vertical offset, both as
    /// fractions of height.
    /// </summary>
    private sealed class BandPuff
    {
        public double U, R, Dy;
    }

    /// <summary>
    /// X and Y are the pixel position of the drop's head. Z is depth from 0 (far) to 1 (near). V is
    /// speed in pixels per second, Jit is a per-drop angle offset in radians and A is alpha.
    /// </summary>
    private sealed class Drop
    {
        public double X, Y, Z, Len, V, Jit, A;
    }

    /// <summary>
    /// Age and Life are in seconds. The ring grows and fades as Age approaches Life.
    /// </summary>
    private sealed class Splash
    {
        public double X, Z, Age, Life;
    }

    private readonly Random _r = new();
    /// <summary>
    /// -1 marks that no tick has run yet, so the first tick gets dt = 0.
    /// </summary>
    private double _last = -1;
    private double _t, _dt, _w, _h, _windDeg = WindDeg;
    /// <summary>
    /// False until the first spawn pass after a (re)size, so the first batch of drops fills the sky
    /// instead of all starting above the top.
    /// </summary>
    private bool _filled;
    /// <summary>
    /// Current target drop count. Drops above it are retired only when they land.
    /// </summary>
    private int _n;
    private readonly List<Drop> _drops = new();
    private readonly List<Splash> _splashes = new();
    private readonly List<Cloud> _clouds = new();
    private BitmapSource? _bandSprite;
    private readonly List<BandPuff> _band = new();
    private double _bandX;
    /// <summary>
    /// _nextFlash -1 means no flash is scheduled yet. _flash is the current flash brightness, and
    /// _flash2 is the time of the second pulse (0 means none pending).
    /// </summary>
    private double _nextFlash = -1, _flash, _flash2;
    private List<Seg>? _bolt;
    private double _boltUntil;

    private readonly Dictionary<int, Pen> _dropPens = new();
    private readonly Dictionary<int, Pen> _splashPens = new();
    private Brush? _backFill, _frontFill;
    /// <summary>
    /// Height the wave fills were built for. The fills use absolute coordinates, so they go stale
    /// when the height changes.
    /// </summary>
    private double _fillKeyH = -1;
    /// <summary>
    /// Rounded size the cloud sprites were rendered at. Null forces a re-render.
    /// </summary>
    private string? _spriteKey;

    private static readonly Pen BackCrest = Frozen(new Pen(Brush(210, 235, 250, 0.18), 1.0));
    private static readonly Pen FrontCrest = Frozen(new Pen(Brush(210, 235, 250, 0.28), 1.0));

    public RainyWeather() => InitClouds();

    /// <summary>
    /// Time t is in seconds. A repeated t is ignored, and dt is capped at 0.05 s so that a stall
    /// doesn't teleport drops or clouds.
    /// </summary>
    public void Tick(double t, double w, double h)
    {
        if (w < 10 || h < 10 || t == _last) return;
        var dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t;
        _t = t;
        _dt = dt;
        // A resize of more than half a pixel drops all pixel-space particles and invalidates the
        // sprites. The clouds survive because they are stored in fractions.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
        {
            _w = w;
            _h = h;
            _drops.Clear();
            _splashes.Clear();
            _filled = false;
            _spriteKey = null;
        }

        var W = _w;
        var H = _h;

        // ---- State ----
        foreach (var cl in _clouds)
        {
            // Speed wobbles between 0.55 and 1.45 times V. A cloud that leaves past 1.2 re-enters
            // fully off the left edge.
            cl.X += cl.V * (1 + 0.45 * Math.Sin(t * cl.Vf + cl.VPh)) * dt;
            if (cl.X > 1.2) cl.X = -cl.W - 0.1;
            if (cl.X < -cl.W - 0.15) cl.X = 1.15;
            foreach (var d in cl.Clusters) d.Du += d.Dv * 0.02 * dt;
        }

        // Band offset in width fractions, wrapped to below 1. The band crosses the scene about
        // every 333 s.
        _bandX = (_bandX + 0.003 * dt) % 1.0;

        // The product of two sines lies in [-1, 1], so env lies in [0, 1]. With env = 0 the target
        // is round(192.5) = 192 (banker's rounding), and with env = 1 it is round(402.5) = 402.
        var env = 0.5 + 0.5 * Math.Sin(t * 0.23) * Math.Sin(t * 0.61 + 1.0);
        _n = Math.Min(MaxDrops, (int)Math.Round(Intensity * (0.55 + 0.6 * env)));
        // Gusting keeps the angle between -1 and 25 degrees.
        _windDeg = WindDeg + 9 * Math.Sin(t * 0.37) + 4 * Math.Sin(t * 1.3 + 2);

        while (_drops.Count < _n) _drops.Add(Spawn(!_filled));
        // Only the first fill after a (re)size spawns drops mid-sky. Later spawns start above the
        // top edge.
        _filled = true;

        for (var i = 0; i < _drops.Count; i++)
        {
            var p = _drops[i];
            // The angle is measured from vertical, so sin gives the sideways step and cos the
            // downward step.
            var rad = _windDeg * Math.PI / 180 + p.Jit;
            var step = p.V * dt;
            p.X += Math.Sin(rad) * step;
            p.Y += Math.Cos(rad) * step;
            // A drop lands on the front surface, pushed lower for nearer drops by up to 0.4% of
            // height.
            if (p.Y >= Surf(p.X, 1) + p.Z * H * 0.004)
            {
                // Three in four on-screen landings splash, subject to the 260-splash cap.
                if (p.X > 0 && p.X < W && _splashes.Count < MaxSplashes && _r.NextDouble() < 0.75)
                    _splashes.Add(new Splash { X = p.X, Z = p.Z, Life = 0.4 + _r.NextDouble() * 0.35 });
                // Indices at or beyond the current target shrink the list gradually as drops land.
                // The i-- keeps the loop from skipping the next drop.
                if (i >= _n)
                {
                    _drops.RemoveAt(i--);
                }
                else
                {
                    _drops[i] = Spawn(false);
                }
            }
        }

        // Runs backwards so RemoveAt doesn't shift unvisited entries.
        for (var i = _splashes.Count - 1; i >= 0; i--)
        {
            _splashes[i].Age += dt;
            if (_splashes[i].Age > _splashes[i].Life)
                _splashes.RemoveAt(i);
        }

        // ---- Lightning ----
        if (_nextFlash < 0) _nextFlash = t + 3 + _r.NextDouble() * 5;
        // A strike sets full brightness, schedules a second pulse 0.09–0.21 s later, keeps the
        // bolt visible for 0.38 s and schedules the next strike 3.5–12 s away. The first strike
        // comes 3–8 s after the first tick.
        if (t > _nextFlash)
        {
            _flash = 1;
            _flash2 = t + 0.09 + _r.NextDouble() * 0.12;
            _bolt = MakeBolt();
            _boltUntil = t + 0.38;
            _nextFlash = t + 3.5 + _r.NextDouble() * 8.5;
        }

        if (_flash2 > 0 && t > _flash2)
        {
            _flash = Math.Max(_flash, 0.6 + _r.NextDouble() * 0.4);
            _flash2 = 0;
        }

        // Per second the brightness is multiplied by 0.02³, so it falls to 2% in a third of a
        // second. Below 0.01 it snaps to zero so that drawing can skip it.
        if (_flash > 0.01) _flash *= Math.Pow(0.02, dt * 3);
        else _flash = 0;
    }

    /// <summary>
    /// Uses the stored size, so it must run after Tick has set _w and _h.
    /// </summary>
    private Drop Spawn(bool anywhere)
    {
        // Raising a uniform value to the power 1.4 biases depth toward 0, so far, faint drops
        // outnumber near ones.
        var z = Math.Pow(_r.NextDouble(), 1.4);
        return new()
        {
            X = _r.NextDouble() * _w * 1.4 - _w * 0.2,
            Y = anywhere ? _r.NextDouble() * _h * 0.68 : -_r.NextDouble() * _h * 0.5 - 20,
            Z = z,
            Len = (8 + z * 30) * (0.6 + _r.NextDouble() * 0.8) * (_h / 900),
            V = (0.75 + z * 1.2) * (0.75 + _r.NextDouble() * 0.5) * _h,
            Jit = (_r.NextDouble() - 0.5) * 0.12,
            A = (0.12 + z * 0.42) * (0.6 + _r.NextDouble() * 0.6),
        };
    }

    /// <summary>
    /// Layer 0 is the back water line near 68.4% of height and layer 1 the front line near 69.7%.
    /// Each sums time-shifted sines over x/_w. For H = 900, a = 1440, so the largest front term
    /// swings ±15.84 px.
    /// </summary>
    private double Surf(double x, int layer)
    {
        var H = _h;
        var a = Waves * H;
        var u = x / _w;
        var t = _t;
        return layer == 0
            ? H * 0.684 + a * 0.006 * Math.Sin(u * 9.5 - t * 1.1) + a * 0.004 * Math.Sin(u * 23 + t * 1.7)
            : H * 0.697 + a * 0.011 * Math.Sin(u * 6.3 - t * 0.9 + 1.2) + a * 0.006 * Math.Sin(u * 15.7 + t * 1.5) +
              a * 0.003 * Math.Sin(u * 37.0 - t * 2.6);
    }

    // ---------------- Lightning ----------------

    private List<Seg> MakeBolt()
    {
        var W = _w;
        var H = _h;
        // The bolt starts in the left or right third of the scene and ends near the water line,
        // with a random horizontal lean.
        var side = _r.NextDouble() < 0.5;
        var x0 = W * (side ? 0.04 + _r.NextDouble() * 0.28 : 0.68 + _r.NextDouble() * 0.28);
        var segs = new List<Seg>();
        Build(x0, H * 0.12, x0 + (_r.NextDouble() - 0.5) * W * 0.12, H * 0.672, W * 0.09,
            Math.Max(2.0, H / 320), 7);
        return segs;

        // Midpoint displacement. Each level moves the midpoint sideways by up to ±disp/2 and
        // vertically by a fifth of that, then halves disp. Depth 7 yields 128 trunk segments. At
        // depth 3 or more, a segment wider than 1 may sprout a downward branch with 0.45 of the
        // width and two fewer levels. With the minimum trunk width of 2, branches are 0.9 wide and
        // can't branch again.
        void Build(double ax, double ay, double bx, double by, double disp, double width, int depth)
        {
            if (depth <= 0)
            {
                segs.Add(new Seg(ax, ay, bx, by, width));
                return;
            }

            var mx = (ax + bx) / 2 + (_r.NextDouble() - 0.5) * disp;
            var my = (ay + by) / 2 + (_r.NextDouble() - 0.5) * disp * 0.2;
            Build(ax, ay, mx, my, disp / 2, width, depth - 1);
            Build(mx, my, bx, by, disp / 2, width, depth - 1);
            if (depth >= 3 && width > 1 && _r.NextDouble() < 0.3)
            {
                var len = (by - ay) * (0.4 + _r.NextDouble() * 0.5);
                var dir = _r.NextDouble() < 0.5 ? -1 : 1;
                Build(mx, my, mx + dir * len * (0.4 + _r.NextDouble() * 0.5), my + len, disp / 2, width * 0.45,
                    depth - 2);
            }
        }
    }

    // ---------------- Clouds ----------------

    private void InitClouds()
    {
        // Four back clouds and five front clouds are spaced evenly across slightly more than the
        // width, with jitter. Each Mk takes an x, a base height, a width and a height, all as
        // fractions.
        for (var i = 0; i < 4; i++)
            _clouds.Add(Mk(0, -0.1 + i / 4.0 * 1.25 + (n() - 0.5) * 0.1, (0.07 + n() * 0.07) * 0.8,
                0.20 + n() * 0.12, 0.07 + n() * 0.04));
        for (var i = 0; i < 5; i++)
            _clouds.Add(Mk(1, -0.15 + i / 5.0 * 1.30 + (n() - 0.5) * 0.12, (0.10 + n() * 0.08) * 0.8,
                0.24 + n() * 0.14, 0.09 + n() * 0.05));

        // Band puffs are placed along the top at random steps of 0.06–0.11 from just left of 0 to
        // just past 1.
        for (var i = -0.05; i < 1.08; i += 0.06 + n() * 0.05)
            _band.Add(new BandPuff { U = i, R = 0.06 + n() * 0.05, Dy = n() * 0.015 });
        // Ends the method; the local functions below are called from the loops above.
        return;

        Cluster MkCluster(double du, double w, double h) =>
            new()
            {
                Du = du, W = w, H = h, DxAmp = 0.006 + n() * 0.018, F = 0.04 + n() * 0.08, Ph = n() * 6.28,
                APh = n() * 6.28, Af = 0.05 + n() * 0.08, Dv = (n() - 0.5) * 0.02,
                Puffs = Enumerable.Range(0, 12 + (int)Math.Round(n() * 10))
                    .Select(_ =>
                    {
                        var u = 0.1 + n() * 0.8;
                        // Because f peaks at u = 0.5, the middle puffs sit higher and are larger,
                        // which gives each cluster a dome shape.
                        var f = Math.Pow(Math.Sin(Math.PI * u), 0.8);
                        return new Puff { U = u, V = n() * f * 0.6, R = (0.22 + 0.38 * f) * (0.65 + n() * 0.55) };
                    }).ToList()
            };

        Cloud Mk(int layer, double x, double baseY, double w, double h)
        {
            var cl = new Cloud { Layer = layer, X = x, Base = baseY };
            // Two to four clusters. Each next cluster starts 0.55–1.05 of the previous width
            // along, so neighbours usually overlap, and the cloud's width W is the final offset.
            var n2 = 2 + (int)Math.Round(n() * 2);
            var off = 0.0;
            for (var i = 0; i < n2; i++)
            {
                var cw = w / n2 * (0.9 + n() * 0.7);
                var ch = h * (0.65 + n() * 0.5);
                cl.Clusters.Add(MkCluster(off, cw, ch));
                off += cw * (0.55 + n() * 0.5);
            }

            cl.W = off;
            cl.V = layer == 0 ? 0.002 + n() * 0.005 : 0.005 + n() * 0.011;
            cl.VPh = n() * 6.28;
            cl.Vf = 0.05 + n() * 0.1;
            return cl;
        }
    }

    private void EnsureSprites()
    {
        // Keyed by the rounded size so that sub-pixel jitter doesn't trigger a re-render of every
        // sprite.
        var key = $"{_w:0}x{_h:0}";
        if (_spriteKey == key) return;
        foreach (var cl in _clouds)
        foreach (var k in cl.Clusters)
            RenderCloud(k, cl.Layer);

        _bandSprite = RenderBand();
        _spriteKey = key;
    }

    /// <summary>
    /// Bakes one cluster into a bitmap. The padding of half the cluster height keeps blurred and
    /// overhanging puffs from being clipped, and the base line sits 85% down the inner box.
    /// </summary>
    private void RenderCloud(Cluster cl, int layer)
    {
        var H = cl.H * _h;
        var bw = Math.Ceiling(cl.W * _w);
        var bh = Math.Ceiling(H * 1.4);
        var pad = Math.Ceiling(H * 0.5);
        var spW = bw + pad * 2;
        var spH = bh + pad * 2;
        var baseY = pad + bh * 0.85;

        // Front clouds (nonzero layer) use darker colour triples than the back layer.
        var (mid, tint, dark) = layer != 0
            ? ((82, 90, 110), (156, 164, 182), (32, 38, 54))
            : ((126, 135, 154), (196, 203, 215), (66, 74, 94));

        var group = new DrawingGroup();
        foreach (var pf in cl.Puffs)
            group.Children.Add(SoftPuff(pad + pf.U * bw, baseY - pf.V * H - pf.R * H * 0.35, pf.R * H, mid, 0.95));

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawDrawing(group);
            // The puffs masked by themselves limit the gradient to puff-covered pixels. The
            // gradient runs from a light tint at the top through transparent to dark at the base,
            // which gives the clouds lit tops and shadowed bottoms.
            dc.PushOpacityMask(new DrawingBrush(group)
            {
                Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, spW, spH),
                ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, spW, spH), AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            });
            dc.DrawRectangle(new LinearGradientBrush(
                [
                    new GradientStop(Rgba(tint, 0.95), 0),
                    new GradientStop(Rgba(tint, 0.35), 0.3),
                    new GradientStop(Rgba(mid, 0), 0.55),
                    new GradientStop(Rgba(dark, 1), 1)
                ],
                new Point(0, baseY - H), new Point(0, baseY + H * 0.15)
            ){ MappingMode = BrushMappingMode.Absolute }, null, new Rect(0, 0, spW, spH));
            dc.Pop();
        }

        // The effect is applied to the visual, so it is rasterised into the bitmap by Snap.
        dv.Effect = new BlurEffect { Radius = Math.Max(1, H * 0.03) * 3, KernelType = KernelType.Gaussian };
        cl.Sprite = Snap(dv, spW, spH);
        cl.Pad = pad;
        cl.BaseY = baseY;
        cl.SpriteW = spW;
        cl.SpriteH = spH;
    }

    /// <summary>
    /// A strip 0.2 H tall, with a fading overcast gradient over its top 0.12 H and a row of dark
    /// puffs along the top edge.
    /// </summary>
    private BitmapSource RenderBand()
    {
        var w = Math.Ceiling(_w);
        var h = Math.Ceiling(_h * 0.2);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(
                [
                    new GradientStop(Rgba((58, 65, 82), 0.9), 0),
                    new GradientStop(Rgba((58, 65, 82), 0), 1)
                ],
                new Point(0, 0), new Point(0, _h * 0.12)
            ){ MappingMode = BrushMappingMode.Absolute }, null, new Rect(0, 0, w, _h * 0.12));
            foreach (var m in _band)
                dc.DrawDrawing(SoftPuff(m.U * _w, _h * (0.01 + m.Dy), m.R * _h, (66, 74, 92), 0.8));
        }

        return Snap(dv, w, h);
    }

    /// <summary>
    /// A circle whose alpha falls from a at the centre to 0.75·a at 55% of the radius and to 0 at
    /// the rim.
    /// </summary>
    private static GeometryDrawing SoftPuff(double x, double y, double r, (int, int, int) c, double a)
    {
        var br = new RadialGradientBrush([
            new GradientStop(Rgba(c, a), 0),
            new GradientStop(Rgba(c, a * 0.75), 0.55),
            new GradientStop(Rgba(c, 0), 1)
        ]);
        br.Freeze();
        return new GeometryDrawing(br, null, new EllipseGeometry(new Point(x, y), r, r));
    }

    /// <summary>
    /// For example, a 300×120 visual becomes a 150×60 bitmap. Sizes are at least 1 px so that
    /// RenderTargetBitmap gets valid dimensions.
    /// </summary>
    private static BitmapSource Snap(Visual v, double w, double h)
    {
        var cv = new ContainerVisual { Transform = new ScaleTransform(SpriteScale, SpriteScale) };
        cv.Children.Add(v);
        var rt = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w * SpriteScale)),
            Math.Max(1, (int)Math.Ceiling(h * SpriteScale)), 96, 96, PixelFormats.Pbgra32);
        rt.Render(cv);
        rt.Freeze();
        return rt;
    }

    // ---------------- Drawing ----------------

    public void Draw(RainyPart part, DrawingContext dc)
    {
        // No size has been stored yet, or the size is too small.
        if (_w < 10 || _h < 10) return;
        switch (part)
        {
            case RainyPart.Sky:
                DrawSky(dc);
                break;
            case RainyPart.Front:
                DrawFront(dc);
                break;
            case RainyPart.Rain:
                DrawRain(dc);
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Rebuilds sprites lazily here, because rendering them needs the current size.
    /// </summary>
    private void DrawSky(DrawingContext dc)
    {
        EnsureSprites();
        var W = _w;
        var H = _h;
        var t = _t;
        foreach (var cl in _clouds)
        foreach (var k in cl.Clusters)
        {
            if (k.Sprite == null) continue;
            var dx = k.Du + k.DxAmp * Math.Sin(t * k.F + k.Ph);
            // The cluster's fractional position becomes pixels, shifted left by the padding so
            // that the visible puffs line up with the cloud. Clusters wholly off-screen are
            // skipped.
            var x = (cl.X + dx) * W - k.Pad;
            if (x > W || x + k.SpriteW < 0) continue;
            // The sprite is lifted by BaseY so that its base line sits at the cloud's base height,
            // with a bob of ±0.4% of height.
            var y = cl.Base * H + Math.Sin(t * k.F * 0.7 + k.Ph) * H * 0.004 - k.BaseY;
            // Opacity pulses between 0.44 and 1.
            dc.PushOpacity(0.72 + 0.28 * Math.Sin(t * k.Af + k.APh));
            dc.DrawImage(k.Sprite, new Rect(x, y, k.SpriteW, k.SpriteH));
            dc.Pop();
        }

        if (_bandSprite == null) return;
        // The double modulo keeps the offset in [0, W) even for a negative value. Drawing a second
        // copy one width to the left makes the scrolling band wrap seamlessly.
        var bx = ((_bandX % 1) + 1) % 1 * W;
        var bw = Math.Ceiling(W);
        var bh = Math.Ceiling(H * 0.2);
        dc.DrawImage(_bandSprite, new Rect(bx, 0, bw, bh));
        dc.DrawImage(_bandSprite, new Rect(bx - W, 0, bw, bh));
    }

    private void DrawRain(DrawingContext dc)
    {
        var W = _w;
        var H = _h;
        EnsureFills();
        if (_flash > 0.01)
        {
            // The flash brightens only the sky above the water.
            dc.DrawRectangle(Brush(235, 240, 255, _flash * 0.4), null, new Rect(0, 0, W, H * 0.68));
            if (_bolt != null && _t < _boltUntil)
            {
                // A 15% chance per frame dims the bolt to 40%, which gives it flicker.
                var bright = Math.Min(1, _flash * 1.4) * (_r.NextDouble() < 0.15 ? 0.4 : 1);
                (double, double, (int, int, int))[] layers =
                [
                    (5, 0.16, (170, 200, 255)), (2.4, 0.35, (170, 200, 255)), (1.0, 1, (240, 245, 255))
                ];
                // Three passes of the same segments: a wide faint glow, a medium halo and a thin
                // white core. Each pass builds one geometry per distinct segment width, so a pen
                // multiplies that width.
                foreach (var (width, a, c) in layers)
                {
                    foreach (var segWidth in _bolt.Select(b => b.Width).Distinct())
                    {
                        var g = new StreamGeometry();
                        using (var sgc = g.Open())
                        {
                            foreach (var s in _bolt.Where(b => b.Width == segWidth))
                            {
                                sgc.BeginFigure(new Point(s.Ax, s.Ay), false, false);
                                sgc.LineTo(new Point(s.Bx, s.By), true, true);
                            }
                        }

                        g.Freeze();
                        var pen = new Pen(Brush(c.Item1, c.Item2, c.Item3, bright * a), segWidth * width)
                        {
                            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
                        };
                        pen.Freeze();
                        dc.DrawGeometry(null, pen, g);
                    }
                }
            }
        }

        // The back wave is drawn before the drops, so rain falls in front of it.
        DrawWave(dc, 0, H * 0.71, _backFill!, BackCrest);

        var buckets = new Dictionary<int, StreamGeometryContext>();
        var geos = new Dictionary<int, StreamGeometry>();
        foreach (var p in _drops)
        {
            var rad = _windDeg * Math.PI / 180 + p.Jit;
            var dx = Math.Sin(rad);
            var dy = Math.Cos(rad);
            // Drops are bucketed by depth (0–5) and alpha (0–6), and each bucket is one geometry
            // stroked with one cached pen. For example, Z = 0.5 and A = 0.3 give zb = 3 and ab =
            // round(2.3) = 2, so key 32.
            var zb = Math.Min(5, (int)(p.Z * 6));
            var ab = Math.Clamp((int)Math.Round((p.A - 0.07) / 0.1), 0, 6);
            var key = zb * 10 + ab;
            if (!buckets.TryGetValue(key, out var sgc))
            {
                var g = new StreamGeometry();
                geos[key] = g;
                buckets[key] = sgc = g.Open();
            }

            sgc.BeginFigure(new Point(p.X, p.Y), false, false);
            // Each streak trails from the head back along the fall direction by Len.
            sgc.LineTo(new Point(p.X - dx * p.Len, p.Y - dy * p.Len), true, false);
        }

        foreach (var (key, sgc) in buckets)
        {
            // Every bucket's context must be closed before its geometry is drawn.
            sgc.Close();
            dc.DrawGeometry(null, DropPen(key), geos[key]);
        }
    }

    private void DrawFront(DrawingContext dc)
    {
        var H = _h;
        EnsureFills();
        // The front wave is filled before the splashes, so splashes sit on top of the water.
        DrawWave(dc, 1, H * 0.75, _frontFill!, FrontCrest);

        var buckets = new Dictionary<int, StreamGeometryContext>();
        var geos = new Dictionary<int, StreamGeometry>();
        foreach (var sp in _splashes)
        {
            var age = sp.Age / sp.Life;
            var cy = Surf(sp.X, 1) + sp.Z * H * 0.004;
            // The radius grows from 0.3 to 1.3 times its base over the splash's life. For Z = 1
            // and H = 900 the base is 15, so the radius goes from 4.5 to 19.5 px.
            var rr = (3 + sp.Z * WindDeg) * (H / 900) * (0.3 + age);
            var a = (1 - age) * (0.3 + sp.Z * 0.45);
            // Buckets are three depth bands times alpha steps of 0.1, capped at 8.
            var zb = Math.Min(2, (int)(sp.Z * 3));
            var ab = Math.Clamp((int)Math.Round(a / 0.1), 0, 8);
            var key = zb * 10 + ab;
            if (!buckets.TryGetValue(key, out var sgc))
            {
                var g = new StreamGeometry();
                geos[key] = g;
                buckets[key] = sgc = g.Open();
            }

            var sz = new Size(rr, rr * 0.28);
            // Two half-ellipse arcs with a height ratio of 0.28 close a flat ring on the surface.
            sgc.BeginFigure(new Point(sp.X + rr, cy), false, true);
            sgc.ArcTo(new Point(sp.X - rr, cy), sz, 0, false, SweepDirection.Clockwise, true, false);
            sgc.ArcTo(new Point(sp.X + rr, cy), sz, 0, false, SweepDirection.Clockwise, true, false);
            // Young splashes from nearer drops also get two short strokes flicking up and
            // outwards, shrinking to nothing by 35% of the life.
            if (age < 0.35 && sp.Z > 0.4)
            {
                var h = (1 - age / 0.35) * 7 * sp.Z * (H / 900);
                sgc.BeginFigure(new Point(sp.X - 2, cy), false, false);
                sgc.LineTo(new Point(sp.X - 4, cy - h), true, false);
                sgc.BeginFigure(new Point(sp.X + 2, cy), false, false);
                sgc.LineTo(new Point(sp.X + 4, cy - h), true, false);
            }
        }

        foreach (var (key, sgc) in buckets)
        {
            sgc.Close();
            dc.DrawGeometry(null, SplashPen(key), geos[key]);
        }
    }

    private void DrawWave(DrawingContext dc, int layer, double bottom, Brush fill, Pen crest)
    {
        var W = _w;
        // Samples at least every 4 px and continue one step past the right edge, so the curve
        // spans the width.
        var step = Math.Max(4, W / 240);
        var pts = new List<Point>();
        for (double x = 0; x <= W + step; x += step) pts.Add(new Point(x, Surf(x, layer)));
        var g = new StreamGeometry();
        using (var sgc = g.Open())
        {
            // A closed shape from the curve down to the bottom line is filled, with no stroke. The
            // crest is stroked as a separate open line so that the closing edges don't get a
            // stroke.
            sgc.BeginFigure(pts[0], true, true);
            sgc.PolyLineTo(pts.Skip(1).ToList(), false, false);
            sgc.LineTo(new Point(W + step, bottom), false, false);
            sgc.LineTo(new Point(0, bottom), false, false);
        }

        g.Freeze();
        dc.DrawGeometry(fill, null, g);
        var c = new StreamGeometry();
        using (var sgc = c.Open())
        {
            sgc.BeginFigure(pts[0], false, false);
            sgc.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }

        c.Freeze();
        dc.DrawGeometry(null, crest, c);
    }

    private void EnsureFills()
    {
        if (_fillKeyH == _h) return;
        // Both gradients fade from a tinted top near the water line to transparent at the wave's
        // bottom line.
        _backFill = VFill(_h * 0.672, _h * 0.71, (70, 132, 185), 0.45);
        _frontFill = VFill(_h * 0.68, _h * 0.75, (28, 96, 158), 0.55);
        _fillKeyH = _h;
    }

    private static Brush VFill(double top, double bottom, (int, int, int) c, double a)
    {
        var br = new LinearGradientBrush([
                new GradientStop(Rgba(c, a), 0),
                new GradientStop(Rgba(c, 0), 1)
            ], new Point(0, top),
            new Point(0, bottom)) { MappingMode = BrushMappingMode.Absolute };
        br.Freeze();
        return br;
    }

    private Pen DropPen(int key)
    {
        if (_dropPens.TryGetValue(key, out var p)) return p;
        // Decodes the bucket key. For key 32, z = 3.5 / 6 ≈ 0.583, alpha = 0.07 + 0.2 = 0.27 and
        // width = 0.5 + 0.7 = 1.2. The decoding mirrors the bucketing in DrawRain.
        var z = (key / 10 + 0.5) / 6.0;
        var a = 0.07 + key % 10 * 0.1;
        p = new Pen(Brush(215, 228, 245, a), 0.5 + z * 1.2)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        p.Freeze();
        return _dropPens[key] = p;
    }

    private Pen SplashPen(int key)
    {
        if (_splashPens.TryGetValue(key, out var p)) return p;
        // Decodes the bucket key used in DrawFront: zb selects the depth band and ab gives alpha
        // in steps of 0.1.
        var z = (key / 10 + 0.5) / 3.0;
        var a = (key % 10) * 0.1;
        p = new Pen(Brush(225, 240, 255, a), 0.6 + z * 0.8)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
        };
        p.Freeze();
        return _splashPens[key] = p;
    }

    /// <summary>
    /// Alpha is clamped to [0, 1] before scaling to a byte, so overshooting values such as a flash
    /// product stay valid.
    /// </summary>
    private static Color Rgba((int, int, int) c, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0.0, 1.0) * 255), (byte)c.Item1, (byte)c.Item2, (byte)c.Item3);

    /// <summary>
    /// Frozen so the brush can be shared and isn't tracked for changes.
    /// </summary>
    private static SolidColorBrush Brush(int r, int g, int b, double a)
    {
        var br = new SolidColorBrush(Rgba((r, g, b), a));
        br.Freeze();
        return br;
    }

    private static Pen Frozen(Pen p)
    {
        p.Freeze();
        return p;
    }

    private double n() => _r.NextDouble();
}

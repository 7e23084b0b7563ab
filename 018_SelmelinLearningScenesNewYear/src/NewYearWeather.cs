/*
 * Simulates and draws an animated New Year night layer: a gradient sky with twinkling stars,
 * drifting blurred cloud sprites, fireworks made of rockets, bursts and particles, wave crests,
 * firework reflections on the sea, and string lights on the boat and pier lanterns. Tick advances
 * the scene clock, the clouds and the fireworks, and sums every flashing burst into one brightness
 * and colour. That sum then tints the sail and mast brushes, the wave crests and the clouds.
 * TickPlate only sets the clock used by the boat and pier lights. Draw dispatches by part. Sky,
 * sea and front need a size from an earlier Tick and rebuild gradients and cloud sprites through
 * EnsureSized. Boat and pier use fixed design coordinates. Brushes whose alpha varies are cached
 * per quantized alpha level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.NewYear;

/// <summary>新年场景天气层：夜空、云、烟花、海浪与倒影，以及船上彩灯和码头灯笼。</summary>
public sealed class NewYearWeather
{
    // 设置"动效强度"：风 / 浪 / 倒影 / 天气 / 烟花频次。
    private const double Freq   = 1.0;
    /// <summary>
    /// Scales cloud drift speed and the size of every burst.
    /// </summary>
    private const double Size   = 1.0;
    private const double Reflect = 1.0;
    /// <summary>
    /// Rocket launch height as a fraction of canvas height; the sky, fireworks clip and reflections
    /// use the same 0.671 fraction written as a literal.
    /// </summary>
    private const double Hz     = 0.671;

    /// <summary>
    /// Caps how many of the 400 stars built in the constructor DrawSky draws; it draws the first
    /// min(StarCount, count) of them.
    /// </summary>
    private const int    StarCount    = 180;
    /// <summary>
    /// Spawn clamps each new burst so the particles held across all bursts stay at or below this
    /// total; dead particles still in a list count too.
    /// </summary>
    private const int    MaxParticles = 1400;
    /// <summary>
    /// Design coordinate space for the boat and pier: DrawPier uses these instead of _w/_h, so
    /// those parts are drawn in fixed units.
    /// </summary>
    private const double DesignW      = 1920, DesignH = 1085.6;
    /// <summary>
    /// Offset and scale that map a fraction of DesignH into the boat's local frame through BoatY
    /// and BoatLen.
    /// </summary>
    private const double BoatY0     = 308.7, BoatScale = 1.0639;
    /// <summary>
    /// Subtracted in DrawPier to move the lantern reflection streaks from design Y into pier-local
    /// Y.
    /// </summary>
    private const double PierY0     = 643.7;
    private const double DeckTop = 45;  // 灯笼挂点（设计坐标）

    /// <summary>
    /// Colours are shared int[3] RGB arrays; PickColor, rockets and bursts all hold references to
    /// these same arrays, so they must not be written to.
    /// </summary>
    private static readonly int[] Gold = { 255, 204, 102 }, Red = { 255, 90, 78 }, SkyBlue = { 120, 202, 255 },
        Pink = { 255, 126, 200 }, Green = { 120, 236, 142 }, White = { 255, 246, 224 };
    /// <summary>
    /// The order here fixes colour indices 0–4, used by the bulb colour index in DrawBoat and by
    /// the first five GlowSpec entries.
    /// </summary>
    private static readonly int[][] BulbRgb = { Gold, Red, Green, SkyBlue, Pink };

    /// <summary>
    /// Example: fy = 0.302 gives 0.302·1085.6 = 327.85, minus 308.7 = 19.15, divided by 1.0639 ≈
    /// 18.0.
    /// </summary>
    private static double BoatY(double fy) => (fy * DesignH - BoatY0) / BoatScale;
    /// <summary>
    /// Converts a fraction of design height into a boat-local length, e.g. 0.025 gives 27.14 /
    /// 1.0639 ≈ 25.5 units.
    /// </summary>
    private static double BoatLen(double fh) => fh * DesignH / BoatScale;
    // 彩灯绳顶点：桅杆顶。
    private static readonly double MastX = 221.77;   // 桅杆 x（设计坐标）
    /// <summary>
    /// About 18.0 in boat-local units; both light ropes start from (MastX, LightTopY).
    /// </summary>
    private static readonly double LightTopY = BoatY(0.302);
    // 彩灯绳在船体两端的挂点（设计坐标）
    private static readonly Point HullL = new Point(25, 349), HullR = new Point(462, 297);

    /// <summary>
    /// Lantern X as fractions of DesignW: 0.019·1920 ≈ 36.5 and 0.114·1920 ≈ 218.9.
    /// </summary>
    private static readonly double[] LanternX = { 0.019, 0.114 };

    /// <summary>
    /// Unlit base colours; LightSails adds a share of the flash colour to these each tick.
    /// </summary>
    private static readonly (int, int, int) SailBase = (114, 95, 73);   // #725f49
    private static readonly (int, int, int) MastBase = (72, 53, 38);    // #483526
    /// <summary>
    /// These brushes are public and unfrozen, and LightSails rewrites their Color every tick, so
    /// anything painted with them follows the firework flash.
    /// </summary>
    public SolidColorBrush SailBrush { get; } = new(Color.FromRgb(114, 95, 73));
    public SolidColorBrush MastBrush { get; } = new(Color.FromRgb(72, 53, 38));

    /// <summary>
    /// One generator serves both simulation and drawing: DrawFireworks also draws from it for trail
    /// alpha and peony thinning.
    /// </summary>
    private readonly Random _r = new();
    /// <summary>
    /// -1 marks "not yet seen": the first Tick or TickPlate fixes _t0, and _last &lt; 0 makes the
    /// first dt zero.
    /// </summary>
    private double _last = -1, _t0 = -1;
    private double _s;                 // 场景时间
    /// <summary>
    /// _s is taken straight from absolute time, while _fs only sums the clamped dt. After a stall,
    /// waves and clouds jump forward but fireworks advance by at most 50 ms per tick.
    /// </summary>
    private double _w, _h, _ps, _fs;   // _fs: fireworks clock (scene time)
    private double _nextFinale;        // 下一次自动 finale 时间
    private double _finaleUntil;       // 当前 finale 周期截止时间；有未发射的 finale 烟花时禁止常规 launch
    private double _flashI;            // sea/sail/mast 共用天气闪光亮度（_flashC 为该亮度对应 RGB）
    /// <summary>
    /// Starts gold and keeps the last weighted colour whenever no burst is flashing.
    /// </summary>
    private readonly double[] _flashC = { 255, 204, 102 };
    /// <summary>
    /// Built by EnsureSized for the current canvas size; null until the first sized Draw.
    /// </summary>
    private Brush? _skyFill, _backFill, _frontFill;

    /// <summary>
    /// X is a fraction of width, Y a fraction of sky height, R the size, A the base alpha, F the
    /// twinkle rate and P the phase.
    /// </summary>
    private sealed class Star { public double X, Y, R, A, F, P; }
    /// <summary>
    /// U is the position across the cluster width, V the lift above the base and R the radius, the
    /// last two relative to cluster height.
    /// </summary>
    private sealed class Puff { public double U, V, R; }
    /// <summary>
    /// Du is the offset from the cloud's X in width fractions; W and H are fractions of canvas
    /// width and height. RenderCloud fills Sprite and its Pad/BaseY/SpriteW/SpriteH layout.
    /// </summary>
    private sealed class Cluster
    {
        public double Du, W, H, DxAmp, F, Ph, APh, Af, Dv;
        public List<Puff> Puffs = new();
        public BitmapSource? Sprite; public double Pad, BaseY, SpriteW, SpriteH;
    }
    /// <summary>
    /// X and W are in canvas-width fractions, Base in height fraction; V is the base speed, varied
    /// by VPh and Vf.
    /// </summary>
    private sealed class Cloud
    {
        public double X, Base, W, V, VPh, Vf;
        public List<Cluster> Clusters = new();
    }
    /// <summary>
    /// Pixel position and velocity with gravity G (positive Y points down); Trail keeps the last 12
    /// positions.
    /// </summary>
    private sealed class Rocket
    {
        public double X, Y, Vx, Vy, G;
        public Kind Type;
        public int[] Color = Gold;
        public bool Finale, Done;
        public List<Point> Trail = new();
    }
    /// <summary>
    /// D is the death age and Pop the crackle age, both measured against the burst's Age; Tw is the
    /// glitter phase; H holds the sampled history points for the trail.
    /// </summary>
    private sealed class Particle
    {
        public double X, Y, Vx, Vy, D, Tw, Pop;
        public bool Dead;
        public List<Point> H = new();
    }
    /// <summary>
    /// A short bright dot left when a crackle particle dies; T is its age and it is dropped at 0.1
    /// s.
    /// </summary>
    private sealed class Pop { public double X, Y, T; }
    /// <summary>
    /// K is drag, G gravity and Life the nominal lifetime; Iv and HT pace history sampling, and
    /// Tail caps history length. Ring and Rot shape ring bursts, Sz scales size and Sdx is the
    /// smoke drift in px per second.
    /// </summary>
    private sealed class Burst
    {
        public Kind Type; public int[] Color = Gold; public int[]? End;
        public double Speed, K, G, Life, Iv, Ring, Rot;
        public double Age, X, Y, Sz, HT, Sdx;
        public int Tail;
        public bool Glitter, Flash;
        public List<Particle> Ps = new();
        public List<Pop> Pops = new();
    }
    private enum Kind { Peony, Chrys, Willow, Ring, Crackle }

    private readonly List<Star> _stars = new();
    private readonly List<Cloud> _clouds = new();
    private readonly List<Rocket> _rockets = new();
    private readonly List<Burst> _bursts = new();
    /// <summary>
    /// Pending finale and opening launches as (fireworks-clock time, left side).
    /// </summary>
    private readonly List<(double T, bool Left)> _queue = new();
    private double _nextLaunch = -1;             // <0 = 未初始化
    /// <summary>
    /// Canvas size the static brushes and cloud sprites were built for; null forces a rebuild.
    /// </summary>
    private string? _key;
    /// <summary>
    /// Cache keyed by packed RGB plus a 64-level alpha; see Solid.
    /// </summary>
    private readonly Dictionary<long, SolidColorBrush> _solids = new();
    /// <summary>
    /// Cache keyed by kind·100 plus a 40-level alpha; see DrawGlow.
    /// </summary>
    private readonly Dictionary<int, Brush> _glows = new();

    // 光晕径向渐变的色标：0–4 为彩灯色，5 为灯笼暖光，6 为烟花烟雾
    private const int LampGlow = 5, SmokeGlow = 6;
    /// <summary>
    /// One stop list per glow kind, indexed by kind: 0–4 copy BulbRgb, then lamp, then smoke. Each
    /// list is (colour, alpha, offset) with full alpha at the centre, a knee at 0.3, or 0.55 for
    /// smoke, and zero at the edge.
    /// </summary>
    private static readonly ((int, int, int) c, double a, double o)[][] GlowSpec = BulbRgb
        .Select(c => new[] { ((c[0], c[1], c[2]), 1.0, 0.0), ((c[0], c[1], c[2]), 0.35, 0.3), ((c[0], c[1], c[2]), 0.0, 1.0) })
        .Append(new[]
        {
            ((255, 188, 110), 1.0, 0.0), ((255, 188, 110), 0.35, 0.3), ((255, 188, 110), 0.0, 1.0),
        }).Append(new[]
        {
            ((150, 148, 188), 1.0, 0.0), ((150, 148, 188), 0.45, 0.55), ((150, 148, 188), 0.0, 1.0),
        }).ToArray();

    /// <summary>
    /// Builds 400 stars. Y = R^1.5·0.9 crowds stars toward the top and keeps them inside 90% of the
    /// sky height, and R·R pushes most stars toward the small end of 0.6–2.2. Cloud sprites are
    /// rendered later, by EnsureSized.
    /// </summary>
    public NewYearWeather()
    {
        for (int i = 0; i < 400; i++)
            _stars.Add(new Star
            {
                X = R(), Y = Math.Pow(R(), 1.5) * 0.9,
                R = 0.6 + R() * R() * 1.6, A = 0.3 + R() * 0.6,
                F = 0.5 + R() * 2.2, P = R() * 6.28,
            });
        InitClouds();
    }

    private double R() => _r.NextDouble();

    // ===================== 公用 =====================

    /// <summary>每帧推进：云、烟花与帆/桅闪光。画布尺寸变化时清空烟花并让静态画刷重建。</summary>
    public void Tick(double t, double w, double h)
    {
        // Ignores degenerate canvases and repeated timestamps without touching any state.
        if (w < 10 || h < 10 || t == _last) return;
        if (_t0 < 0) _t0 = t;
        // A 2 s gap or a backwards timestamp becomes a step of at most 0.05 s or exactly 0.
        double dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t;
        _s = t - _t0;
        _fs += dt;
        // Bursts and rockets hold pixel positions, so a change above half a pixel drops them; the
        // launch queue and timers are kept.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
        {
            _w = w; _h = h;
            _key = null;   // 画布尺寸变化：静态天海画刷按新尺寸重建
            _bursts.Clear(); _rockets.Clear();
        }
        // Order matters: LightSails reads the _flashI that StepFireworks has just computed.
        StepClouds(dt);
        StepFireworks(dt);
        LightSails();
    }

    /// <summary>
    /// Shares _t0 with Tick, so whichever of the two runs first fixes the time origin; _ps only
    /// drives the boat bulbs and pier lanterns.
    /// </summary>
    public void TickPlate(double t)
    {
        if (_t0 < 0) _t0 = t;
        _ps = t - _t0;
    }

    /// <summary>
    /// Water surface Y at pixel x: a baseline fraction plus summed sines over x/_w and _s. With h =
    /// 1000 the back layer swings up to 1200·(0.006+0.004) = 12 px; any layer other than 0 uses the
    /// front formula.
    /// </summary>
    private double Surf(double x, int layer)
    {
        double gh = _h;
        double a = 1.2 * gh;
        double xm = x / _w;
        double st = _s;
        switch (layer)
        {
            case 0:   // back
                return gh * 0.684 + a * 0.006 * Math.Sin(xm * 9.5 - st * 1.1) + a * 0.004 * Math.Sin(xm * 23 + st * 1.7);
            default:  // front
                return gh * 0.697 + a * 0.011 * Math.Sin(xm * 6.3 - st * 0.9 + 1.2) + a * 0.006 * Math.Sin(xm * 15.7 + st * 1.5) + a * 0.003 * Math.Sin(xm * 37 - st * 2.6);
        }
    }

    // ===================== 帆/桅点亮 =====================
    private void LightSails()
    {
        // Flash below 0.03 is ignored. At full flash 42% of the flash colour is added, e.g. gold
        // gives sail red 114 + 255·0.42 ≈ 221.
        double portion = _flashI > 0.03 ? _flashI * 0.42 : 0;
        Set(SailBrush, SailBase, portion);
        Set(MastBrush, MastBase, portion);
        void Set(SolidColorBrush b, (int, int, int) c, double k)
        {
            byte Ch(int v, double f) => (byte)Math.Min(255, Math.Round(v + f * k));   // 按闪光色提亮
            var col = Color.FromRgb(Ch(c.Item1, _flashC[0]), Ch(c.Item2, _flashC[1]), Ch(c.Item3, _flashC[2]));
            // Skips the write when the colour is unchanged, so the shared brush is not set again
            // every frame.
            if (b.Color != col) b.Color = col;
        }
    }

    // ===================== 云 =====================
    private void InitClouds()
    {
        // Each cluster gets 10–18 puffs spread over 0.1–0.9 of its width; the sin arc makes middle
        // puffs taller and larger than edge ones.
        Cluster MkCluster(double du, double w, double h)
        {
            var cl = new Cluster
            {
                Du = du, W = w, H = h,
                DxAmp = 0.006 + R() * 0.014, F = 0.04 + R() * 0.08, Ph = R() * 6.28,
                APh = R() * 6.28, Af = 0.05 + R() * 0.08, Dv = (R() - 0.5) * 0.02,
            };
            int n = 10 + (int)Math.Round(R() * 8);
            for (int i = 0; i < n; i++)
            {
                double u = 0.1 + R() * 0.8;
                // Example: u = 0.5 gives arc 1, while u = 0.1 gives sin(0.314)^0.8 ≈ 0.39.
                double arc = Math.Pow(Math.Sin(Math.PI * u), 0.8);   // non-linear-stretch edge softening
                cl.Puffs.Add(new Puff
                {
                    U = u, V = R() * arc * 0.45,
                    R = (0.2 + 0.34 * arc) * (0.65 + R() * 0.55),
                });
            }
            return cl;
        }
        // Builds 2–4 clusters left to right. Each starts at the previous start plus 0.6–1.1 of
        // that cluster's width, so neighbours mostly overlap. W ends as the total span used for
        // wrap-around.
        Cloud Mk(double x, double baseY, double w, double h)
        {
            var c = new Cloud { X = x, Base = baseY };
            int n = 2 + (int)Math.Round(R() * 2);
            double lastRight = 0;
            for (int i = 0; i < n; i++)
            {
                double cw = w / n * (0.9 + R() * 0.7), ch = h * (0.65 + R() * 0.5);
                c.Clusters.Add(MkCluster(lastRight, cw, ch));
                lastRight += cw * (0.6 + R() * 0.5);
            }
            // Speed is 0.003–0.007 of the width per second, so one crossing takes minutes.
            c.W = lastRight; c.V = (0.003 + R() * 0.004) * Size;
            c.VPh = R() * 6.28; c.Vf = 0.05 + R() * 0.1;
            return c;
        }
        // x(0.05+random(0.2)), baseY(0.09+random(0.04)), width(0.2), height(0.02)
        _clouds.Add(Mk(0.05 + R() * 0.2, 0.09 + R() * 0.04, 0.2, 0.02));
        // The second cloud sits lower and to the right, at 0.46–0.52 of canvas height.
        _clouds.Add(Mk(0.6 + R() * 0.25, 0.46 + R() * 0.06, 0.18, 0.018));
    }

    private void StepClouds(double dt)
    {
        double st = _s;
        foreach (var c in _clouds)
        {
            // Speed varies by ±45% over time through a slow sine.
            c.X += c.V * (1 + 0.45 * Math.Sin(st * c.Vf + c.VPh)) * dt;
            // Once the left edge passes 1.2 widths, the cloud restarts fully off-screen left with
            // a 0.1 margin.
            if (c.X > 1.2) c.X = -c.W - 0.1;
            // Clusters slide apart or together very slowly: Dv is within ±0.01, scaled again by
            // 0.02 per second.
            foreach (var cl in c.Clusters) cl.Du += cl.Dv * 0.02 * dt;
        }
    }

    // ===================== 烟花 =====================
    private int[] PickColor()
    {
        // Chances: gold 42%, red 15%, sky blue 15%, pink 14%, green 14%.
        double c = R();
        if (c < 0.42) return Gold;
        if (c < 0.57) return Red;
        if (c < 0.72) return SkyBlue;
        if (c < 0.86) return Pink;
        return Green;
    }

    /// <summary>
    /// Sums every particle list, dead entries included, for the MaxParticles budget.
    /// </summary>
    private int Count() { int n = 0; foreach (var b in _bursts) n += b.Ps.Count; return n; }

    private void Launch(bool? left, bool finale)
    {
        // At most 15 rockets are in flight; extra launches, finale ones included, are silently
        // dropped.
        if (_rockets.Count > 14) return;
        double w = _w;
        double h = _h;
        bool LeftSide = left ?? R() < 0.5;
        // Keeps a margin of 0.12·h, as a width fraction, clear in the middle. With 1920×1080, r =
        // 0.0675, so the left side spans 0.05–0.3325 and the right side 0.6675–0.95.
        double r = 0.12 * h / w;
        double x = LeftSide ? 0.05 + R() * Math.Max(0.02, 0.35 - r) : 0.60 + r + R() * Math.Max(0.02, 0.35 - r);
        double o = 0.15;
        // Peak height lands between 0.15 and 0.44 of canvas height.
        double topF = o + R() * Math.Max(0.03, 0.44 - o);
        double k = R();
        // Finale odds: peony 40%, chrysanthemum 25%, willow 20%, ring 10%, crackle 5%. Regular
        // odds: 30/20/22/12/16%.
        var type = finale ? (k < 0.4 ? Kind.Peony : k < 0.65 ? Kind.Chrys : k < 0.85 ? Kind.Willow : k < 0.95 ? Kind.Ring : Kind.Crackle)
                          : (k < 0.3 ? Kind.Peony : k < 0.5 ? Kind.Chrys : k < 0.72 ? Kind.Willow : k < 0.84 ? Kind.Ring : Kind.Crackle);
        int[] color = type switch
        {
            Kind.Crackle => R() < 0.65 ? Gold : White,
            Kind.Willow => Gold,
            Kind.Chrys => R() < 0.6 ? Gold : PickColor(),
            _ => PickColor(),
        };
        // 火箭上升：重力 g = 0.34·h，初速恰好使火箭在 topF·h 处到顶
        double g = 0.34 * h;
        double H = Hz * h;    // 发射点：海平线
        double fsx = (R() - 0.5) * 0.025 * w;
        // From v² = 2·g·d. Example h = 1000, topF = 0.3: g = 340 and d = 671 − 300 = 371, so vy ≈
        // −502 and the rise takes ≈ 1.48 s.
        double vy = -Math.Sqrt(2 * g * (H - topF * h));
        // The rocket starts fsx off target and Vx = −fsx / rrise, so it drifts back to x·w by the
        // time it would peak.
        double rrise = -vy / g;   // 到顶所需时间
        _rockets.Add(new Rocket
        {
            X = x * w + fsx, Y = H,
            Vx = (x * w - (x * w + fsx)) / rrise,   // small horizontal settle so the x spread tapers toward the peak
            Vy = vy, G = g, Type = type, Color = color, Finale = finale,
        });
    }

    /// <summary>
    /// Bursts explode at the rocket's current spot; size varies 0.88–1.12, shrunk by 0.15 for
    /// finale shells.
    /// </summary>
    private void Explode(Rocket rk)
    {
        double ph = _h;
        double sz = Size * (rk.Finale ? 0.85 : 1) * (0.88 + R() * 0.24);
        int[] c = rk.Color;

        void Spawn(Kind type, int[] color, int[]? end, int n0, double speed, double k, double g, double life,
            int tail, double iv, bool glitter, bool flash, double ring = 0, double rot = 0)
        {
            // 粒子总数不超过 MaxParticles
            int n = Math.Min(n0, MaxParticles - Count());
            if (n < 12) return;   // 剩余粒子额度不足时跳过
            // Sdx gives each burst's smoke a random sideways drift of up to ±0.006·h per second.
            var b = new Burst
            {
                Type = type, Color = color, End = end, Speed = speed, K = k, G = g,
                Life = life, Tail = tail, Iv = iv, Glitter = glitter, Flash = flash,
                Ring = ring, Rot = rot, X = rk.X, Y = rk.Y, Sz = sz, Sdx = (R() - 0.5) * 0.012 * ph,
            };
            // Random spin of the spiral so successive spherical bursts don't share a pattern.
            double jit = R() * 6.28;
            double cr = Math.Cos(rot), sr = Math.Sin(rot);
            for (int i = 0; i < n; i++)
            {
                double ex, ey;
                if (ring > 0)
                {
                    double th = (double)i / n * 6.2832;
                    double dx = Math.Cos(th), dy = Math.Sin(th) * ring;
                    // Points evenly spaced on a circle, squashed in Y by the ring factor and then
                    // rotated by rot, giving a tilted ellipse.
                    ex = dx * cr - dy * sr; ey = dx * sr + dy * cr;
                }
                else
                {
                    // Spherical spread: cosT steps evenly from near 1 to near −1, and the golden
                    // angle 2.39996 rad spaces the azimuths. Taking only x and y projects the
                    // sphere, so particles crowd toward the centre.
                    double cosT = 1 - 2 * (i + 0.5) / n;
                    double sinT = Math.Sqrt(1 - cosT * cosT), th = i * 2.39996 + jit;
                    ex = Math.Cos(th) * sinT; ey = Math.Sin(th) * sinT;
                }
                // Each particle's speed varies ±6%, and it inherits 15% of the rocket's sideways
                // speed.
                double s2 = speed * (0.94 + R() * 0.12);
                b.Ps.Add(new Particle
                {
                    X = rk.X, Y = rk.Y, Vx = ex * s2 + rk.Vx * 0.15, Vy = ey * s2,
                    D = life * (0.75 + R() * 0.35), Tw = R() * 6.28,
                    Pop = type == Kind.Crackle ? life * (0.35 + R() * 0.5) : 0,
                    H = { new Point(rk.X, rk.Y) },
                });
            }
            _bursts.Add(b);
        }

        // Peony adds a small white or gold core 55% of the time, and ring always adds one.
        // Secondary spawns may be skipped by the 12-particle minimum in Spawn; the default branch
        // covers Crackle.
        switch (rk.Type)
        {
            case Kind.Peony:
                Spawn(Kind.Peony, c, null, 110, 0.34 * sz * ph, 3.4, 0.05 * ph, 1.9 + R() * 0.4, 5, 0.03, R() < 0.3, true);
                if (R() < 0.55) Spawn(Kind.Peony, R() < 0.5 ? White : Gold, null, 36, 0.14 * sz * ph, 3.4, 0.05 * ph, 1.4, 4, 0.03, false, false);
                break;
            case Kind.Chrys:
                Spawn(Kind.Chrys, c, Gold, 96, 0.30 * sz * ph, 2.9, 0.055 * ph, 2.3 + R() * 0.4, 11, 0.03, true, true);
                break;
            case Kind.Willow:
                Spawn(Kind.Willow, Gold, new[] { 190, 90, 30 }, 72, 0.25 * sz * ph, 2.3, 0.070 * ph, 3.8 + R() * 0.8, 16, 0.05, true, true);
                break;
            case Kind.Ring:
                Spawn(Kind.Ring, c, null, 70, 0.30 * sz * ph, 3.3, 0.045 * ph, 1.8, 5, 0.03, false, true, ring: 0.3 + R() * 0.4, rot: R() * 6.28);
                Spawn(Kind.Peony, R() < 0.5 ? White : Gold, null, 30, 0.10 * sz * ph, 3.3, 0.045 * ph, 1.3, 4, 0.03, false, false);
                break;
            default:
                Spawn(Kind.Crackle, c, null, 50, 0.20 * sz * ph, 2.6, 0.045 * ph, 1.5, 4, 0.03, false, true);
                break;
        }
    }

    /// <summary>
    /// Advances schedules, rockets and bursts on the fireworks clock _fs, then recomputes the
    /// shared flash brightness and colour.
    /// </summary>
    private void StepFireworks(double dt)
    {
        double h = _h, fs = _fs;
        if (_nextLaunch < 0)
        {
            // First call: queues an opening salvo of 7 shells alternating sides about 0.35 s
            // apart, and holds regular launches until 3.2 s.
            for (int i = 0; i < 7; i++) _queue.Add((fs + 0.30 + i * 0.35 + R() * 0.15, i % 2 == 1));
            _nextLaunch = fs + 3.2;
            _nextFinale = fs + 18 + R() * 8;   // 第一次在 18–26 s 后，避开开场连续爆炸
        }
        if (fs >= _nextFinale)
        {
            // A finale queues 9–12 shells 0.24 s apart. _finaleUntil blocks regular launches until
            // 1 s after the last one, then adds a 2.5 s pause.
            int n = 9 + (int)Math.Floor(R() * 4);
            for (int i = 0; i < n; i++) _queue.Add((fs + i * 0.24 + R() * 0.1, i % 2 == 1));
            _finaleUntil = fs + n * 0.24 + 1;
            _nextLaunch = _finaleUntil + 2.5;
            _nextFinale = fs + 20 + R() * 10;   // 间隔 20–30 s
        }
        if (fs >= _nextLaunch && fs >= _finaleUntil)
        {
            // One regular rocket, plus a second 40% of the time; the next comes after 1–2.2 s
            // divided by Freq.
            Launch(null, false);
            if (R() < 0.4) Launch(null, false);
            _nextLaunch = fs + (1 + R() * 1.2) / Math.Max(0.1, Freq);
        }
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = _queue.Count - 1; i >= 0; i--)
            if (fs >= _queue[i].T) { var q = _queue[i]; _queue.RemoveAt(i); Launch(q.Left, true); }

        foreach (var rk in _rockets)
        {
            // Gravity is positive because Y grows downward; a rocket explodes once its upward
            // speed falls below 0.04·h per second, just before the apex.
            rk.Vy += rk.G * dt;
            rk.X += rk.Vx * dt; rk.Y += rk.Vy * dt;
            // Keeps the last 12 positions for the trail line.
            rk.Trail.Add(new Point(rk.X, rk.Y));
            while (rk.Trail.Count > 12) rk.Trail.RemoveAt(0);
            if (rk.Vy > -0.04 * h) { Explode(rk); rk.Done = true; }
        }
        // Removal is deferred because the list cannot change inside the foreach.
        _rockets.RemoveAll(r => r.Done);

        double flashSum = 0, colSum = 0, colG = 0, colB = 0;
        for (int bi = _bursts.Count - 1; bi >= 0; bi--)
        {
            var b = _bursts[bi];
            b.Age += dt;
            double age = b.Age, life = b.Life;
            // 空气阻力：速度每秒按 exp(-K·dt) 衰减（渐近终速）；K 越大衰减越快，越依赖重力落点
            double decay = Math.Exp(-b.K * dt);
            b.HT += dt;
            // History points are sampled every Iv seconds rather than every frame, so trail length
            // depends on time, not frame rate.
            bool ht = b.HT >= b.Iv;
            if (ht) b.HT = 0;
            foreach (var p in b.Ps)
            {
                if (p.Dead) continue;
                p.Vx *= decay; p.Vy = p.Vy * decay + b.G * dt;
                p.X += p.Vx * dt; p.Y += p.Vy * dt;
                if (ht)
                {
                    p.H.Add(new Point(p.X, p.Y));
                    double sp = Math.Sqrt(p.Vx * p.Vx + p.Vy * p.Vy);
                    // Speed sets trail length, capped by Tail. With h = 1000 and speed 100, willow
                    // gets 16.7 → 17, capped to 16, while the others get 100/20 = 5.
                    int len = b.Type == Kind.Willow
                        ? Math.Max(3, Math.Min(b.Tail, (int)Math.Round(sp / (0.006 * h))))
                        : Math.Max(1, Math.Min(b.Tail, (int)Math.Round(sp / (0.020 * h))));
                    while (p.H.Count > len) p.H.RemoveAt(0);
                }
                if (age > p.D) p.Dead = true;
                else if (b.Type == Kind.Crackle && age > p.Pop)
                {
                    // Crackle particles die early at their Pop age and leave a Pop in their place.
                    p.Dead = true;
                    b.Pops.Add(new Pop { X = p.X, Y = p.Y });
                }
            }
            foreach (var po in b.Pops) po.T += dt;
            b.Pops.RemoveAll(po => po.T >= 0.1);
            if (b.Flash)
            {
                // Flash weight starts at 1.02 at age 0, decays fast, and keeps a small linear tail
                // until Life.
                double f = Math.Exp(-age * 2.4) * 0.9 + 0.12 * Math.Max(0, 1 - age / life);
                flashSum += f;
                colSum += b.Color[0] * f; colG += b.Color[1] * f; colB += b.Color[2] * f;
            }
        }
        // The 4.4 s floor keeps a burst alive until its smoke glow has faded (0.4 s rise + 4 s
        // fall); pending pops also hold it.
        _bursts.RemoveAll(b => b.Age >= Math.Max(b.Life * 1.15, 4.4) && b.Pops.Count == 0);

        // 烟花照亮天气整体；闪光亮度封顶 1，颜色按亮度加权平均
        _flashI = Math.Min(1, flashSum);
        // With no flashing burst the brightness drops to 0 and the colour keeps its last value.
        if (flashSum > 0)
        {
            _flashC[0] = colSum / flashSum; _flashC[1] = colG / flashSum; _flashC[2] = colB / flashSum;
        }
    }

    // ===================== draw =====================
    public void Draw(NewYearPart part, DrawingContext dc)
    {
        // Boat and pier draw in design coordinates and need no size; the other parts return on a
        // tiny canvas and rebuild static brushes first, so the `!` fills are set.
        switch (part)
        {
            case NewYearPart.Boat: DrawBoat(dc); break;
            case NewYearPart.Pier: DrawPier(dc); break;
            default:
                if (_w < 10 || _h < 10) return;
                EnsureSized();
                switch (part)
                {
                    case NewYearPart.Sky:
                        DrawSky(dc);  DrawClouds(dc); DrawFireworks(dc);
                        break;
                    case NewYearPart.Sea:
                        // The back wave is filled down to 0.71·h and reflections are painted over
                        // it.
                        DrawWave(dc, 0, 0.710 * _h, _backFill!, (150, 170, 232), 0.30);
                        DrawReflection(dc);
                        break;
                    case NewYearPart.Front: DrawWave(dc, 1, 0.75 * _h, _frontFill!, (130, 152, 222), 0.35); break;
                }
                break;
        }
    }

    /// <summary>
    /// Star size scales with height, never below 0.6, and stars are placed within the sky above the
    /// horizon.
    /// </summary>
    private void DrawSky(DrawingContext dc)
    {
        double w = _w, h = _h;
        double hz = 0.671 * h, st = _s;
        double s = Math.Max(0.6, h / 900);
        dc.DrawRectangle(_skyFill, null, new Rect(0, 0, w, hz));
        // 星星
        int fillCount = Math.Min(StarCount, _stars.Count);
        for (int i = 0; i < fillCount; i++)
        {
            var p = _stars[i];
            // Alpha runs from 35% to 100% of the star's base alpha; squaring tw keeps stars dim
            // for longer than bright.
            double tw = 0.5 + 0.5 * Math.Sin(st * p.F + p.P);
            double rr = p.R * s;
            dc.DrawRectangle(Solid(255, 246, 232, p.A * (0.35 + 0.65 * tw * tw)),
                null, new Rect(p.X * w - rr / 2, p.Y * hz - rr / 2, rr, rr));
        }
    }

    private void DrawClouds(DrawingContext dc)
    {
        double w = _w, h = _h;
        double st = _s;
        foreach (var c in _clouds)
        {
            foreach (var cl in c.Clusters)
            {
                // Clusters get sprites only after EnsureSized; until then they are skipped.
                if (cl.Sprite == null) continue;
                // 云团水平摆动
                double du = cl.Du + cl.DxAmp * Math.Sin(st * cl.F + cl.Ph);
                // Subtracts the blur padding so the puff area, not the sprite edge, sits at the
                // cloud position. Clusters fully outside the canvas are culled.
                double left = (c.X + du) * w - cl.Pad;
                if (left > w || left + cl.SpriteW < 0) continue;
                // 透明度：0.26 ± 0.08 缓慢起伏，烟花闪光时略提亮
                double a = Math.Clamp(0.26 + 0.08 * Math.Sin(st * cl.Af + cl.APh) + _flashI * 0.12, 0, 1);
                // Offsetting by BaseY puts the puffs' base line on the cloud's Base height.
                Selmelin.Learning.Scenes.Engine.SceneSprite.Draw(dc, cl.Sprite, a,
                    new Rect(left, c.Base * h - cl.BaseY, cl.SpriteW, cl.SpriteH));
            }
        }
    }

    /// <summary>将云团的各个云朵画好并高斯模糊，离线渲染成 sprite。</summary>
    private void RenderCloud(Cluster cl)
    {
        // Example h = 1000, H = 0.02: r = 20, sprite height 28, pad 10, base line at 10 + 23.8 =
        // 33.8, and blur radius 3.6.
        double gh = _h;
        double r = cl.H * gh;
        double spriteW = Math.Ceiling(cl.W * _w), spriteH = Math.Ceiling(r * 1.4);
        double pad = Math.Ceiling(r * 0.5), visW = spriteW + pad * 2, visH = spriteH + pad * 2;
        double by = pad + spriteH * 0.85;       // 云块底部（visY = top + baseY）
        var v = new DrawingVisual();
        using (var d = v.RenderOpen())
        {
            // A unit radial brush stretches to each square, so every puff is a soft disc.
            var brush = RGradUnit(
                ((96, 98, 150), 0.9, 0.0), ((80, 84, 136), 0.6, 0.55), ((80, 84, 136), 0.0, 1.0));
            foreach (var p in cl.Puffs)
            {
                double cx = pad + p.U * spriteW;
                // Puffs rise with their V and radius and spread 1.4·R·r around that centre.
                double cy = by - p.V * r * 0.35 - p.R * r * 0.12;
                double rad = p.R * r * 1.4;
                d.DrawRectangle(brush, null, new Rect(cx - rad, cy - rad, rad * 2, rad * 2));
            }
        }
        // The blur belongs to the visual, and Snap wraps it so the effect is included in the
        // bitmap.
        v.Effect = new BlurEffect { Radius = Math.Max(1, r * 0.06) * 3, KernelType = KernelType.Gaussian };
        cl.Sprite = Snap(v, visW, visH);
        cl.Pad = pad; cl.BaseY = by; cl.SpriteW = visW; cl.SpriteH = visH;
    }

    /// <summary>
    /// Clips to the sky above the horizon. Smoke is drawn first, then rockets and burst streaks,
    /// then pops; the final Pop closes the clip.
    /// </summary>
    private void DrawFireworks(DrawingContext dc)
    {
        double w = _w, h = _h;
        double hz = 0.671 * h;
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, hz)));
        // 烟花炸开后缓慢飘散的烟雾光晕
        foreach (var b in _bursts)
        {
            if (!b.Flash) continue;
            // Smoke fades in over 0.4 s and then out over 4 s.
            double a = b.Age < 0.4 ? b.Age / 0.4 : Math.Max(0, 1 - (b.Age - 0.4) / 4);
            if (a <= 0) continue;
            // Smoke grows by 12% of its size per second and drifts sideways and slightly down.
            double szb = 0.13 * b.Sz * h * (0.9 + b.Age * 0.12);
            DrawGlow(dc, SmokeGlow, a * 0.12, b.X + b.Sdx * b.Age, b.Y + 0.006 * h * b.Age, szb, szb);
        }
        foreach (var rk in _rockets)
        {
            if (rk.Trail.Count >= 2)
                dc.DrawGeometry(null, RoundPen(Fixed(255, 210, 150, 0.35 + R() * 0.3), Math.Max(1, h * 0.0018)), Line(rk.Trail));
            double hs = Math.Max(1, h * 0.0024);
            // 火箭头亮点
            dc.DrawEllipse(Solid(255, 238, 205, 0.95), null, new Point(rk.X, rk.Y), hs, hs);
        }
        double rad = Math.Max(1, h * 0.0021);
        foreach (var b in _bursts)
        {
            double age = b.Age, life = b.Life;
            // 炸开瞬间的闪光团（0.7 s 内迅速消退）
            if (b.Flash && age < 0.7)
            {
                // The gradient is mapped in absolute canvas coordinates so it is centred on the
                // burst; the white core fades at e^(−9·age).
                double el = 0.36 * b.Sz * h;
                var cb = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(b.X, b.Y), GradientOrigin = new Point(b.X, b.Y), RadiusX = el, RadiusY = el };
                cb.GradientStops.Add(new GradientStop(Rgba((255, 250, 235), 0.55 * Math.Exp(-age * 9)), 0));
                cb.GradientStops.Add(new GradientStop(Rgba((b.Color[0], b.Color[1], b.Color[2]), 0.32 * Math.Exp(-age * 5)), 0.15));
                cb.GradientStops.Add(new GradientStop(Rgba((b.Color[0], b.Color[1], b.Color[2]), 0), 1));
                cb.Freeze();
                dc.DrawRectangle(cb, null, new Rect(b.X - el, b.Y - el, el * 2, el * 2));
            }
            // Stays fully opaque until about 0.41·life (1.6·x = 1 at x = 0.625) and reaches zero
            // at 1.1·life.
            double a = Math.Clamp(1.6 * (1 - age / (life * 1.1)), 0, 1);
            if (a > 0)
            {
                double u = Math.Min(1, age / life);
                // Colour moves from Color to End, or to a 75/70/70% darker copy, as u goes 0→1.
                // For the first 0.25 s it is blended toward near-white 250; at age 0 all channels
                // are 250.
                int[] c0 = b.Color, c1 = b.End ?? new[] { (int)(c0[0] * 0.75), (int)(c0[1] * 0.7), (int)(c0[2] * 0.7) };
                double wh = Math.Max(0, 1 - age / 0.25);
                int Ch(int bv) { double v = c0[bv] + (c1[bv] - c0[bv]) * u; return (int)Math.Round(v + (250 - v) * wh); }
                (int r, int g, int bl) col = (Ch(0), Ch(1), Ch(2));
                // Skipping is random every frame, so late peonies shimmer as they thin.
                bool shrink = b.Type == Kind.Peony && age > life * 0.65;   // 牡丹末段随机略去部分粒子
                var seg = new StreamGeometry();
                var tail = new StreamGeometry();
                var dots = new StreamGeometry();
                double visMin = Math.Max(1.3, rad * 1.1), slowV = 0.03 * h;
                using (var g = seg.Open())
                using (var tg = tail.Open())
                using (var g2 = dots.Open())
                {
                    foreach (var p in b.Ps)
                    {
                        if (p.Dead) continue;
                        if (shrink && R() < 0.25) continue;
                        int n = p.H.Count;
                        // Slow non-willow particles without history are drawn as square dots
                        // rather than lines.
                        if (b.Type != Kind.Willow && n <= 1 && Math.Sqrt(p.Vx * p.Vx + p.Vy * p.Vy) < slowV)
                            Square(g2, p.X, p.Y, visMin);
                        else
                        {
                            // seg holds the history polyline; the tail is the single hop from the
                            // newest history point to the current position. H is seeded at spawn,
                            // so n is at least 1.
                            if (n >= 2) { g.BeginFigure(p.H[0], false, false); g.PolyLineTo(p.H.GetRange(1, n - 1), true, true); }
                            tg.BeginFigure(p.H[n - 1], false, false);   // 最后一个历史点到当前位置
                            tg.LineTo(new Point(p.X, p.Y), true, true);
                        }
                    }
                }
                seg.Freeze();
                tail.Freeze();
                dots.Freeze();
                // 柳条的尾迹更细
                double comet = b.Type == Kind.Willow ? rad * 0.8 : rad;

                // 粗而淡的光晕、淡的尾迹、亮的头段、慢速粒子方点
                dc.DrawGeometry(null, RoundPen(Fixed(col.r, col.g, col.bl, a * 0.14), rad * 3.4), tail);
                // Layers: a wide faint halo of the tail, the dim history, the bright tail head,
                // then the square dots.
                dc.DrawGeometry(null, RoundPen(Fixed(col.r, col.g, col.bl, a * 0.38), comet * 0.8), seg);
                dc.DrawGeometry(null, RoundPen(Fixed(col.r, col.g, col.bl, a), comet), tail);
                dc.DrawGeometry(Fixed(col.r, col.g, col.bl, a), null, dots);

                // Glitter starts after 35% of the life; sin > 0.55 holds about 31% of the time, so
                // each particle sparkles in short random-phase bursts.
                if (b.Glitter && age > life * 0.35)
                {
                    var gs = new StreamGeometry();
                    double m = Math.Max(1.2, h * 0.0024);
                    // Uses the fireworks clock so glitter phase follows simulation time.
                    using (var g3 = gs.Open())
                        foreach (var p in b.Ps)
                            if (!p.Dead && Math.Sin(_fs * 28 + p.Tw * 7) > 0.55) Square(g3, p.X, p.Y, m);
                    gs.Freeze();
                    dc.DrawGeometry(Fixed(255, 248, 225, Math.Min(1, a * 1.3)), null, gs);
                }
            }
            if (b.Pops.Count > 0)
            {
                var br = Solid(255, 246, 222, 0.95);
                foreach (var po in b.Pops)
                    if (po.T < 0.1)
                    {
                        // Pop radius shrinks from 0.0035·h + 0.8 down to 0.8 px over 0.1 s.
                        double rr = h * 0.0035 * (1 - po.T / 0.1) + 0.8;
                        dc.DrawEllipse(br, null, new Point(po.X, po.Y), rr, rr);
                    }
            }
        }
        dc.Pop();
    }

    /// <summary>
    /// Samples Surf every max(4, w/240) px to one step past the right edge, for example every 8 px
    /// at w = 1920. It fills the closed shape down to bottom, strokes the crest, and adds a
    /// flash-tinted crest when brightness exceeds 0.02.
    /// </summary>
    private void DrawWave(DrawingContext dc, int layer, double bottom, Brush fill, (int, int, int) crest, double crestA)
    {
        double w = _w, h = _h;
        double step = Math.Max(4, w / 240);
        var pts = new List<Point>();
        for (double x = 0; x <= w + step; x += step) pts.Add(new Point(x, Surf(x, layer)));
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(pts[0], true, true);
            c.PolyLineTo(pts.Skip(1).ToList(), false, false);
            c.LineTo(new Point(w + step, bottom), false, false);
            c.LineTo(new Point(0, bottom), false, false);
        }
        g.Freeze();
        dc.DrawGeometry(fill, null, g);
        var geo = Line(pts);
        dc.DrawGeometry(null, new Pen(Solid(crest.Item1, crest.Item2, crest.Item3, crestA), Math.Max(0.8, h / 1000)), geo);
        double fi = _flashI * 1.0;   // 烟花闪光提亮浪峰
        if (fi > 0.02)
            dc.DrawGeometry(null, new Pen(Fixed((int)Math.Round(_flashC[0]), (int)Math.Round(_flashC[1]), (int)Math.Round(_flashC[2]),
                Math.Min(0.8, fi * 0.55)), Math.Max(1.4, h / 560)), geo);
    }

    /// <summary>烟花在海面的倒影：海平线处的柔光，加上向下逐行摆动、渐淡的光斑。</summary>
    private void DrawReflection(DrawingContext dc)
    {
        // uid counts every burst, flashing or not, so each burst's shimmer phase depends on its
        // position in the list.
        double w = _w, h = _h, s = _s;
        double hz = 0.671 * h, bottom = 0.8 * h;
        double step = Math.Max(2, h * 0.0045);
        int uid = 0;
        foreach (var b in _bursts)
        {
            uid++;
            if (!b.Flash) continue;   // 只倒映带闪光的烟花
            // Reflection weight follows the burst's flash curve with a slower 2.2 decay.
            double k = (Math.Exp(-b.Age * 2.2) + 0.2 * Math.Max(0, 1 - b.Age / b.Life)) * 1.0;
            // 倒影已几乎不可见时跳过
            if (k < 0.02) continue;
            // 海平线处的柔光
            var c = (b.Color[0], b.Color[1], b.Color[2]);
            // A flattened soft glow just below the horizon, 0.4·h wide and 22% as tall.
            dc.DrawEllipse(RGradUnit(((c.Item1, c.Item2, c.Item3), Math.Min(0.50, 0.22 * k), 0.0), ((c.Item1, c.Item2, c.Item3), 0.0, 1.0)),
                null, new Point(b.X, hz + h * 0.025), 0.40 * h, 0.40 * h * 0.22);
            int i = 0;
            // Rows step 1.8·step apart from the horizon to 0.8·h; e.g. h = 1000 gives step 4.5 and
            // about 16 rows. Deeper rows get wider, sway more and fade by (1 − u).
            for (double gy = hz + step; gy < bottom; gy += step * 1.8, i++)
            {
                double u = (gy - hz) / (bottom - hz);
                double a = Math.Sin(s * 2.1 + i * 1.73 + uid) * 0.5 + 0.5;
                double b2 = Math.Sin(s * 3.3 - i * 2.41 + uid * 2) * 0.5 + 0.5;
                double wd = w * (0.02 + u * 0.05) * b.Sz * (0.35 + a * 0.9);
                double cx = b.X + Math.Sin(s * 0.8 + i * 0.9) * w * 0.006 * (1 + u * 3);
                double alp = Math.Min(0.85, (1 - u) * (0.20 + 0.5 * b2) * k);
                dc.DrawEllipse(Solid(c.Item1, c.Item2, c.Item3, alp), null, new Point(cx, gy), wd / 2, step * 0.45);
            }
        }
    }

    /// <summary>
    /// Each rope is a quadratic Bezier from the mast top to a hull point, sagging about 25.5 units
    /// at the middle. 13 bulbs sit at t = 0.06–0.96; the second rope shifts colours by 2 and blinks
    /// out of phase.
    /// </summary>
    private void DrawBoat(DrawingContext dc)
    {
        double ps = _ps;   // 彩灯闪烁时钟
        var pole = new Pen(Solid(18, 14, 30, 0.85), Math.Max(0.7, BoatLen(0.0009)));
        pole.Freeze();
        var bulbs = new List<(double X, double Y, int CI, double Blink)>();
        var hull = new[] { HullL, HullR };
        for (int i = 0; i < 2; i++)
        {
            var B = hull[i];
            var rope = new StreamGeometry();
            var A = new Point(MastX, LightTopY);
            var C = new Point((A.X + B.X) / 2, (A.Y + B.Y) / 2 + BoatLen(0.025));
            using (var g = rope.Open()) { g.BeginFigure(A, false, false); g.QuadraticBezierTo(C, B, true, false); }
            rope.Freeze();
            dc.DrawGeometry(null, pole, rope);
            const int steps = 13;
            for (int k = 0; k < steps; k++)
            {
                double t = 0.06 + (double)k / (steps - 1) * 0.9, u = 1 - t;
                bulbs.Add((
                    u * u * A.X + 2 * u * t * C.X + t * t * B.X,
                    u * u * A.Y + 2 * u * t * C.Y + t * t * B.Y,
                    (k + i * 2) % 5,
                    0.5 + 0.5 * Math.Sin(ps * 2.4 + k * 1.9 + i * 2.7)));
            }
        }
        // Glow radius ≈ 13.3 and bulb radius ≈ 2.2 boat-local units. All glows are drawn before
        // any bulb, so no glow covers a neighbouring bulb.
        double rG = BoatLen(0.0130), szb = Math.Max(1, BoatLen(0.0022));       // 光晕半径 / 灯泡半径
        // 每盏灯的光晕：透明度 0.25–0.75 随相位闪烁
        foreach (var v in bulbs)
            DrawGlow(dc, v.CI, 0.25 + 0.5 * v.Blink, v.X, v.Y, rG, rG);
        // 灯泡本体：比光晕色更亮，透明度 0.55–1
        foreach (var v in bulbs)
        {
            // Bulbs use their glow colour lifted by 40 per channel, capped at 255.
            var cc = BulbRgb[v.CI];
            dc.DrawEllipse(Solid(Math.Min(255, cc[0] + 40), Math.Min(255, cc[1] + 40), Math.Min(255, cc[2] + 40),
                0.55 + 0.45 * v.Blink), null, new Point(v.X, v.Y), szb, szb);
        }
    }

    // 码头灯笼：暖光光晕、水面倒影光斑、深色灯框与顶盖、随摆动明暗变化的灯芯
    private void DrawPier(DrawingContext dc)
    {
        // Lantern height ≈ 19.5 and width ≈ 11.9 in design units, hung about 33.7 below the
        // origin. Sway runs 0.64–1.0 and drives glow, reflection and wick brightness; the wick's
        // green channel rises with sway.
        double ps = _ps;
        double w = DesignW, h = DesignH;   // 设计坐标
        double fh = h * 0.018;             // 灯笼高
        double fw = h * 0.011;             // 灯笼宽
        for (int i = 0; i < LanternX.Length; i++)
        {
            double x = LanternX[i] * w;
            double yoff = DeckTop - fh / 2 - 1.5;
            double sway = 0.82 + 0.1 * Math.Sin(ps * 7.3 + i * 2) + 0.08 * Math.Sin(ps * 13.1 + i);
            int glowY = LampGlow;   // 灯笼暖光
            double gd = 0.05 * h;
            DrawGlow(dc, glowY, 0.5 * sway, x + 0, yoff + 0, gd, gd);
            // Four reflection streaks stacked 0.012·h apart below the pier, each wider and fainter
            // than the last. The first sits at 0.692·1085.6 − 643.7 ≈ 107.5.
            for (int gi = 0; gi < 4; gi++)
            {
                double gdx = w * 0.005 * (1 + gi * 0.5) * (0.7 + 0.3 * Math.Sin(ps * 2 + gi + i));
                dc.DrawEllipse(Solid(255, 180, 100, (0.32 - gi * 0.06) * sway),
                    null,
                    new Point(x + Math.Sin(ps * 1.3 + gi) * w * 0.002, h * (0.692 + gi * 0.012) - PierY0),
                    gdx, h * 0.0022);
            }
            // 灯框与顶盖
            var frame = Hex(0x231A2A);
            // The frame is a dark rectangle 1.5 larger than the wick on each side, topped by a
            // triangular cap.
            dc.DrawRectangle(frame, null, new Rect(x - fw / 2 - 1.5, yoff - fh / 2 - 1.5, fw + 3, fh + 3));
            dc.DrawGeometry(frame, null, Poly(new[] {
                new Point(x - fw * 0.75, yoff - fh / 2 - 1), new Point(x + fw * 0.75, yoff - fh / 2 - 1),
                new Point(x, yoff - fh / 2 - fh * 0.45) }));
            // 灯芯
            dc.DrawRectangle(Fixed(255, (int)Math.Round(196 + 30 * (sway - 0.82)), 120, Math.Clamp(0.85 + 0.15 * (sway - 0.8) * 5, 0, 1)), null,
                new Rect(x - fw / 2, yoff - fh / 2, fw, fh));
        }
    }

    private void EnsureSized()
    {
        // 天空/海面渐变与云 sprite 只在画布尺寸变化时重建。
        string key = $"{_w:0}x{_h:0}";
        // The key rounds to whole pixels, so sub-pixel size changes reuse the cached brushes; Tick
        // also nulls it on resize.
        if (_key == key) return;
        // Gradients use absolute mapping tied to this height, which is why they must be rebuilt
        // when the size changes.
        double gh = _h, hz = 0.671 * gh;
        _skyFill = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, 0), EndPoint = new Point(0, hz) };
        var sk = (LinearGradientBrush)_skyFill;
        sk.GradientStops.Add(new GradientStop(Color.FromRgb(0x06, 0x0a, 0x22), 0));
        sk.GradientStops.Add(new GradientStop(Color.FromRgb(0x10, 0x18, 0x42), 0.45));
        sk.GradientStops.Add(new GradientStop(Color.FromRgb(0x26, 0x1f, 0x54), 0.80));
        sk.GradientStops.Add(new GradientStop(Color.FromRgb(0x46, 0x33, 0x6c), 1.0));
        sk.Freeze();
        _backFill = VGrad(0.672 * gh, 0.710 * gh,
            ((0x22, 0x36, 0x76), 0.55, 0), ((0x22, 0x36, 0x76), 0, 1));
        _frontFill = VGrad(0.68 * gh, 0.75 * gh,
            ((12, 20, 58), 0.6, 0), ((12, 20, 58), 0.0, 1.0));
        // Every cluster sprite is re-rendered at the new pixel size.
        foreach (var c in _clouds)
            foreach (var cl in c.Clusters) RenderCloud(cl);
        _key = key;
    }

    // ===================== 小工具 =====================
    private void DrawGlow(DrawingContext dc, int kind, double a, double cx, double cy, double rx, double ry)
    {
        // 透明度量化为 40 级，每级缓存一支径向渐变画刷
        int ai = (int)Math.Clamp(Math.Round(a * 40), 0, 40);
        // Transparent or near-zero-size glows are skipped; the key stays unique because ai never
        // exceeds 40.
        if (ai == 0 || rx < 0.05 || ry < 0.05) return;
        int key = kind * 100 + ai;
        if (!_glows.TryGetValue(key, out var b))
        {
            double sc = ai / 40.0;
            var rg = new RadialGradientBrush();
            foreach (var (c, o, off) in GlowSpec[kind]) rg.GradientStops.Add(new GradientStop(Rgba(c, sc * o), off));
            rg.Freeze();
            _glows[key] = b = rg;
        }
        dc.DrawEllipse(b, null, new Point(cx, cy), rx, ry);
    }

    /// <summary>方点（TL→TR→BR→BL 闭合）。</summary>
    private static void Square(StreamGeometryContext g, double x, double y, double d)
    {
        // Filled and closed; the last edge back to the first corner is implied.
        g.BeginFigure(new Point(x - d / 2, y - d / 2), true, true);
        g.PolyLineTo(new[] { new Point(x + d / 2, y - d / 2), new Point(x + d / 2, y + d / 2), new Point(x - d / 2, y + d / 2) }, false, false);
    }

    /// <summary>折线 → 冻结的 Geometry。</summary>
    private static Geometry Line(IList<Point> pts)
    {
        // Needs at least one point; the shown callers pass wave samples or trails of two or more.
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(pts[0], false, false);
            c.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Absolute vertical gradient between two pixel Y values, frozen for reuse.
    /// </summary>
    private static Brush VGrad(double top, double bottom, params ((int, int, int) c, double a, double o)[] st)
    {
        var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, top), EndPoint = new Point(0, bottom) };
        foreach (var (c, a, o) in st) b.GradientStops.Add(new GradientStop(Rgba(c, a), o));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Relative radial brush that fills whatever shape it paints, frozen for reuse.
    /// </summary>
    private static Brush RGradUnit(params ((int, int, int) c, double a, double o)[] st)
    {
        var b = new RadialGradientBrush();
        foreach (var (c, a, o) in st) b.GradientStops.Add(new GradientStop(Rgba(c, a), o));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Renders at 96 DPI, so one pixel equals one device-independent unit; sizes are rounded up and
    /// at least 1.
    /// </summary>
    private static BitmapSource Snap(Visual v, double w, double h)
    {
        var host = new ContainerVisual();   // 包一层，使 Effect 参与渲染
        host.Children.Add(v);
        var target = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
        target.Render(host);
        target.Freeze();
        return target;
    }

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

    /// <summary>
    /// Round caps and joins keep short trail segments looking like soft streaks.
    /// </summary>
    private static Pen RoundPen(Brush b, double w)
    {
        var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        p.Freeze();
        return p;
    }

    // 可复用的画刷（key = r,g,b 与 64 级量化的 α）
    private SolidColorBrush Solid(int r, int g, int b, double a)
    {
        // Alpha is quantized to 65 levels (0–64). The key packs 8-bit R, G, B above the level in
        // the low byte, so each combination maps to one shared frozen brush.
        int ai = (int)Math.Clamp(Math.Round(a * 64), 0, 64);
        long key = ((long)(r & 0xff) << 24) | ((long)(g & 0xff) << 16) | ((long)(b & 0xff) << 8) | (uint)ai;
        if (_solids.TryGetValue(key, out var bb)) return bb;
        return _solids[key] = Fixed(r, g, b, ai / 64.0);
    }

    // 0xRRGGBB → 不透明的可复用画刷
    private SolidColorBrush Hex(int rgb) => Solid((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff, 1.0);

    /// <summary>
    /// Clamps every channel and the alpha into byte range before building the colour.
    /// </summary>
    private static Color Rgba((int, int, int) c, double a)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)Math.Clamp(c.Item1, 0, 255), (byte)Math.Clamp(c.Item2, 0, 255), (byte)Math.Clamp(c.Item3, 0, 255));

    /// <summary>
    /// Makes a new frozen brush on every call, with no caching; it is used for colours that change
    /// continuously.
    /// </summary>
    private static SolidColorBrush Fixed(int r, int g, int b, double a)
    {
        var bb = new SolidColorBrush(Rgba((r, g, b), a));
        bb.Freeze();
        return bb;
    }
}

/*
 * Animates and paints a layered summer seaside scene with WPF drawing primitives, keeping all
 * motion in normalized or pixel state on one instance. Tick takes a caller timestamp and canvas
 * size, advances scene time `_s` and moves glints, fish, splash drops, ripple rings and the gull
 * flock; until Tick has seen a size of at least 10×10, Draw paints nothing. Draw first builds the
 * size-independent resources once (spark sprite, caustic tile, gull cells), then rebuilds the sky,
 * sun path, coral bitmaps and gradient brushes whenever the rounded size changes, then paints one
 * of four layers. Rebuilding the sky also refills the palm list that the sky layer animates every
 * frame. DrawPier works in fixed design coordinates and reads none of the tick state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Summer;

/// <summary>여름 장면 — 하늘(해·구름)·섬과 흔들리는 야자, 물결 두 겹·윤슬·가끔 뛰어오르는 돌고래,
/// 물속(빛무늬·산호·물고기), 지나가는 갈매기 떼, 부두 소품(구명 튜브·수박·꽃).</summary>
public sealed class SummerWeather
{
    /// <summary>
    /// Besides scaling sun brightness in RenderSky and peak glint alpha, this value is also the big
    /// island's centre, the easing rate of the flock's vertical speed and the alpha of the front
    /// wave's crest line.
    /// </summary>
    private const double SunK = 0.8;
    private const double CloudSize = 1.0; // 구름 크기 배율
    private const double DolphinEvery = 30.0; // 돌고래 점프 주기(초)
    private const double Waves = 0.7; // 파도 세기
    /// <summary>
    /// Horizon y as a fraction of height: at a height of 1000 the horizon sits at y 671, and the
    /// sky bitmap covers 0 to 674.
    /// </summary>
    private const double Hz = 0.671; // 지평선 높이 비율
    private const double SunX = 0.85; // 해 가로 위치
    private const double SunY = 0.15; // 해 세로 위치
    /// <summary>
    /// Design space used only by DrawPier, e.g. the deck line DesignH * 0.6345 − PierShift comes to
    /// about 45.1 design units.
    /// </summary>
    private const double DesignW = 1920, DesignH = 1085.6; // 부두 디자인 크기
    private const double PierShift = 643.7; // 부두를 수면 위로 끌어올리는 양
    /// <summary>
    /// DrawGull shifts each of these 12 × 5 cells separately, which is how the wings bend without
    /// any mesh.
    /// </summary>
    private const int GullNx = 12, GullNy = 5; // 갈매기 그림 칸 수(가로·세로)
    /// <summary>
    /// Each island is (centre x, width, height, palms) in screen fractions. The first uses SunK
    /// (0.8) as its centre and SunY (0.15) as its width; DrawIsland treats any width above 0.1 as
    /// big. A palm tuple is (u along the island width, height as a fraction of screen height, lean,
    /// sway phase).
    /// </summary>
    private static readonly Island[] Islands =
    {
        // 큰 섬(야자 4그루)과 작은 섬(야자 2그루)
        new(SunK, SunY, 0.045, new (double, double, double, double)[] { (0.10, 0.052, -0.35, 0.0), (0.26, 0.066, -0.14, 1.7), (0.72, 0.060, 0.16, 3.1), (0.90, 0.048, 0.38, 4.6) }),
        new(0.245, 0.036, 0.011, new (double, double, double, double)[] { (0.36, 0.022, -0.18, 2.2), (0.64, 0.017, 0.24, 5.1) }),
    };

    // 구름: (가로 위치, 폭 비율, 높이 비율, 시드)
    private static readonly (double, double, double, int)[] Cumulus = { (0.20, 0.30, 0.17, 11), (0.85, 0.30, 0.19, 23) };

    /// <summary>
    /// Unseeded, so glint placement, fish phases, flock height and splashes differ per instance;
    /// the static art uses the seeded Rng instead so it redraws identically after a resize.
    /// </summary>
    private readonly Random _r = new();
    /// <summary>
    /// _t0 and _last start at −1 as a "no tick yet" marker; the first valid Tick sets _t0 and uses
    /// a dt of zero.
    /// </summary>
    private double _s, _t0 = -1, _last = -1; // 장면 경과 시간·시작 시각·마지막 틱
    private double _w, _h;

    private readonly List<Glint> _glints = new();
    private readonly List<Fish> _fish = new();
    private readonly List<Gull> _gulls = new();
    private readonly List<Palm> _palms = new();
    /// <summary>
    /// Flock position is in screen fractions (x of width, y of height) and _flockVy is in height
    /// fractions per second.
    /// </summary>
    private double _flockX, _flockY, _flockVy;
    private readonly List<Splash> _splash = new();
    private readonly List<Ring> _rings = new();
    /// <summary>
    /// _dolNext is the scene time of the next jump (first at 6 s); _dolStart is −1 while no jump is
    /// running. The four flags are per dolphin k: index 2k marks its entry splash and 2k+1 its
    /// landing splash.
    /// </summary>
    private double _dolNext = 6.0, _dolStart = -1;
    private readonly bool[] _dolFlag = new bool[4];
    private BitmapSource? _sparkSp; // 반짝임 스프라이트 64px
    private BitmapSource? _causTile; // 물속 빛무늬 타일(160px)
    private BitmapSource? _bg; // 정적 하늘(섬·야자 바탕 포함)
    private BitmapSource? _sunPath; // 바다 위 햇빛 길
    private BitmapSource? _coral; // 산호 띠
    private double _sunPathH;
    /// <summary>
    /// Stays null if the gull image fails to load, and DrawGulls then draws nothing.
    /// </summary>
    private CroppedBitmap?[,]? _gullCells; // 갈매기 그림을 12×5 칸으로 잘라 둔 조각
    /// <summary>
    /// Default only; EnsureStatic overwrites it with the loaded image's pixel height divided by its
    /// width.
    /// </summary>
    private double _gullAspect = 0.38125; // 갈매기 그림 높이/폭
    private bool _staticReady;
    /// <summary>
    /// Holds the last built "WxH" key; Tick nulls it on a size change so EnsureSized rebuilds.
    /// </summary>
    private string? _sizeKey;
    /// <summary>
    /// Declared non-null with null!; EnsureSized always assigns them before any Draw path reads
    /// them.
    /// </summary>
    private Brush _mistBand = null!, _backFill = null!, _frontFill = null!, _causMask = null!; // 캐시된 그라데이션 브러시
    /// <summary>
    /// The key packs r, g and b above a low byte holding alpha quantized to 0–64, so at most 65
    /// brushes exist per colour.
    /// </summary>
    private readonly Dictionary<long, SolidColorBrush> _solids = new(); // 알파 64단계로 공유하는 고정 브러시
    // ------------------------------------------------------------------
    // 변하지 않는 색은 한 번 고정해 공유한다
    private static readonly SolidColorBrush Trunk = Fixed((164, 101, 47), 1), Coconut = Fixed((201, 119, 47), 1);
    private static readonly SolidColorBrush FrondDarkLit = Fixed((47, 148, 54), 1), FrondDarkShade = Fixed((35, 119, 45), 1);
    private static readonly SolidColorBrush FrondLit = Fixed((134, 210, 74), 1), FrondShade = Fixed((79, 168, 58), 1), FrondRib = Fixed((39, 112, 43), 1);
    private static readonly SolidColorBrush TrunkLight = Fixed((255, 205, 140), 0.6), TrunkRing = Fixed((85, 45, 18), 0.55);
    /// <summary>
    /// Frond directions in radians with y pointing down: angles between −π and 0 point upward, so
    /// most fronds rise before droop bends them down.
    /// </summary>
    private static readonly double[] FrondAngles = { -3.4, -2.85, -2.3, -1.8, -1.3, -0.8, -0.25, 0.25 };
    /// <summary>
    /// Built without a centre or radius, so the gradient stretches over whatever ellipse it fills,
    /// here each island's glow under the waterline.
    /// </summary>
    private static readonly Brush IslandGlow = RGradUnit(((150, 255, 228), 0.95, 0), ((90, 238, 214), 0.6, 0.45), ((60, 212, 210), 0, 1));
    // 돌고래
    private static readonly Geometry DolphinBody = Frozen(Geometry.Parse("M0.5,0.030 Q0.430,-0.015 0.360,-0.050 C0.300,-0.130 0.100,-0.140 0.000,-0.120 Q-0.050,-0.200 -0.140,-0.250 Q-0.110,-0.170 -0.120,-0.100 C-0.250,-0.070 -0.360,-0.030 -0.420,-0.010 L-0.510,-0.100 Q-0.520,-0.030 -0.470,0.000 Q-0.520,0.040 -0.50,0.100 L-0.410,0.020 C-0.300,0.050 -0.100,0.100 0.100,0.085 C0.250,0.075 0.360,0.060 0.420,0.045 Q0.470,0.045 0.500,0.030 Z"));
    /// <summary>
    /// Dolphin shapes are drawn in a unit space with the nose at x +0.5 and about one unit long;
    /// PutDolphin scales, rotates and moves them into place.
    /// </summary>
    private static readonly Geometry DolphinFin = Frozen(Geometry.Parse("M0.180,0.050 Q0.100,0.130 0.040,0.160 Q0.080,0.090 0.100,0.060 Z"));
    private static readonly Geometry DolphinShine = Frozen(Geometry.Parse("M0.32,-0.085 C0.22,-0.120 0.10,-0.125 0.02,-0.11"));
    private static readonly Geometry DolphinMouth = Frozen(Geometry.Parse("M0.49,0.032 Q0.43,0.035 0.38,0.02"));
    /// <summary>
    /// Absolute mapping in that unit space: dark at y −0.15 (the back) fading to near white at y
    /// 0.09 (the belly), whatever the dolphin's pixel size.
    /// </summary>
    private static readonly Brush DolphinSkin = Frozen(new LinearGradientBrush(new GradientStopCollection
    {
        new(Color.FromRgb(70, 112, 143), 0), new(Color.FromRgb(127, 163, 189), 0.5), new(Color.FromRgb(220, 232, 239), 0.72), new(Color.FromRgb(242, 246, 248), 1),
    }, new Point(0, -0.15), new Point(0, 0.09)) { MappingMode = BrushMappingMode.Absolute });
    private static readonly SolidColorBrush DolphinFinFill = Fixed((86, 128, 158), 1), DolphinEye = Fixed((27, 42, 54), 1);
    /// <summary>
    /// Pen widths are in unit space too, so after PutDolphin scales by len the shine line is about
    /// 1.2% of body length.
    /// </summary>
    private static readonly Pen DolphinShinePen = Frozen(new Pen(Fixed((255, 255, 255), 0.45), 0.012)), DolphinMouthPen = Frozen(new Pen(Fixed((30, 50, 65), 0.5), 0.008));
    // 물고기
    private static readonly Geometry FishBody = Frozen(Geometry.Parse("M0.5,0 C0.4,-0.34 -0.2,-0.34 -0.35,0 C-0.2,0.34 0.4,0.32 0.5,0 Z"));
    /// <summary>
    /// Fish shapes share a unit space with the head at x +0.5; DrawFish mirrors them with its Dir
    /// sign.
    /// </summary>
    private static readonly Geometry FishFin = Frozen(Geometry.Parse("M0.15,-0.26 Q-0.1,-0.42 -0.28,-0.12 L-0.1,-0.2 Z"));
    private static readonly Geometry FishStripes = Frozen(Geometry.Parse("M0.26,-0.4 L0.34,-0.4 L0.28,0.4 L0.2,0.4 Z M0.02,-0.4 L0.1,-0.4 L0.04,0.4 L-0.04,0.4 Z M-0.2,-0.4 L-0.12,-0.4 L-0.18,0.4 L-0.26,0.4 Z"));
    private static readonly Geometry FishLine = Frozen(Geometry.Parse("M0.32,-0.12 C0.1,-0.02 -0.1,-0.2 -0.3,0.02"));
    /// <summary>
    /// These gradients run from y −0.3 to 0.3 in fish unit space, top to bottom of the body.
    /// </summary>
    private static readonly Brush FishYellowBody = VGradStatic(-0.3, 0.3, (255, 228, 90), (255, 176, 0)), FishBlueBody = VGradStatic(-0.3, 0.3, (63, 124, 240), (29, 79, 194));
    private static readonly SolidColorBrush FishBlue = Fixed((31, 95, 214), 1), FishYellow = Fixed((255, 210, 63), 1), FishFinYellow = Fixed((255, 194, 26), 1), FishFinBlue = Fixed((28, 63, 158), 1), White = Fixed((255, 255, 255), 1), Pupil = Fixed((16, 21, 28), 1);
    private static readonly Pen FishLinePen = Frozen(new Pen(Fixed((15, 37, 96), 1), 0.07));
    // 부두 소품
    private static readonly SolidColorBrush DeckShadow = Fixed((60, 35, 15), 0.22), Melon = Fixed((46, 139, 58), 1), MelonRind = Fixed((223, 245, 196), 1);
    private static readonly SolidColorBrush MelonFlesh = Fixed((255, 77, 94), 1), Seed = Fixed((42, 26, 20), 1), Leaf = Fixed((58, 166, 85), 1), FlowerHeart = Fixed((255, 179, 0), 1);
    /// <summary>
    /// The life ring has eight segments that take these colours as i % 4, so each colour appears
    /// twice.
    /// </summary>
    private static readonly (int, int, int)[] RingColors = { (255, 79, 123), (255, 210, 63), (46, 196, 198), (255, 138, 61) };
    /// <summary>
    /// Flowers take these colours as i % 5 along the flower path.
    /// </summary>
    private static readonly (int, int, int)[] FlowerColors = { (255, 95, 158), (255, 210, 63), (255, 138, 61), (255, 255, 255), (199, 125, 255) };

    /// <summary>초기화.</summary>
    public SummerWeather()
    {
        // 130 glints, each with a random phase in [0, 1) so their flashes are spread out in time.
        for (var i = 0; i < 130; i++) _glints.Add(NewGlint(new Glint(), R()));
        // 물고기: (노란 물고기 여부, x, y, 방향, 길이, 속도)
        foreach (var (yb, x0, py, d, l, v) in new (bool, double, double, double, double, double)[] {
            (true, 0.20, 0.775, 1, 0.022, 0.03),
            (true, 0.17, 0.792, 1, 0.019, 0.03),
            (true, 0.228, 0.797, 1, 0.020, 0.03),
            (false, 0.70, 0.830, -1, 0.026, 0.024),
            (false, 0.745, 0.846, -1, 0.022, 0.024),
            (true, 0.52, 0.866, -1, 0.020, 0.017),
            (false, 0.36, 0.758, 1, 0.020, 0.021) })
            _fish.Add(new Fish { Yb = yb, X = x0, Y = py, Dir = d, L = l, V = v, Ph = R() * 6 });
        // The first flock starts on screen at x 0.15; later ones enter from −0.12.
        NewFlock(true);
        // Three gulls as (x offset, y offset, width as a fraction of screen height, phase)
        // relative to the flock point.
        foreach (var (a, b, c, d) in new (double, double, double, double)[] { (0, 0, 0.068, 0), (-0.045, 0.028, 0.058, 1.9), (-0.075, -0.018, 0.052, 3.7) })
            _gulls.Add(new Gull { Dx = a, Dy = b, S = c, Ph = d });
    }

    private double R() => _r.NextDouble();

    /// <summary>윤슬 입자 하나를 새 자리에 놓는다 — 절반 남짓은 햇빛 길 안에, 나머지는 수면 전체에.</summary>
    private Glint NewGlint(Glint g, double ph)
    {
        // A candidate point is picked, then rejected and repicked while it falls in the band x
        // 0.39–0.61 above y 0.715.
        double x, y;
        bool hot;
        do
        {
            // About 55% of placements are "hot" ones inside the sun path; the other 45% are spread
            // over the whole visible surface.
            hot = R() < 0.55;
            if (hot)
            {
                // 햇빛 길 안 — 아래로 갈수록 넓어지는 고깔
                var e = Math.Pow(R(), 1.2);
                y = 0.674 + e * 0.1;
                x = Math.Min(0.995, SunX + (R() - 0.5) * (0.05 + 0.20 * e));
            }
            else
            {
                x = 0.03 + R() * 0.96;
                // The power 1.4 biases general glints toward the top of the band 0.676–0.766.
                y = 0.676 + Math.Pow(R(), 1.4) * 0.090;
            }
        } while (x is > 0.39 and < 0.61 && y < 0.715); // 수평선 가운데 부근은 비워 둔다
        g.X = x; g.Y = y; g.Hot = hot;
        // Period in seconds is 0.6–2.0 for hot glints and 1.0–2.4 otherwise. Last starts at the
        // phase so the wrap test in Tick has a previous value to compare against.
        g.Per = (hot ? 0.6 : 1.0) + R() * 1.4; g.Ph = ph; g.Last = ph;
        // Size factor is 0.8–1.7 for hot glints and 0.5–1.4 otherwise; DrawGlints turns sizes
        // above 1.1 into sparkles for non-hot glints.
        g.Sz = (hot ? 0.8 : 0.5) + R() * 0.9;
        return g;
    }
    /// <summary>갈매기 떼를 왼쪽 화면 밖(처음에는 화면 안)에서 다시 띄운다.</summary>
    private void NewFlock(bool init)
    {
        // Restarting resets the vertical speed to zero and picks a new height between 0.06 and
        // 0.11 of the screen.
        _flockX = init ? 0.15 : -0.12;
        _flockY = 0.06 + R() * 0.05; _flockVy = 0;
    }

    /// <summary>시각을 받아 상태를 진행한다. 틱 간격은 0.05초로 자르고, 크기가 바뀌면 크기별 캐시를 버린다.</summary>
    public void Tick(double t, double w, double h)
    {
        // A tiny canvas or a repeated timestamp leaves all state untouched, so calling Tick twice
        // with the same time does not advance anything.
        if (w < 10 || h < 10 || t == _last) return;
        if (_t0 < 0) _t0 = t;
        // Steps are clamped to 0–0.05 s, so a stall or a backward timestamp cannot throw fish or
        // drops far. A 1 s gap advances them by only 0.05 s, while `_s`, which comes straight from
        // t, still jumps by the full second.
        var dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t;
        _s = t - _t0;
        // Splash drops and rings are stored in pixels, so a resize of more than half a pixel
        // clears them rather than leaving them misplaced.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
        { _w = w; _h = h; _sizeKey = null; _splash.Clear(); _rings.Clear(); }
        var height = _h; var s = _s;
        // 윤슬 — 한 주기를 다 돌면 새 자리로
        foreach (var p in _glints)
        {
            // cyc is the fraction of the current flash period. When it becomes smaller than the
            // last value, the period has wrapped and the glint is moved to a new random spot,
            // keeping its phase offset so timing stays continuous.
            var ph = s / p.Per + p.Ph; var cyc = ph - Math.Floor(ph);
            if (cyc < p.Last) NewGlint(p, p.Ph); p.Last = cyc;
        }
        // 물고기 — 가로로 헤엄치다 화면 밖으로 나가면 반대편에서 다시
        foreach (var f in _fish) { f.X += f.Dir * f.V * dt; if (f.X > 1.1) f.X -= 1.2; if (f.X < -0.1) f.X += 1.2; }
        // 돌고래 물살
        for (var i = _splash.Count - 1; i >= 0; i--)
        {
            // Drops move in pixels per second under a gravity of 1.3 screen heights per second
            // squared.
            var p = _splash[i];
            p.Vy += height * 1.3 * dt; p.X += p.Vx * dt; p.Y += p.Vy * dt;
            // A drop is removed only once it is falling and has passed 0.4% of height below the
            // surface y where it was spawned.
            if (p.Vy > 0 && p.Y > p.Y0 + height * 0.004) _splash.RemoveAt(i);
        }
        // Rings age with dt and disappear after 1.3 s, which matches the 1.3 used to fade them in
        // DrawDolphins.
        for (var i = _rings.Count - 1; i >= 0; i--) { _rings[i].T += dt; if (_rings[i].T >= 1.3) _rings.RemoveAt(i); }
        // 갈매기 떼 — x는 일정 속도, y 속도는 목표값으로 천천히 다가간다
        _flockVy += ((_flockX > 0.6 ? 0.011 : 0.0012) - _flockVy) * Math.Min(1, dt * SunK);
        // The flock's vertical speed eases toward a slow drift of 0.0012, or toward 0.011 once x
        // passes 0.6, by a fraction min(1, dt·0.8) per tick (0.04 at dt 0.05). At 0.026 of width
        // per second, a flock from −0.12 leaves past 1.15 after about 49 s unless it first sinks
        // below 0.48.
        _flockX += 0.026 * dt; _flockY += _flockVy * dt;
        if (_flockX > 1.15 || _flockY > 0.48) NewFlock(false);
    }

    // 수면 높이 — 두 겹, 사인 합
    private double Surf(double x, int layer)
    {
        // Both layers use wave amplitude 0.7·height and time scaled by 1.25. Layer 0 rests at
        // 0.684·h and layer 1 at 0.697·h; at h = 1000 layer 0 swings by up to 4.2 + 2.8 px. Foam
        // in DrawWave reuses each layer's first sine term.
        var height = _h; var waveH = Waves * height; var u = x / _w; var ts = _s * 1.25;
        return layer == 0
            ? height * 0.684 + waveH * 0.006 * Math.Sin(u * 9.5 - ts * 1.1) + waveH * 0.004 * Math.Sin(u * 23 + ts * 1.7)
            : height * 0.697 + waveH * 0.011 * Math.Sin(u * 6.3 - ts * 0.9 + 1.2) + waveH * 0.006 * Math.Sin(u * 15.7 + ts * 1.5) + waveH * 0.003 * Math.Sin(u * 37 - ts * 2.6);
    }

    // ---------- 그리기 ----------
    /// <summary>파트 그림.</summary>
    public void Draw(SummerPart part, DrawingContext dc)
    {
        // Nothing is drawn until a Tick has set a usable size, because the size-dependent bitmaps
        // cannot be built before that.
        if (_w < 10 || _h < 10) return;
        // Static resources are built on the first Draw and sized ones whenever the size key
        // changes, so the first frame after a resize pays for re-rendering the sky, sun path and
        // coral.
        EnsureStatic(); EnsureSized();
        switch (part)
        {
            case SummerPart.Under: DrawUnder(dc); break;
            case SummerPart.Sky: DrawSky(dc); break;
            case SummerPart.Sea: DrawSea(dc); break;
            case SummerPart.Front: DrawGulls(dc); break;
        }
    }

    // ---------- 하늘 ----------
    private void DrawSky(DrawingContext dc)
    {
        var w = _w; var height = _h; var s = _s;
        var hz = height * Hz;
        // The static sky bitmap stops 3 px below the horizon so the sea layers can overlap its
        // seam.
        dc.DrawImage(_bg!, new Rect(0, 0, w, hz + 3));
        // 지평선 가까운 7개 띠를 살짝 흔든다
        var ds = height * 0.03 / 7; var dy = hz - height * 0.03;
        // The last 3% of height above the horizon is split into 7 strips. Each is redrawn at 55%
        // opacity with a sideways offset whose amplitude grows with i; at w 1920 the lowest strip
        // moves by up to 2.3 px.
        dc.PushOpacity(0.55);
        for (var i = 0; i < 7; i++)
        {
            var yy = dy + i * ds;
            var dx = Math.Sin(s * 2.6 + i * 1.9) * w * 0.0012 * (i + 1) / 7;
            dc.PushClip(new RectangleGeometry(new Rect(0, yy, w, ds + 0.5)));
            dc.DrawImage(_bg!, new Rect(dx, 0, w, hz + 3));
            dc.Pop();
        }
        dc.Pop();
        // Palms sit on top of the static bitmap because they change every frame; their positions
        // come from RenderSky.
        foreach (var p in _palms)
            DrawPalm(dc, p, s);
    }

    // 야자(줄기·잎이 바람에 흔들림)
    private static void DrawPalm(DrawingContext dc, Palm p, double s)
    {
        // The trunk is a quadratic Bezier from the base (x, y) through a control point to the
        // crown (tx, ty), all rebuilt every frame from the current sway.
        var x = p.X; var y = p.Y; var H = p.H; var lean = p.Lean; var ph = p.Ph;
        // Two sines give sway of at most ±0.04 of palm height, shared by the trunk tip and, times
        // 1.5, by every frond.
        var sway = 0.03 * Math.Sin(s * 1.3 + ph) + 0.010 * Math.Sin(s * 2.9 + ph * 1.7);
        // Leaning shortens the palm: at lean 0.38 the crown rises 1 − 0.38·0.15 ≈ 0.94 of H.
        var tx = x + (lean + sway) * H; var ty = y - H * (1 - Math.Abs(lean) * SunY);
        var qx = x + (lean + sway) * H * 0.12; var qy = y - H * 0.62;
        Point B(double t) => new((1 - t) * (1 - t) * x + 2 * t * (1 - t) * qx + t * t * tx,
                                        (1 - t) * (1 - t) * y + 2 * t * (1 - t) * qy + t * t * ty);
        // Eleven samples along the curve, each offset sideways along the normal estimated from
        // points ±0.02 apart, give the left and right trunk edges; the full width tapers from
        // 0.05H at the base to 0.028H at the top.
        var N = 10; var pl = new Point[N + 1]; var pr = new Point[N + 1];
        for (var i = 0; i <= N; i++)
        {
            var t = i / (double)N;
            var c = B(t); var b = B(Math.Min(1, t + 0.02)); var a = B(Math.Max(0, t - 0.02));
            var tdx = -(b.Y - a.Y); var tdy = b.X - a.X;
            // Guards the normalization against a zero-length difference.
            var len = Math.Sqrt(tdx * tdx + tdy * tdy); if (len == 0) len = 1;
            tdx /= len; tdy /= len;
            var half = H * (0.05 - 0.022 * t);
            pl[i] = new Point(c.X + tdx * half / 2, c.Y + tdy * half / 2);
            pr[i] = new Point(c.X - tdx * half / 2, c.Y - tdy * half / 2);
        }
        // The outline is the left edge up and the right edge back down, closed by Poly.
        dc.DrawGeometry(Trunk, null, Poly(pl.Concat(pr.Reverse()).ToArray()));
        var rr = new StreamGeometry();
        // The highlight follows the trunk curve shifted right by 1.2% of H, shrinking to 60% of
        // that at the top.
        using (var cx = rr.Open()) for (var i = 0; i <= N; i++) { var c = B(i / (double)N); var c2 = new Point(c.X + H * 0.012 * (1 - (i / (double)N) * 0.4), c.Y); if (i == 0) cx.BeginFigure(c2, false, false); else cx.LineTo(c2, true, false); }
        rr.Freeze();
        dc.DrawGeometry(null, RoundPen(TrunkLight, Math.Max(0.5, H * 0.014)), rr);
        var er = new StreamGeometry();
        // Short strokes across the trunk at the nine inner samples, each nudged slightly off the
        // line between the edges, form the ring marks.
        using (var cx = er.Open()) for (var i = 1; i < N; i++) { cx.BeginFigure(new Point(pl[i].X, pl[i].Y + H * 0.004), false, false); cx.LineTo(new Point(pr[i].X, pr[i].Y - H * 0.004), true, false); }
        er.Freeze();
        dc.DrawGeometry(null, RoundPen(TrunkRing, Math.Max(0.4, H * 0.007)), er);
        var rp = RoundPen(FrondRib, Math.Max(0.4, H * 0.007));
        for (var i = 0; i < FrondAngles.Length; i++)
        {
            // Each frond's angle adds the shared sway times 1.5 and its own small flutter, phased
            // by index so neighbours move out of step.
            var ang = FrondAngles[i] + sway * 1.5 + 0.06 * Math.Sin(s * 2.2 + ph + i * 1.3);
            var dirx = Math.Cos(ang); var diry = Math.Sin(ang);
            // Lengths vary from 0.35H to 0.5H because SunX ± SunY spans 0.7–1.0 with the cosine.
            var len = H * 0.5 * (SunX + SunY * Math.Cos(i * 2.1));
            // Sideways fronds droop more: droop is 0.52 when the frond is horizontal and 0.22 when
            // it points straight up.
            var droop = 0.22 + 0.30 * (1 - Math.Abs(diry));
            var n = 12;
            var c = new Point[n + 1]; var l = new Point[n + 1]; var r = new Point[n + 1];
            for (var j = 0; j <= n; j++)
            {
                var t = j / (double)n;
                // The centreline is a straight ray plus droop·len·t², so each frond curves down
                // more toward its tip.
                c[j] = new Point(tx + dirx * len * t, ty + diry * len * t * 0.75 + droop * len * t * t);
            }
            for (var j = 0; j <= n; j++)
            {
                var t = j / (double)n; var nxp = c[Math.Min(n, j + 1)]; var nxm = c[Math.Max(0, j - 1)];
                var tdx = nxp.Y - nxm.Y; var tdy = -(nxp.X - nxm.X); var m = Math.Sqrt(tdx * tdx + tdy * tdy);
                if (m == 0) m = 1; tdx /= m; tdy /= m;
                // The normal is flipped to point up (negative y), so l is always the upper edge
                // and r the lower one.
                if (tdy > 0) { tdx = -tdx; tdy = -tdy; }
                // Width follows a sine envelope that is zero at both ends, and alternates between
                // full and half on odd and even samples, which cuts the edge into leaflets.
                var w = len * 0.17 * Math.Pow(Math.Sin(Math.PI * Math.Min(1, t * 1.05)), 0.6) * (j % 2 == 1 ? 1 : 0.5);
                l[j] = new Point(c[j].X + tdx * w * 0.5, c[j].Y + tdy * w * 0.5);
                // The lower edge is pushed a full width out plus a downward sag of 0.35w, making
                // the leaf lopsided below the rib.
                r[j] = new Point(c[j].X - tdx * w + dirx * w * 0.2, c[j].Y - tdy * w + w * 0.35);
            }
            // Fronds pointing right or only slightly left use the lit colours; the rest use shaded
            // ones.
            var lit = dirx > -0.3;
            // The darker fill covers the whole leaf, then the lighter fill paints only the band
            // between the upper edge and the centreline on top of it.
            dc.DrawGeometry(lit ? FrondDarkLit : FrondDarkShade, null, Poly(new[] { c[0] }.Concat(l).Concat(r.Reverse()).ToArray()));
            dc.DrawGeometry(lit ? FrondLit : FrondShade, null, Poly(new[] { c[0] }.Concat(l).Concat(c.Reverse()).ToArray()));
            var lp = new StreamGeometry();
            using (var cx = lp.Open()) { cx.BeginFigure(c[0], false, false); cx.PolyLineTo(c.Skip(1).ToList(), true, true); }
            lp.Freeze();
            dc.DrawGeometry(null, rp, lp);
        }
        dc.DrawEllipse(Coconut, null, new Point(tx - H * 0.02, ty + H * 0.03), H * 0.028, H * 0.028);
        dc.DrawEllipse(Coconut, null, new Point(tx + H * 0.025, ty + H * 0.035), H * 0.026, H * 0.026);
    }

    /// <summary>바다·돌고래.</summary>
    private void DrawSea(DrawingContext dc)
    {
        var w = _w; var height = _h; var s = _s;
        var hz = height * Hz;
        // 안개띠
        dc.DrawRectangle(_mistBand, null, new Rect(0, hz - height * 0.02, w, height * 0.04));
        // 섬 아래 물빛과 반짝이는 물가
        dc.PushClip(new RectangleGeometry(new Rect(0, hz, w, height * 0.05)));
        // Each island gets a flat glow ellipse 0.64 of its width wide and a thin white shore line
        // that pulses between alpha 0.25 and 0.85, both clipped to the 5% band under the horizon.
        foreach (var I in Islands)
        {
            var cx = I.Cx * w; var iw = I.W * w * 0.64;
            dc.DrawEllipse(IslandGlow, null, new Point(cx, hz + height * 0.001), iw, iw * 0.1);
            var a = 0.55 + 0.30 * Math.Sin(s * 1.7 + I.Cx * 10);
            dc.DrawRectangle(Solid(255, 255, 255, a), null, new Rect(cx - I.W * w * 0.47, hz, I.W * w * 0.94, Math.Max(1, height * 0.0015)));
        }
        dc.Pop();
        // 물결 두 겹(뒤·앞)
        DrawWave(dc, 0, _backFill, 0.7);
        // The back layer is drawn first so the front layer covers it.
        DrawWave(dc, 1, _frontFill, SunK);
        // 햇빛 길(밝기가 천천히 일렁임)
        var syRange = 0.87;
        // Oscillates between 0.87 × 0.7 ≈ 0.61 and 0.87 × 1.0 = 0.87 and goes into
        // SceneSprite.Draw in the slot where DrawGlints passes an alpha. The sprite's rect also
        // sways by up to 0.2% of width.
        var syPathX = syRange * (SunX + SunY * Math.Sin(s * 3.1));
        if (_sunPath != null) SceneSprite.Draw(dc, _sunPath, syPathX,
            new Rect(Math.Sin(s * 1.3) * w * 0.002, hz, w, _sunPathH));
        // 윤슬과 돌고래
        DrawGlints(dc);
        // Dolphins come after the glints so a jumping body covers the sparkles behind it.
        DrawDolphins(dc);
    }

    private void DrawWave(DrawingContext dc, int layer, Brush fill, double crestA)
    {
        var w = _w; var height = _h; var s = _s;
        // The sample step is at least 4 px or w/240, about 241 samples across the screen.
        var step = Math.Max(4, w / 240.0);
        // The bottom edge of each wave fill: 0.71·h for the back layer and 0.75·h for the front.
        var ts = s * 1.25; var yp = layer == 0 ? height * 0.71 : height * 0.75;
        var pts = new List<Point>();
        // Sampling runs one step past w so the surface reaches the right edge.
        for (var x = 0.0; x <= w + step; x += step) pts.Add(new Point(x, Surf(x, layer)));
        var areaW = new StreamGeometry();
        // Surface points are followed by the two bottom corners; unstroked segments make this a
        // fill-only shape, and the crest line is stroked separately.
        using (var cx = areaW.Open()) { cx.BeginFigure(pts[0], true, true); cx.PolyLineTo(pts.Skip(1).ToList(), false, false); cx.LineTo(new Point(w + step, yp), false, false); cx.LineTo(new Point(0, yp), false, false); }
        areaW.Freeze(); dc.DrawGeometry(fill, null, areaW);
        var cPath = new StreamGeometry();
        using (var cx = cPath.Open()) { cx.BeginFigure(pts[0], false, false); cx.PolyLineTo(pts.Skip(1).ToList(), true, true); }
        cPath.Freeze(); dc.DrawGeometry(null, RoundPen(Solid(255, 255, 255, crestA), Math.Max(1, height / 800.0)), cPath);
        // 물마루 거품
        var qg = new StreamGeometry();
        // Foam dots sit where the layer's main sine term lifts the surface highest, so they travel
        // with the crests.
        using (var cx = qg.Open())
            for (var x = 0.0; x <= w; x += step * 1.5)
            {
                var u = x / w;
                // b is the negated first sine of Surf for this layer; since y points down, b near
                // 1 means the surface is at its highest.
                var b = layer == 1 ? -Math.Sin(u * 6.3 - ts * 0.9 + 1.2) : -Math.Sin(u * 9.5 - ts * 1.1);
                if (b < 0.55) continue;
                // Radius grows linearly from b = 0.55 to b = 1, flickers with x and time, and adds
                // 0.4 px so no dot vanishes. At h 1000 on the front layer with b = 1 and full
                // flicker: 2.6 + 0.4 = 3.0 px.
                var do1 = height * (layer == 1 ? 0.0026 : 0.0017) * (b - 0.55) / 0.45 * (0.6 + 0.4 * Math.Sin(x * 0.37 + _s * 5)) + 0.4;
                Circle(cx, x, Surf(x, layer) + do1 * 0.2, do1);
            }
        qg.Freeze(); dc.DrawGeometry(Solid(255, 255, 255, 0.88), null, qg);
    }

    private void DrawGlints(DrawingContext dc)
    {
        var w = _w; var height = _h; var s = _s;
        // 알파를 32단계로 묶어 같은 단계의 입자는 한 기하로 칠한다
        var groups = new Dictionary<int, (StreamGeometry g, StreamGeometryContext c)>();
        // Sparkles are collected in this list and drawn after all glint groups, so they sit on
        // top.
        var sparks = new List<(double px, double y, double size, double alpha)>();
        foreach (var p in _glints)
        {
            // cyc is kept in [0, 1) even if the phase sum were negative.
            var cyc = (s / p.Per + p.Ph) % 1; if (cyc < 0) cyc += 1;
            // sin^5 keeps a glint dark for most of its period and flashes it at mid-cycle, peaking
            // at SunK (0.8). With the 0.03 cutoff, only cyc between about 0.17 and 0.83 is drawn.
            var a = Math.Pow(Math.Sin(cyc * Math.PI), 5) * SunK;
            if (a < 0.03) continue;
            // Each glint rides half of the front wave's displacement from its rest line at
            // 0.697·h.
            var px = p.X * w; var py = p.Y * height + (Surf(p.X * w, 1) - height * 0.697) * 0.5;
            var size = height * 0.0078 * p.Sz * (0.5 + 0.5 * a);
            // Alpha is quantized to steps of 1/32; because peak alpha is 0.8, keys never exceed
            // 26.
            var key = Math.Clamp((int)Math.Round(Math.Min(1, a) * 32), 1, 32);
            if (!groups.TryGetValue(key, out var gc))
            {
                var sg = new StreamGeometry(); gc = (sg, sg.Open()); groups[key] = gc;
            }
            var cx = gc.c;
            var ctr = new Point(px, py);
            // Four quadratic curves pulled toward the centre make a pinched four-pointed star,
            // size wide and 0.6·size tall.
            cx.BeginFigure(new Point(px - size, py), true, true);
            cx.QuadraticBezierTo(ctr, new Point(px, py - size * 0.6), true, false);
            cx.QuadraticBezierTo(ctr, new Point(px + size, py), true, false);
            cx.QuadraticBezierTo(ctr, new Point(px, py + size * 0.6), true, false);
            cx.QuadraticBezierTo(ctr, new Point(px - size, py), true, false);
            // Hot glints get a sparkle only above alpha 0.45, other glints only when their size
            // factor is above 1.1. The sprite is 5 or 4 times the glint size and drawn at
            // alpha·0.7.
            if (p.Hot ? a > 0.45 : p.Sz > 1.1) sparks.Add((px, py, size * (p.Hot ? 5 : 4), a * Waves));
        }
        foreach (var (key, (g, cx)) in groups)
        {
            // Each context must be closed before its geometry is frozen; every alpha group is then
            // drawn once with brush alpha key/32.
            cx.Close(); g.Freeze(); dc.DrawGeometry(Solid(255, 254, 244, key / 32.0), null, g);
        }
        // 밝은 입자에는 반짝임 스프라이트를 덧그린다
        foreach (var (px, py, size, al) in sparks)
        {
            SceneSprite.Draw(dc, _sparkSp!, al, new Rect(px - size / 2, py - size / 2, size, size));
        }
    }

    // 돌고래 — DolphinEvery초마다 두 마리가 잇달아 뛰어오른다
    private void DrawDolphins(DrawingContext dc)
    {
        // Scheduling happens here rather than in Tick, so jumps only start while the sea layer is
        // being drawn.
        var w = _w; var height = _h; var s = _s;
        // If nothing is running and the next jump is more than one period away, it is pulled back
        // to exactly one period from now.
        if (_dolStart < 0 && _dolNext - s > DolphinEvery) _dolNext = s + DolphinEvery;
        // Starting a jump books the next one a full period later and clears the four splash flags.
        if (_dolStart < 0 && s >= _dolNext) { _dolStart = s; _dolNext = s + DolphinEvery; Array.Clear(_dolFlag); }
        if (_dolStart >= 0)
        {
            var any = false;
            for (var k = 0; k < 2; k++)
            {
                // The two dolphins are 0.42 s apart and each arc takes 1.7 s. A dolphin that has
                // not yet started still counts as active so the jump is not ended early.
                var t = (s - _dolStart - k * 0.42) / 1.7;
                if (t < 0) { any = true; continue; }
                if (t > 1) continue; any = true;
                // lt runs from −0.14 to 1.14, so each arc starts and ends below the surface line
                // and the dolphin emerges and dives.
                var lt = -0.14 + t * 1.28;
                var startX = w * (0.668 + k * 0.030); var dist = w * 0.10; var hop = height * (0.075 - k * 0.013);
                var baseY = height * (0.699 - k * 0.003);
                // A parabola peaking at lt 0.5; at h 1000 the first dolphin rises 75 px above its
                // base at 699 px while moving 10% of width to the right.
                var x = startX + dist * lt; var y = baseY - hop * 4 * lt * (1 - lt);
                // The body angle comes from the arc's slope (dy/dlt over dx/dlt), so the nose
                // points up while rising and down while falling.
                var ang = Math.Atan2(-hop * 4 * (1 - 2 * lt), dist);
                // One splash per flag: 16 drops where the dolphin breaks the surface at lt 0 and
                // 26 where it lands at lt 1, both placed on the front wave.
                if (lt >= 0 && !_dolFlag[k * 2]) { _dolFlag[k * 2] = true; SpawnSplash(startX, Surf(startX, 1), 16); }
                if (lt >= 1 && !_dolFlag[k * 2 + 1]) { _dolFlag[k * 2 + 1] = true; SpawnSplash(startX + dist, Surf(startX + dist, 1), 26); }
                // The second dolphin is 15% shorter than the first.
                var len = w * 0.05 * (1 - k * SunY);
                var half = len * 1.15;
                // A strip of front-wave surface points spans ±half around the dolphin and splits
                // the drawing into above and below water.
                var x0 = x - half; var x1 = x + half; var step = Math.Max(3, half / 12);
                var pts = new List<Point>();
                for (var px = x0; px <= x1 + step; px += step) pts.Add(new Point(px, Surf(px, 1)));
                // The same surface line is closed upward for the clip and downward for the
                // underwater copy, which is drawn again at 28% opacity so the submerged part shows
                // faintly.
                var clip = Poly(pts.Concat(new[] { new Point(x1, y - half * 2), new Point(x0, y - half * 2) }).ToArray());
                var below = Poly(pts.Concat(new[] { new Point(x1, y + half * 2), new Point(x0, y + half * 2) }).ToArray());
                dc.PushClip(clip);
                PutDolphin(dc, x, y, ang, len);
                dc.Pop();
                dc.PushClip(below);
                dc.PushOpacity(0.28);
                PutDolphin(dc, x, y, ang, len);
                dc.Pop();
                dc.Pop();
            }
            // The jump ends only when both arcs are finished and every drop and ring is gone, so
            // the next scheduled jump waits for the splash to settle.
            if (!any && _splash.Count == 0 && _rings.Count == 0) _dolStart = -1;
        }
        // 물살과 퍼짐 물결
        if (_splash.Count > 0)
        {
            // All drops are gathered into one geometry and filled once.
            var sg = new StreamGeometry();
            using (var cx = sg.Open()) foreach (var p in _splash) Circle(cx, p.X, p.Y, p.R);
            sg.Freeze(); dc.DrawGeometry(Solid(255, 255, 255, 0.9), null, sg);
        }
        foreach (var r in _rings)
        {
            // u is ring age from 0 to 1 over 1.3 s: the outline widens to about 2.2% of width
            // while the foam disc in its middle narrows, and both fade linearly.
            var u = r.T / 1.3;
            // 퍼지는 고리와 가운데 거품
            var pen = new Pen(Solid(255, 255, 255, 0.75 * (1 - u)), Math.Max(1, height * 0.0018)); pen.Freeze();
            dc.DrawEllipse(null, pen, new Point(r.X, r.Y), w * 0.022 * u + 2, height * 0.0045 * u + 1);
            dc.DrawEllipse(Solid(255, 255, 255, 0.54 * (1 - u)), null, new Point(r.X, r.Y), w * 0.01 * (1 - u * 0.5), height * 0.003);
        }
    }

    private static void PutDolphin(DrawingContext dc, double x, double y, double ang, double len)
    {
        // Maps dolphin unit space to pixels: rotate by ang, scale by len, and move the origin to
        // (x, y).
        var m = new Matrix(Math.Cos(ang) * len, Math.Sin(ang) * len, -Math.Sin(ang) * len, Math.Cos(ang) * len, x, y);
        dc.PushTransform(new MatrixTransform(m));
        dc.DrawGeometry(DolphinSkin, null, DolphinBody);
        dc.DrawGeometry(null, DolphinShinePen, DolphinShine);
        dc.DrawGeometry(DolphinFinFill, null, DolphinFin);
        dc.DrawEllipse(DolphinEye, null, new Point(0.345, -0.025), 0.012, 0.012);
        dc.DrawGeometry(null, DolphinMouthPen, DolphinMouth);
        dc.Pop();
    }

    /// <summary>
    /// Drops start within ±0.4% of width around x. Each gets a sideways speed of ±4.5% width/s, an
    /// upward speed of 18–50% of height/s and a radius of 0.14–0.34% of height. One ring is added
    /// per call.
    /// </summary>
    private void SpawnSplash(double x, double y, int n)
    {
        var w = _w; var height = _h;
        // 물방울은 위로 튀었다가 중력으로 떨어진다
        for (int i = 0; i < n; i++) _splash.Add(new Splash { X = x + (R() - 0.5) * w * 0.008, Y = y, Y0 = y, Vx = (R() - 0.5) * w * 0.09, Vy = -height * (0.18 + R() * 0.32), R = height * (0.0014 + R() * 0.0020) });
        _rings.Add(new Ring { X = x, Y = y });
    }
    // ---------- 물속 — 빛무늬 → 산호 → 물고기 ----------
    private void DrawUnder(DrawingContext dc)
    {
        // Order matters: caustics, then the coral band over them, then the fish in front.
        var w = _w; var height = _h;
        DrawCaustics(dc);
        // 산호 띠(수면 아래 화면 높이의 30%)
        dc.DrawImage(_coral!, new Rect(0, height * Waves, w, height * 0.3));
        foreach (var f in _fish) DrawFish(dc, f);
    }

    // 물속 빛무늬 — 160px 타일 두 장을 서로 다른 방향으로 흘려 겹친다
    private void DrawCaustics(DrawingContext dc)
    {
        // Two copies of the 160 px tile are scaled, sheared and scrolled over time, then drawn
        // under the opacity mask built in EnsureSized.
        var w = _w; var height = _h; var s = _s;
        // 빛무늬는 표면 가까이에서 밝고 아래로 갈수록 옅어진다
        double k = 0.5;
        var awy = height * SunY;
        // j·2 scales the 160 px tile to 0.1·w: at w 1920 a tile shows 192 px wide, and layer 1
        // shows 192 × 0.55 ≈ 106 px tall.
        var j = k * w * 0.1 / 160;
        var d1x = 2 * s * (k * 0.8) * w * 0.010;
        var d1y = 2 * s * awy * 0.020;
        var d2x = -2 * s * k * w * 0.006;
        var d2y = 2 * s * awy * 0.028;
        var wave = height * Waves;
        // Each layer is a tiled brush whose 160 px viewport is then scaled and moved by the
        // matrix, so the pattern scrolls as the offsets grow with s.
        ImageBrush Layer(Matrix m)
        {
            var b = new ImageBrush(_causTile!) { TileMode = TileMode.Tile, Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 160, 160), Opacity = 0.6, Transform = new MatrixTransform(m) };
            b.Freeze(); return b;
        }
        var layer1 = Layer(new Matrix(2 * j, 0, 0, 2 * j * 1.10 * 0.5, d1x, wave + d1y));
        // The second layer is wider (×1.35), sheared by 0.2 and drifts left while the first drifts
        // right, so the two patterns slide across each other.
        var layer2 = Layer(new Matrix(2 * j * 1.35, 0, 2 * j * 0.2, 2 * j * Waves, d2x, wave + d2y));
        var rect = new Rect(0, wave, w, height * 0.3);
        // The mask controls where the caustic rectangle shows through, and the extra 0.75 opacity
        // dims both layers together.
        dc.PushOpacityMask(_causMask);
        dc.PushOpacity(0.75);
        dc.DrawRectangle(layer1, null, rect);
        dc.DrawRectangle(layer2, null, rect);
        dc.Pop(); dc.Pop();
    }

    // 물고기
    private void DrawFish(DrawingContext dc, Fish f)
    {
        // Fish positions are normalized, so they keep their place on resize, while L converts
        // length to pixels.
        var w = _w; var height = _h; var s = _s;
        // Each fish rises and falls by up to 0.4% of height at its own phase.
        var L = f.L * w; var x = f.X * w; var y = f.Y * height + Math.Sin(s * 0.9 + f.Ph) * height * 0.004;
        // The tail tip wags ±0.07 body lengths at 8 rad/s.
        var bob = Math.Sin(s * 8 + f.Ph) * 0.07;
        // A negative Dir mirrors the fish so left-swimming fish face left.
        dc.PushTransform(new MatrixTransform(f.Dir * L, 0, 0, L, x, y));
        var tail = new StreamGeometry();
        using (var cx = tail.Open()) { cx.BeginFigure(new Point(-0.3, 0), true, true); cx.LineTo(new Point(-0.56, -0.20 + bob), true, false); cx.QuadraticBezierTo(new Point(-0.50, bob), new Point(-0.56, 0.20 + bob), true, false); }
        // The two colour schemes are swapped: yellow-bodied fish get a blue tail and yellow fins,
        // the others a yellow tail and blue fins.
        tail.Freeze(); dc.DrawGeometry(f.Yb ? FishBlue : FishYellow, null, tail);
        dc.DrawGeometry(f.Yb ? FishFinYellow : FishFinBlue, null, FishFin);
        dc.DrawGeometry(f.Yb ? FishYellowBody : FishBlueBody, null, FishBody);
        // Stripes or the side line are clipped to the body so they do not spill over the outline.
        dc.PushClip(FishBody);
        if (f.Yb) dc.DrawGeometry(FishBlue, null, FishStripes); else dc.DrawGeometry(null, FishLinePen, FishLine);
        dc.Pop();
        dc.DrawEllipse(White, null, new Point(0.32, -0.06), 0.06, 0.06); dc.DrawEllipse(Pupil, null, new Point(0.335, -0.06), 0.035, 0.035);
        dc.Pop();
    }

    // 갈매기 떼 — 떼 위치에 마리마다 오프셋과 흔들림을 더한다
    private void DrawGulls(DrawingContext dc)
    {
        // Without loaded cells there is nothing to draw.
        if (_gullCells == null) return;
        var w = _w; var height = _h; var t = _s;
        foreach (var g in _gulls)
        {
            var wind = 0.006 * Math.Sin(t * 0.5 + g.Ph);
            var x = _flockX + g.Dx + wind; var y = _flockY + g.Dy + 0.006 * Math.Sin(t * 0.9 + g.Ph);
            // 활공할 때는 작게, 날갯짓할 때는 크게
            var wb = Math.Sin(t * 0.45 + g.Ph * 0.3) > 0.1 ? 0.12 * Math.Sin(t * 1.5 + g.Ph) : 0.8 * Math.Sin(t * 5.5 + g.Ph);
            // Gull width in pixels is S·height, its image height follows from _gullAspect, and it
            // tilts about −0.06 ± 0.03 rad. Phase is added to the time so each bird wobbles on its
            // own schedule.
            DrawGull(dc, x * w, y * height + wb * g.S * height * 0.04, g.S * height, wb, -0.06 + 0.03 * Math.Sin(t * Waves + g.Ph), t + g.Ph);
        }
    }
    // 갈매기 한 마리 — 그림 칸마다 날갯짓만큼 위아래로 밀고 몸을 살짝 출렁여 그린다
    private void DrawGull(DrawingContext dc, double x, double y, double gw, double f, double tilt, double t)
    {
        // Bump is a tent in both axes: 1 at (cx, cy) falling to 0 at distance rx or ry. It limits
        // each wobble to one area of the picture.
        double Bump(double px, double py, double cx, double cy, double rx, double ry)
            => Math.Max(0, 1 - Math.Abs(px - cx) / rx) * Math.Max(0, 1 - Math.Abs(py - cy) / ry);
        // a is the drawn image height in pixels; the four w values are small wobbles that Bump
        // confines to two areas of the bird.
        var a = gw * _gullAspect;
        var wA = a * 0.04 * Math.Sin(t * 2.3); var wB = gw * 0.012 * Math.Sin(t * 1.6 + 1);
        var wC = a * 0.05 * Math.Sin(t * 3.1 + 2); var wD = gw * 0.02 * Math.Sin(t * 2.4);

        // Translate, rotate and mirror are applied in that order and must all be popped at the
        // end.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(tilt * 180 / Math.PI));
        dc.PushTransform(new ScaleTransform(-1, 1)); // 좌우 뒤집기
        for (var gy = 0; gy < GullNy; gy++)
        {
            var my = (gy + 0.5) / GullNy; // 0.1·0.3·0.5·0.7·0.9
            // Wing bend applies only to the upper rows: row centres 0.1, 0.3 and 0.5 get weights 1
            // (clamped), 0.64 and 0.24, and rows 0.7 and 0.9 get none.
            var wCell = Math.Clamp((0.62 - my) / 0.5, 0, 1);
            for (var gx = 0; gx < GullNx; gx++)
            {
                var mx = (gx + 0.5) / GullNx; // 1/24 … 23/24
                // Cells are pushed up or down by the wing value f, more toward the outer columns
                // and measured from column 0.47, with power 1.4. The last column (mx ≈ 0.958) gets
                // 0.921^1.4 ≈ 0.89 of the full bend.
                var off = -a * 0.32 * f * Math.Pow(Math.Abs(mx - 0.47) / (mx > 0.47 ? 0.53 : 0.47), 1.4) * wCell
                    + wA * Bump(mx, my, 0.24, 0.6, 0.16, 0.30) + wC * Bump(mx, my, 0.55, 0.92, 0.12, 0.25);
                // dl is a sideways shift from the two bump areas only; it does not depend on f.
                var dl = wB * Bump(mx, my, 0.24, 0.6, 0.16, 0.30) + wD * Bump(mx, my, 0.55, 0.92, 0.12, 0.25);
                // Each cell is drawn 1 px larger and 0.4 px back so neighbouring cells overlap and
                // no seams show while they shift.
                dc.DrawImage(_gullCells[gx, gy]!, new Rect(
                    -gw / 2 + gw * gx / GullNx - 0.4 + dl, -a / 2 + a * gy / GullNy + off - 0.4, gw / GullNx + 1, a / GullNy + 1));
            }
        }
        // Pops the mirror, rotation and translation pushed above.
        dc.Pop(); dc.Pop(); dc.Pop();
    }

    // ---------- 부두 소품 ----------
    /// <summary>부두 위 구명 튜브·수박·꽃길(디자인 좌표).</summary>
    public void DrawPier(DrawingContext dc)
    {
        // Both constants resolve at compile time to about 45.1 and 45.9 design units, the deck
        // line and the shadow line just under it.
        const double deckY = DesignH * 0.6345 - PierShift;
        const double shadowY = DesignH * 0.6353 - PierShift;
        // 구명 튜브
        double rx = DesignW * 0.03, rr = DesignH * 0.0115, rw = DesignH * 0.0095;
        // The ring centre sits so its outer edge just touches the deck.
        var ry = deckY - (rr + rw / 2) * 0.98;
        dc.DrawEllipse(DeckShadow, null, new Point(rx, shadowY), rr * 1.3, rr * 0.16);
        // Eight 45° arcs, each ending 0.01 rad past the next one's start, so flat-capped segments
        // meet without gaps.
        for (var i = 0; i < 8; i++)
        {
            var pen = new Pen(Fixed(RingColors[i % 4], 1), rw) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            pen.Freeze();
            dc.DrawGeometry(null, pen, Arc(rx, ry, rr, i * Math.PI / 4 - 0.2, (i + 1) * Math.PI / 4 - 0.19));
        }
        // With y pointing down, 0.15π–0.85π is the lower part of the ring, shadowed just outside
        // it; the white stroke at 1.1π–1.45π lights the upper left.
        dc.DrawGeometry(null, Frozen(new Pen(Fixed(0, 0, 0, 0.13), rw * 0.35)), Arc(rx, ry, rr + rw * 0.3, Math.PI * 0.15, Math.PI * 0.85));
        dc.DrawGeometry(null, RoundPen(Fixed(255, 255, 255, 0.7), rw * 0.2), Arc(rx, ry, rr + rw * 0.12, Math.PI * 1.1, Math.PI * 1.45));
        // 수박 반쪽
        double mx = DesignW * 0.108, mr = DesignH * 0.016;
        // The rind, pale layer and flesh are stacked from largest to smallest.
        dc.DrawEllipse(DeckShadow, null, new Point(mx, shadowY), mr * 1.15, mr * 0.16);
        foreach (var (r, fill) in new[] { (mr, Melon), (mr * 0.88, MelonRind), (mr * 0.8, MelonFlesh) })
        {
            var half = new StreamGeometry();
            using (var cx = half.Open())
            {
                // A clockwise arc from the left point to the right point bulges upward on screen,
                // so each layer is a dome sitting on the deck.
                cx.BeginFigure(new Point(mx - r, deckY), true, true);
                cx.ArcTo(new Point(mx + r, deckY), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            }
            half.Freeze();
            dc.DrawGeometry(fill, null, half);
        }
        // Seed positions are fractions of the melon radius; each seed is tilted by its x offset
        // times 0.8 rad around its own centre.
        foreach (var (sx, sy) in new[] { (-0.45, 0.35), (-0.15, 0.55), (0.18, 0.5), (0.45, 0.3), (0.0, 0.25), (-0.3, 0.18), (0.3, 0.14) })
        {
            dc.PushTransform(new RotateTransform(sx * 0.8 * 180 / Math.PI, mx + sx * mr, deckY - sy * mr));
            dc.DrawEllipse(Seed, null, new Point(mx + sx * mr, deckY - sy * mr), mr * 0.05, mr * 0.08);
            dc.Pop();
        }
        // 꽃길
        const double fr = DesignH * 0.0031;
        // Twelve flowers from 5.7% to 10.7% of the design width. The sine makes the path sag lower
        // in the middle by about 9 design units.
        for (var i = 0; i <= 11; i++)
        {
            var t = i / 11.0;
            var fx = DesignW * (0.057 + 0.05 * t);
            var fy = DesignH * (0.6215 + 0.0085 * Math.Sin(Math.PI * t)) - PierShift;
            dc.PushTransform(new RotateTransform(0.5 * 180 / Math.PI, fx + fr * 0.9, fy + fr * 0.6));
            dc.DrawEllipse(Leaf, null, new Point(fx + fr * 0.9, fy + fr * 0.6), fr * 0.8, fr * 0.35);
            dc.Pop();
            // Five petals 1.2566 rad (72°) apart, each flower's ring turned by its index in
            // radians so neighbours differ.
            var petals = new GeometryGroup { FillRule = FillRule.Nonzero };
            for (var k = 0; k < 5; k++)
            {
                var a = k * 1.2566 + i;
                petals.Children.Add(new EllipseGeometry(new Point(fx + Math.Cos(a) * fr * 0.9, fy + Math.Sin(a) * fr * 0.9), fr * 0.62, fr * 0.62));
            }
            petals.Freeze();
            dc.DrawGeometry(Fixed(FlowerColors[i % FlowerColors.Length], 1), null, petals);
            dc.DrawEllipse(FlowerHeart, null, new Point(fx, fy), fr * 0.4, fr * 0.4);
        }
    }

    /// <summary>
    /// Draws clockwise from a0 to a1 and sets the large-arc flag when the span exceeds π; the
    /// result is open and unfilled.
    /// </summary>
    private static Geometry Arc(double cx, double cy, double r, double a0, double a1)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0)), false, false);
            c.ArcTo(new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)), new Size(r, r), 0, a1 - a0 > Math.PI, SweepDirection.Clockwise, true, false);
        }
        g.Freeze(); return g;
    }

    private void EnsureStatic()
    {
        // The flag is set before building, so a failed gull load is not retried on later frames.
        if (_staticReady) return; _staticReady = true;
        // 반짝임 스프라이트 64px(둥근 빛 + 십자 빛줄기)
        var dv = new DrawingVisual();
        using (var dcx = dv.RenderOpen())
        {
            dcx.DrawEllipse(RGrad(32, 32, 30, ((255, 255, 250), 1, 0), ((255, 253, 235), 0.7, 0.15), ((255, 250, 230), 0.15, 0.45), ((255, 250, 230), 0, 1)), null, new Point(32, 32), 30, 30);
            var four = Frozen(Geometry.Parse("M-30,0 Q0,-1.6 30,0 Q0,1.6 -30,0 Z"));
            var fb = Fixed((255, 254, 246), 1);
            dcx.PushTransform(new TranslateTransform(32, 32));
            dcx.DrawGeometry(fb, null, four);
            dcx.PushTransform(new RotateTransform(90));
            dcx.DrawGeometry(fb, null, four);
            dcx.Pop(); dcx.Pop();
        }
        _sparkSp = Snap(dv, 64, 64);
        // 물속 빛무늬 타일(160)
        _causTile = BuildCausticTile();
        // 갈매기 그림을 칸칸이 잘라 둔다
        try
        {
            // Loaded with OnLoad caching and frozen so the bitmap and its crops are complete and
            // usable without the source stream.
            var full = new BitmapImage();
            full.BeginInit(); full.UriSource = new Uri("pack://application:,,,/Selmelin.Learning.Scenes.Summer;component/Gull.png"); full.CacheOption = BitmapCacheOption.OnLoad; full.EndInit();
            full.Freeze();
            _gullAspect = (double)full.PixelHeight / full.PixelWidth;
            var cells = new CroppedBitmap?[GullNx, GullNy];
            for (var gx = 0; gx < GullNx; gx++) for (var gy = 0; gy < GullNy; gy++)
            {
                // Cell edges are rounded from the exact fractions so the 12 × 5 cells tile the
                // image without gaps; Math.Max keeps every crop at least 1 px for very small
                // images.
                var x0 = (int)Math.Round(full.PixelWidth * gx / 12.0); var x1 = (int)Math.Round(full.PixelWidth * (gx + 1) / 12.0);
                var y0 = (int)Math.Round(full.PixelHeight * gy / 5.0); var y1 = (int)Math.Round(full.PixelHeight * (gy + 1) / 5.0);
                var cell = new CroppedBitmap(full, new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0))); cell.Freeze();
                cells[gx, gy] = cell;
            }
            _gullCells = cells;
        }
        catch (Exception ex)
        {
            // On failure _gullCells remains null and the scene runs without gulls.
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[장면] 여름 갈매기 그림을 못 읽음 — 갈매기 없이", ex);
        }
    }

    /// <summary>주기적 보로노이(두 번째와 첫 번째 최근접 거리의 차)로 만든 160px 빛무늬 타일.</summary>
    private static BitmapSource BuildCausticTile()
    {
        // A fixed seed makes the tile identical on every run: 16 random feature points in a 160 px
        // square.
        var rnd = Rng(77);
        var pts = Enumerable.Range(0, 16).Select(_ => (rnd() * 160, rnd() * 160)).ToArray();
        var L = new byte[160 * 160 * 4];
        for (var y = 0; y < 160; y++)
            for (var x = 0; x < 160; x++)
            {
                double d1 = 1e9, d2 = 1e9;
                foreach (var (cx, cy) in pts)
                {
                    // Distances wrap at half the tile (80 px), so the pattern tiles without seams.
                    var dx = Math.Abs(x - cx); if (dx > 80) dx = 160 - dx;
                    var dy = Math.Abs(y - cy); if (dy > 80) dy = 160 - dy;
                    var d = Math.Sqrt(dx * dx + dy * dy);
                    // Keeps the nearest and second-nearest distances; their difference is small
                    // only near a border between two cells.
                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                }
                // Brightness falls to zero 7.2 px from a border, and cubing sharpens it: a
                // difference of 3.6 gives 0.5³ = 0.125.
                double v = Math.Max(0, 1 - (d2 - d1) / 7.2); // 칸 경계 가까이만 밝게
                v = v * v * v;
                var lum = v;
                var p = (y * 160 + x) * 4;
                // Pbgra32 stores premultiplied blue, green, red, alpha. Every colour byte is at
                // most the alpha byte, so the premultiplied values stay valid.
                L[p] = (byte)Math.Round(238 * lum);
                L[p + 1] = (byte)Math.Round(255 * lum);
                L[p + 2] = (byte)Math.Round(255 * lum);
                L[p + 3] = (byte)Math.Round(255 * lum);
            }
        var bmp = BitmapSource.Create(160, 160, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, L, 160 * 4);
        bmp.Freeze(); return bmp;
    }

    /// <summary>크기가 바뀔 때만 하늘·햇빛 길·산호·그라데이션을 다시 만든다.</summary>
    private void EnsureSized()
    {
        // The key rounds to whole pixels, so sub-pixel size changes that survive Tick's 0.5
        // threshold can still reuse the existing bitmaps.
        var sk = $"{_w:0}x{_h:0}";
        if (_sizeKey == sk) return; _sizeKey = sk;
        double W = _w, height = _h;
        var hz = height * Hz; var waveH = Waves * height;
        // RenderSky also clears and refills _palms, so palm positions follow the new size.
        _bg = RenderSky(W, height);
        var sunScene = RenderSunPath(W, height);
        _sunPath = sunScene.sprite; _sunPathH = sunScene.h;
        _coral = RenderCoral(W, height);
        _mistBand = VGrad(hz - height * 0.02, hz + height * 0.02, ((240, 250, 252), 0, 0), ((240, 250, 252), 0.28, 0.5), ((240, 250, 252), 0, 1));
        // The back and front fills fade to transparent at 0.71·h and 0.75·h, the bottom edges
        // DrawWave gives each layer.
        _backFill = VGrad(height * 0.672, height * 0.71, ((140, 238, 236), 0.5, 0), ((140, 238, 236), 0, 1));
        _frontFill = VGrad(height * 0.68, height * 0.75, ((70, 215, 222), 0.42, 0), ((70, 215, 222), 0, 1));
        // The mask runs from 0.7·h to the bottom: alpha 0 at the top, 0.13 at 0.745·h, 0.2 at
        // 0.865·h, then fully opaque from about 0.898·h down.
        _causMask = VGrad(waveH, height, ((0, 0, 0), 0, 0), ((0, 0, 0), 0.13, SunY), ((0, 0, 0), 0.2, 0.55), ((0, 0, 0), 1, 0.66), ((0, 0, 0), 1, 1));
    }

    // 하늘 — 그라데이션·해 번짐·구름·섬·해
    private BitmapSource RenderSky(double W, double H)
    {
        // Everything here renders once per size into one bitmap; only the palms, drawn live, are
        // left out.
        var hz = H * Hz;
        var k = SunK;
        var sx = W * SunX; var sy = H * SunY;
        var dv = new DrawingVisual();
        using (var g = dv.RenderOpen())
        {
            // Clipping to the bitmap's own height keeps cloud bases and island pieces from
            // spilling below it.
            g.PushClip(new RectangleGeometry(new Rect(0, 0, W, hz + 3)));
            var full = new Rect(0, 0, W, hz + 3);
            g.DrawRectangle(VGrad(0, hz, ((0, 67, 192), 1, 0), ((10, 98, 216), 1, 0.28), ((46, 142, 240), 1, 0.55), ((136, 207, 248), 1, 0.8), ((220, 243, 253), 1, 0.94), ((243, 251, 255), 1, 1)), null, full);
            // A wide sun haze with radius 0.665·H, its alpha scaled by k.
            g.DrawRectangle(RGrad(sx, sy, H * 0.95 * 0.7, ((255, 255, 248), 0.95 * k, 0), ((255, 250, 215), 0.75 * k, 0.1), ((255, 236, 160), 0.36 * k, 0.28), ((255, 226, 140), 0.12 * k, 0.55), ((255, 226, 140), 0, 1)), null, full);
            foreach (var (cx, cw, ch, seed) in Cumulus)
            {
                var w = cw * W * CloudSize; var h = ch * H * CloudSize;
                var (bmp, pad, bas) = RenderCumulus(w, h, seed);
                // The cloud bitmap is placed so its baseline (pad + bas inside the bitmap) lands
                // at hz + 0.03·h, just below the horizon, where the clip cuts it flat.
                g.DrawImage(bmp, new Rect(cx * W - w / 2 - pad, hz - bas - pad + h * 0.03, bmp.PixelWidth, bmp.PixelHeight));
            }
            // A whitening haze over the last 5% of height above the horizon blends the clouds into
            // the sea.
            g.DrawRectangle(VGrad(hz - H * 0.05, hz, ((240, 250, 255), 0, 0), ((240, 250, 255), 0.5, 1)), null, new Rect(0, hz - H * 0.05, W, H * 0.05 + 3));
            // Palms are cleared first so repeated rebuilds do not pile up duplicate palms.
            _palms.Clear();
            foreach (var island in Islands)
                _palms.AddRange(DrawIsland(g, W, H, island));
            var gr = H * 0.26 * 0.7;
            g.DrawEllipse(RGrad(sx, sy, gr, ((255, 255, 255), k, 0), ((255, 255, 250), k, 0.24), ((255, 248, 205), 0.72 * k, 0.34), ((255, 232, 150), 0.25 * k, 0.58), ((255, 232, 150), 0, 1)), null, new Point(sx, sy), gr, gr);
            // The sun core radius is H·0.058·1.05·1.9 ≈ 0.116·H, on top of the glow with radius
            // 0.182·H.
            var sr = H * 0.058 * (0.85 + 0.25 * k) * 1.9;
            g.DrawEllipse(RGrad(sx, sy, sr, ((255, 255, 255), 1, 0), ((255, 255, 255), 1, 0.3), ((255, 255, 248), 0.85, 0.48), ((255, 250, 225), 0.4 * k, 0.7), ((255, 248, 215), 0, 1)), null, new Point(sx, sy), sr, sr);
            g.Pop();
        }
        // The sky bitmap is hz + 3 px tall, matching the rect DrawSky draws it into.
        return Snap(dv, W, hz + 3);
    }

    // 뭉게구름 — 봉우리 덩이를 쌓아 만들고, 흐린 한 장 위에 선명한 한 장을 옅게 겹친다
    private static (BitmapSource, double, double) RenderCumulus(double w, double h, int seed)
    {
        // Seeded per cloud, so each cloud keeps its shape across resizes. The bitmap has a margin
        // of 0.3·h for the blur, and the baseline is at 0.94·h.
        var rnd = Rng(seed);
        var pad = h * 0.3;
        var bas = h * 0.94;
        var bumps = new List<(double x, double y, double r)>();
        // Four to six towers; towers 1 and n−2 are made tallest (0.75–1.0) and the others
        // 0.3–0.75.
        var n = 4 + (int)Math.Floor(rnd() * 3);
        var towers = new List<(double u, double tall, double spread, double lean)>();
        for (var i = 0; i < n; i++)
        {
            var u = 0.1 + 0.8 * (i + 0.2 + 0.6 * rnd()) / n;
            var tall = i == 1 || i == n - 2 ? 0.75 + 0.25 * rnd() : 0.3 + 0.45 * rnd();
            var spread = 0.08 + 0.12 * rnd();
            var lean = (rnd() - 0.5) * 0.5;
            towers.Add((u, tall, spread, lean));
        }
        foreach (var (u, tall, spread, lean) in towers.OrderBy(o => o.u))
        {
            // Towers near the middle rise higher because of the sin(πu) factor.
            var top = h * tall * (0.55 + 0.45 * Math.Sin(Math.PI * u));
            var x = u * w;
            var steps = 6 + (int)Math.Floor(rnd() * 8);
            // Each tower is a climbing chain of 6–13 bumps whose radius shrinks by up to 45%
            // toward the top while x drifts with the lean and noise.
            for (var k = 0; k < steps; k++)
            {
                var t = (double)k / steps;
                var r = h * (0.1 + 0.16 * rnd()) * (1 - 0.45 * t) * (0.6 + tall * 0.6);
                x += (lean + (rnd() - 0.5) * 1.6) * r * 0.6;
                var y = bas - top * t - r * 0.4 + (rnd() - 0.5) * r * 0.5;
                bumps.Add((x, y, r));
                for (int m = 1 + (int)Math.Floor(rnd() * 3), j = 0; j < m; j++)
                {
                    // Angles in (−π, 0] put the one to three satellite bumps on the upper side,
                    // since y points down.
                    var a = -Math.PI * rnd();
                    var dist = r * (0.6 + 0.5 * rnd());
                    var rr = r * (0.25 + 0.45 * rnd());
                    bumps.Add((x + Math.Cos(a) * dist * (1 + spread * 3), y + Math.Sin(a) * dist * 0.8, rr));
                }
            }
        }
        // 밑동을 채우는 낮은 덩이
        for (var i = 0; i < 18; i++)
        {
            // Eighteen low bumps fill the base; their size and lift follow a sine envelope, so
            // they are smaller at the ends.
            var u = 0.03 + 0.94 * rnd();
            var env = Math.Pow(Math.Sin(Math.PI * u), 0.6);
            var r = h * (0.05 + 0.12 * rnd()) * (0.4 + 0.6 * env);
            var y = bas - r * (0.3 + 0.8 * rnd()) - h * 0.05 * env * rnd();
            bumps.Add((u * w, y, r));
        }
        // 가장자리의 작은 몽우리
        for (var i = 0; i < 26; i++)
        {
            // Twenty-six small knobs are placed on the upper rims of random existing bumps,
            // including knobs added in this loop.
            var p = bumps[(int)Math.Floor(rnd() * bumps.Count)];
            var a = -Math.PI * (0.05 + 0.9 * rnd());
            var r = p.r * (0.15 + 0.3 * rnd());
            bumps.Add((p.x + Math.Cos(a) * p.r * 0.95, p.y + Math.Sin(a) * p.r * 0.9, r));
        }
        // The clip line sits at the baseline inside the padded bitmap with up to ±0.5% of h of
        // jitter, which gives the cloud a flat bottom.
        var cut = bas + pad + (rnd() - 0.5) * h * 0.01;
        var shape = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var (x, y, r) in bumps)
            if (y - r < bas)
                shape.Children.Add(new EllipseGeometry(new Point(x + pad, y + pad), r * (1 + 0.15 * Math.Sin(x * 0.7)), r * (0.88 + 0.12 * Math.Cos(y))));
        // Bumps whose top lies below the baseline were skipped; the rest were drawn as ellipses
        // squashed slightly by their own position.
        shape.Freeze();
        var cw = w + pad * 2;
        var ch = h + pad * 2;
        DrawingVisual Paint()
        {
            var v = new DrawingVisual();
            using (var g = v.RenderOpen())
            {
                g.PushClip(new RectangleGeometry(new Rect(0, 0, cw, cut)));
                g.DrawGeometry(Fixed(217, 234, 248, 1), null, shape);
                g.PushClip(shape);
                // Lower bumps (larger y) are lit first, so highlights of bumps higher up paint
                // over them.
                foreach (var (x, y, r) in bumps.OrderByDescending(b => b.y))
                {
                    var br = new RadialGradientBrush
                    {
                        MappingMode = BrushMappingMode.Absolute,
                        GradientOrigin = new Point(pad + x + r * 0.3, pad + y - r * 0.4),
                        Center = new Point(pad + x + r * 0.2, pad + y - r * 0.25),
                        RadiusX = r * 1.1,
                        RadiusY = r * 1.1,
                    };
                    br.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 1), 0));
                    br.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 0.8), 0.55));
                    br.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 0), 1));
                    br.Freeze();
                    g.DrawRectangle(br, null, new Rect(pad + x - r * 1.2, pad + y - r * 1.3, r * 2.4, r * 2.4));
                }
                // Inside the cloud's clip, a blue tint grows toward the base and a second tint
                // fades out from the left edge.
                g.DrawRectangle(VGrad(pad + bas - h * 0.45, pad + bas, ((150, 196, 236), 0, 0), ((140, 190, 235), 0.55, 1)), null, new Rect(0, pad + bas - h * 0.45, cw, h * 0.5));
                g.DrawRectangle(HGradStatic(pad, pad + w * 0.6, ((160, 202, 240), 0.3, 0), ((160, 202, 240), 0, 1)), null, new Rect(0, 0, pad + w * 0.6, ch));
                g.Pop();
                g.Pop();
            }
            return v;
        }
        var blurred = Paint();
        // The same painting is made twice: a Gaussian blur of 3·max(1, 0.013·h) on one copy, and
        // an unblurred copy at 40% on top. This gives soft edges with some detail.
        blurred.Effect = new BlurEffect { Radius = Math.Max(1, h * 0.013) * 3, KernelType = KernelType.Gaussian };
        var host = new ContainerVisual();
        host.Children.Add(blurred);
        var sharp = new ContainerVisual { Opacity = 0.4 };
        sharp.Children.Add(Paint());
        host.Children.Add(sharp);
        // Returns pad and bas so RenderSky can put the baseline at the horizon.
        return (Snap(host, cw, ch), pad, bas);
    }

    // 섬 — 모래톱, 언덕, 풀·바위, 큰 섬의 돌·덤불. 야자 자리를 돌려준다
    private static IEnumerable<Palm> DrawIsland(DrawingContext g, double W, double H, Island I)
    {
        // Draws straight into the sky's context and returns palm positions, since palms are
        // animated later.
        var hz = H * Hz;
        var wI = I.W * W;
        var hI = I.H * H;
        var x0 = I.Cx * W - wI / 2;
        // The seed comes from the centre, so each island redraws the same after resizes: 805 for
        // the big island and 250 for the small one.
        var rnd = Rng((int)Math.Round(I.Cx * 1000) + 5);
        var big = I.W > 0.1;
        // The sand band is 20% of island height on the big island and 30% on the small one.
        var sandH = hI * (big ? 0.2 : 0.3);
        // Peaks as (centre u, width, relative height); HillH takes the highest of their Gaussian
        // humps at each u.
        var pk = big
            ? new (double, double, double)[] { (0.47, 0.17, 1), (0.31, 0.13, 0.66), (0.66, 0.12, 0.8), (0.19, 0.1, 0.34), (0.82, 0.11, 0.46), (0.56, 0.07, 0.62) }
            : new (double, double, double)[] { (0.46, 0.22, 1), (0.62, 0.12, 0.6) };
        // The hill covers only u from uA to uB, leaving bare sand at both ends.
        var uA = big ? 0.06 : 0.12;
        var uB = big ? 0.94 : 0.88;
        var sd = I.Cx * 13;

        // 모래톱
        var sand = new StreamGeometry();
        using (var c = sand.Open())
        {
            // The sand shape follows SandY at 49 points and is closed 1 px below the horizon.
            c.BeginFigure(new Point(XAt(0), hz + 1), true, true);
            for (var i = 0; i <= 48; i++) c.LineTo(new Point(XAt(i / 48.0), SandY(i / 48.0)), true, false);
            c.LineTo(new Point(XAt(1), hz + 1), true, false);
        }
        sand.Freeze();
        g.DrawGeometry(VGrad(hz - sandH, hz, ((252, 228, 178), 1, 0), ((241, 201, 133), 1, 0.6), ((216, 162, 98), 1, 1)), null, sand);
        // The second fill darkens the left end and brightens the right end of the same sand shape.
        g.DrawGeometry(HGradStatic(XAt(0), XAt(1), ((150, 95, 45), 0.2, 0), ((255, 255, 255), 0, 0.55), ((255, 250, 228), 0.6, 1)), null, sand);

        // 언덕 능선
        var ridge = new (double x, double y, double h)[111];
        // 111 ridge samples are kept as (x, top y, hill height) for the smoothing, the shading and
        // the blades along the top.
        for (var i = 0; i <= 110; i++)
        {
            var u = uA + (uB - uA) * i / 110;
            var hh = HillH(u);
            ridge[i] = (XAt(u), FootY(u) - hh, hh);
        }
        var hill = new StreamGeometry();
        using (var c = hill.Open())
        {
            c.BeginFigure(new Point(ridge[0].x, FootY(uA) + 1), true, true);
            // Each sample is used as a control point with midpoints as endpoints, which gives a
            // smooth ridge through the noisy heights.
            for (var i = 1; i < 110; i++)
                c.QuadraticBezierTo(new Point(ridge[i].x, ridge[i].y), new Point((ridge[i].x + ridge[i + 1].x) / 2, (ridge[i].y + ridge[i + 1].y) / 2), true, false);
            c.LineTo(new Point(ridge[110].x, ridge[110].y), true, false);
            c.LineTo(new Point(ridge[110].x, FootY(uB) + 1), true, false);
        }
        hill.Freeze();
        g.DrawGeometry(Fixed(68, 160, 50, 1), null, hill);
        g.PushClip(hill);
        var top = hz - sandH - hI * 1.2;
        var step = wI / 110;
        // 비탈 방향에 따라 밝게·어둡게
        for (var i = 0; i < 110; i++)
        {
            // slope > 0 means the ridge drops to the right there, and such strips get a light
            // green wash; left-facing strips get a dark one. The strip length varies with the hill
            // height and a sine.
            var (px, py, ph) = ridge[i];
            var slope = Math.Clamp((ridge[i + 1].y - ridge[Math.Max(0, i - 1)].y) / (2 * step) * 2.2, -1, 1);
            var shade = ph * (0.55 + 0.25 * Math.Sin(i * 0.7 + sd));
            // Strips shorter than 1 px are skipped.
            if (shade < 1) continue;
            var br = slope > 0
                ? VGrad(py, py + shade, ((185, 232, 95), 0.6 * slope, 0), ((185, 232, 95), 0, 1))
                : VGrad(py, py + shade, ((28, 92, 34), -0.5 * slope, 0), ((28, 92, 34), 0, 1));
            g.DrawRectangle(br, null, new Rect(px - 0.5, py - 1, step + 1, shade + 1));
        }
        // 골짜기 줄
        for (var i = 0; i < (big ? 9 : 3); i++)
        {
            // Gullies are placed only where the hill reaches at least 25% of island height, and
            // each runs from near the top down to the foot.
            var u = uA + (uB - uA) * (0.1 + 0.8 * rnd());
            var hh = HillH(u);
            if (hh < hI * 0.25) continue;
            var sx = XAt(u); var sy = FootY(u) - hh * 0.85;
            var wob = wI * 0.012 * (rnd() - 0.5);
            var pw = Math.Max(0.6, hI * (0.025 + 0.02 * rnd()));
            var gully = new StreamGeometry();
            using (var c = gully.Open())
            {
                c.BeginFigure(new Point(sx, sy), false, false);
                c.BezierTo(new Point(sx - wI * 0.01 + wob, sy + hh * 0.3), new Point(sx + wob * 2, sy + hh * 0.55), new Point(sx - wI * 0.012, FootY(u)), true, false);
            }
            gully.Freeze();
            g.DrawGeometry(null, RoundPen(Fixed(30, 95, 36, 0.32), pw), gully);
        }
        // 바위와 그 밑의 풀
        foreach (var (ru, rh) in big ? new[] { (0.47, 0.8), (0.66, 0.72), (0.34, 0.55) } : new[] { (0.46, 0.75) })
        {
            // Rocks sit at fixed fractions up the hill; the seeded jitter only widens or narrows
            // their outline.
            var hh = HillH(ru);
            var rx = XAt(ru);
            var ry = FootY(ru) - hh * rh;
            var rr = hI * 0.045;
            var rock = new (double, double)[] { (-1, 0.1), (-0.55, -0.55), (0.1, -0.7), (0.7, -0.35), (1, 0.2), (0.3, 0.45), (-0.5, 0.4) }
                .Select(q => new Point(rx + q.Item1 * rr * (0.9 + 0.2 * rnd()), ry + q.Item2 * rr * 0.8)).ToArray();
            g.DrawGeometry(Fixed(140, 138, 120, 1), null, Poly(rock));
            g.DrawGeometry(Fixed(189, 184, 160, 1), null, Poly(new Point(rx - rr * 0.5, ry - rr * 0.45), new Point(rx + rr * 0.1, ry - rr * 0.56), new Point(rx + rr * 0.65, ry - rr * 0.25), new Point(rx + rr * 0.1, ry - rr * 0.05)));
            var tuft = new StreamGeometry();
            using (var c = tuft.Open())
                for (var k = -3; k <= 3; k++)
                {
                    var bx = rx + k * rr * 0.32;
                    c.BeginFigure(new Point(bx, ry + rr * 0.5), false, false);
                    var ex = bx + (rnd() - 0.5) * rr * 0.3;
                    c.LineTo(new Point(ex, ry + rr * (0.05 - 0.25 * rnd())), true, false);
                }
            tuft.Freeze();
            g.DrawGeometry(null, RoundPen(Fixed(63, 150, 47, 1), Math.Max(0.5, rr * 0.18)), tuft);
        }
        // 위는 햇빛, 아래는 그늘
        g.DrawRectangle(VGrad(top, hz, ((200, 240, 110), 0.2, 0), ((0, 0, 0), 0, 0.7), ((20, 70, 25), 0.4, 1)), null, new Rect(x0, top, wI, hz - top));
        // 비탈의 풀포기
        for (var i = 0; i < (big ? 70 : 14); i++)
        {
            // Grass tufts are skipped on nearly flat ground (under 8% of island height). The fill
            // is still clipped to the hill shape here.
            var u = uA + (uB - uA) * rnd();
            var hh = HillH(u);
            if (hh < hI * 0.08) continue;
            var gx = XAt(u);
            var gy = FootY(u) - hh * (0.15 + 0.75 * rnd());
            var gs = hI * (0.05 + 0.05 * rnd());
            var col = rnd() < 0.5 ? Fixed(142, 209, 74, 1) : Fixed(44, 125, 42, 1);
            var blades = new StreamGeometry();
            using (var c = blades.Open())
                for (var k = -2; k <= 2; k++)
                {
                    c.BeginFigure(new Point(gx + k * gs * 0.12, gy), false, false);
                    c.LineTo(new Point(gx + k * gs * 0.3, gy - gs * (1 - Math.Abs(k) * 0.2)), true, false);
                }
            blades.Freeze();
            g.DrawGeometry(null, RoundPen(col, Math.Max(0.5, gs * 0.14)), blades);
        }
        g.Pop();
        // 능선 위로 삐죽한 풀
        for (var i = 0; i < 110; i++)
        {
            // These blades are drawn after the clip is popped, so they can stick up past the ridge
            // line.
            var (px, py, ph) = ridge[i];
            if (ph < hI * 0.03) continue;
            var gs = hI * (0.045 + 0.04 * rnd());
            // Blades right of 45% of the island use the lighter green.
            var lit = px > XAt(0.45);
            var blades = new StreamGeometry();
            using (var c = blades.Open())
                for (var k = 0; k < 3; k++)
                {
                    var bx = px + (k - 1) * gs * 0.25 + (rnd() - 0.5) * gs * 0.2;
                    c.BeginFigure(new Point(bx, py + gs * 0.3), false, false);
                    var ex = bx + (rnd() - 0.45) * gs * 0.5;
                    c.LineTo(new Point(ex, py - gs * (0.6 + 0.5 * rnd())), true, false);
                }
            blades.Freeze();
            g.DrawGeometry(null, RoundPen(lit ? Fixed(143, 212, 76, 1) : Fixed(62, 150, 47, 1), Math.Max(0.5, gs * 0.16)), blades);
        }
        if (big)
        {
            // 모래톱의 돌
            foreach (var (su, ss) in new[] { (0.13, 0.13), (0.47, 0.1), (0.88, 0.11), (0.62, 0.07) })
            {
                // Stones sit in the sand band and use a clockwise half-ellipse from left to right,
                // which bulges upward.
                var sr = hI * ss;
                var sx = XAt(su);
                var sy = SandY(su) + sandH * 0.62;
                var stone = new StreamGeometry();
                using (var c = stone.Open())
                {
                    c.BeginFigure(new Point(sx - sr * 1.3, sy), true, true);
                    c.ArcTo(new Point(sx + sr * 1.3, sy), new Size(sr * 1.3, sr * 0.85), 0, false, SweepDirection.Clockwise, true, false);
                }
                stone.Freeze();
                g.DrawGeometry(Fixed(138, 79, 51, 1), null, stone);
                g.PushTransform(new RotateTransform(-0.2 * 180 / Math.PI, sx + sr * 0.3, sy - sr * 0.35));
                g.DrawEllipse(Fixed(196, 127, 82, 1), null, new Point(sx + sr * 0.3, sy - sr * 0.35), sr * 0.7, sr * 0.4);
                g.Pop();
                var crack = new StreamGeometry();
                using (var c = crack.Open())
                {
                    c.BeginFigure(new Point(sx - sr * 0.4, sy - sr * 0.7), false, false);
                    c.LineTo(new Point(sx - sr * 0.1, sy - sr * 0.3), true, false);
                    c.LineTo(new Point(sx - sr * 0.3, sy), true, false);
                }
                crack.Freeze();
                g.DrawGeometry(null, RoundPen(Fixed(70, 35, 20, 0.6), Math.Max(0.4, sr * 0.08)), crack);
            }
            // 덤불
            foreach (var fu in new[] { 0.27, 0.42, 0.6, 0.77, 0.08 })
            {
                // Each bush is seven curved strokes fanning ±0.9 rad around straight up from a
                // point just above the hill foot, in alternating greens.
                var fx = XAt(fu);
                var fy = FootY(fu) - hI * 0.02;
                var fs = hI * (0.13 + 0.06 * rnd());
                for (var k = 0; k < 7; k++)
                {
                    var ang = -Math.PI / 2 + (k - 3) * 0.3;
                    var leaf = new StreamGeometry();
                    using (var c = leaf.Open())
                    {
                        c.BeginFigure(new Point(fx + (k - 3) * fs * 0.05, fy), false, false);
                        c.QuadraticBezierTo(new Point(fx + Math.Cos(ang) * fs * 0.5, fy + Math.Sin(ang) * fs * 0.8), new Point(fx + Math.Cos(ang) * fs * 1.1, fy + Math.Sin(ang) * fs * 0.9), true, false);
                    }
                    leaf.Freeze();
                    g.DrawGeometry(null, RoundPen(k % 2 == 1 ? Fixed(108, 191, 58, 1) : Fixed(47, 138, 44, 1), Math.Max(0.5, fs * 0.09)), leaf);
                }
            }
        }
        // 물가 선
        var lw = Math.Max(1, H * 0.0016);
        g.DrawRectangle(Fixed(200, 150, 90, 0.5), null, new Rect(XAt(0.02), hz - lw, wI * 0.96, lw));
        // Palms stand a quarter of the sand band below the sand top. Their height is the tuple
        // value times the full screen height, so palms on both islands scale with the screen.
        return I.Palms.Select(p => new Palm { X = XAt(p.u), Y = SandY(p.u) + sandH * 0.25, H = p.v * H, Lean = p.h, Ph = p.seed }).ToList();

        double XAt(double u) => x0 + u * wI;
        // A dome-shaped sand top, sin^0.45 so the sides are steep, with an 8% ripple that depends
        // on the island centre; it is zero at u 0 and 1.
        double SandY(double u) => hz - sandH * Math.Pow(Math.Max(0, Math.Sin(Math.PI * u)), 0.45) * (1 + 0.08 * Math.Sin(u * 17 + I.Cx * 9));
        // The hill starts 40% of the sand band below the sand surface.
        double FootY(double u) => SandY(u) + sandH * 0.4;
        double HillH(double u)
        {
            var t = (u - uA) / (uB - uA);
            // Outside uA–uB the hill has no height, so the ridge ends meet the foot.
            if (t <= 0 || t >= 1) return 0;
            double hv = 0;
            foreach (var (cu, cw, ch) in pk)
            {
                var q = (u - cu) / cw;
                hv = Math.Max(hv, hI * ch * Math.Exp(-q * q * (1.1 + 0.4 * Math.Sin(cu * 31))));
            }
            hv *= 1 + 0.07 * Math.Sin(u * 23 + sd) + 0.05 * Math.Sin(u * 47 + sd * 2) + 0.025 * Math.Sin(u * 97 + sd);
            // The sin^0.55 taper pulls heights to zero at both ends of the hill span.
            return hv * Math.Pow(Math.Sin(Math.PI * t), 0.55);
        }
    }

    // 햇빛 길 — 수평선에서 아래로 가늘게 흩어지는 빛 줄
    private static (BitmapSource sprite, double h) RenderSunPath(double W, double H)
    {
        // The bitmap spans from the horizon down to 0.79·H.
        var hz = H * Hz;
        var ph = H * 0.79 - hz;
        var cx = W * SunX;
        var dv = new DrawingVisual();
        using (var g = dv.RenderOpen())
            for (var i = 0; i < 44; i++)
            {
                // Forty-four strips, each 2·hw wide and overlapping the next by 0.6 px. The
                // half-width grows from 2.2% to about 12% of W, and alpha fades as (1 − t)^1.2
                // with a flicker between 0.5 and 1.
                var t = i / 44.0;
                var hw = W * (0.022 + 0.1 * t);
                var a = Math.Pow(1 - t, 1.2) * (0.5 + 0.5 * Math.Abs(Math.Sin(i * 2.7)));
                g.DrawRectangle(HGradStatic(cx - hw, cx + hw, ((255, 248, 215), 0, 0), ((255, 250, 222), a, 0.5), ((255, 248, 215), 0, 1)), null, new Rect(cx - hw, t * ph, hw * 2, ph / 44 + 0.6));
            }
        // Returns the height with the bitmap, because DrawSea needs it for its drawing rect.
        return (Snap(dv, W, ph), ph);
    }

    // 산호 띠 — 가지·부채·뇌·관 산호를 그리고 물빛을 살짝 덮는다
    private static BitmapSource RenderCoral(double W, double H)
    {
        // Coral is placed in full-screen coordinates and then shifted up by 0.7·H, so the band
        // bitmap starts at that line.
        var top = H * 0.7;
        var rnd = Rng(99);
        var group = new DrawingGroup();
        using (var g = group.Open())
        {
            g.PushTransform(new TranslateTransform(0, -top));
            Bush(W * 0.195, H * 0.915, H * 0.075, (255, 111, 168), (255, 208, 228));
            Fan(W * 0.25, H * 0.922, H * 0.06, (255, 138, 61));
            Brain(W * 0.163, H * 0.93, H * 0.022, (255, 210, 63));
            Tubes(W * 0.302, H * 0.936, H * 0.05, (185, 139, 255), (107, 63, 196));
            Brain(W * 0.4, H * 0.94, H * 0.016, (255, 127, 182));
            Bush(W * 0.615, H * 0.93, H * 0.055, (176, 124, 255), (236, 220, 255));
            Brain(W * 0.655, H * 0.936, H * 0.018, (255, 177, 63));
            Tubes(W * 0.795, H * 0.936, H * 0.04, (255, 224, 102), (224, 162, 26));
            Fan(W * 0.832, H * 0.922, H * 0.065, (255, 95, 122));
            Bush(W * 0.972, H * 0.925, H * 0.06, (255, 138, 61), (255, 224, 176));
            g.Pop();

            // 가지 하나 — 끝에서 두세 갈래로 다시 갈라진다
            void Branch(double x, double y, double a, double len, double wd, int depth, Brush col, Brush tip)
            {
                // Each segment bends slightly off its direction, and the recursion continues until
                // depth 0, where a tip dot is drawn.
                var ex = x + Math.Cos(a) * len;
                var ey = y + Math.Sin(a) * len;
                var seg = new StreamGeometry();
                using (var sc = seg.Open())
                {
                    sc.BeginFigure(new Point(x, y), false, false);
                    sc.QuadraticBezierTo(new Point(x + Math.Cos(a + 0.3) * len * 0.5, y + Math.Sin(a + 0.3) * len * 0.5), new Point(ex, ey), true, false);
                }
                seg.Freeze();
                g.DrawGeometry(null, RoundPen(col, wd), seg);
                if (depth > 0)
                {
                    // Two children, or three with probability 0.35, spread 0.55 rad apart. Their
                    // angles are clamped to between −π + 0.35 and −0.35 so every branch keeps
                    // pointing upward; they are 68–80% as long and 72% as thick.
                    for (int n = 2 + (rnd() < 0.35 ? 1 : 0), i = 0; i < n; i++)
                    {
                        var na = Math.Clamp(a + (i - (n - 1) / 2.0) * 0.55 + (rnd() - 0.5) * 0.25, -Math.PI + 0.35, -0.35);
                        Branch(ex, ey, na, len * (0.68 + rnd() * 0.12), wd * 0.72, depth - 1, col, tip);
                    }
                    return;
                }
                g.DrawEllipse(tip, null, new Point(ex, ey), wd * 0.75, wd * 0.75);
            }

            // 부채 산호
            void Fan(double x, double y, double h, (int, int, int) c)
            {
                // A translucent fan outline through 17 points on an upper arc, 11 curved ribs from
                // the base, and two concentric arcs.
                var solid = Fixed(c, 1);
                var pts = new List<Point> { new(x, y) };
                for (var i = 0; i <= 16; i++)
                {
                    var a = -Math.PI * (0.88 - 0.76 * i / 16.0);
                    var r = h * (0.92 + 0.12 * rnd());
                    pts.Add(new Point(x + Math.Cos(a) * r * 0.85, y + Math.Sin(a) * r));
                }
                g.DrawGeometry(Fixed(c, 0.5), null, Poly(pts.ToArray()));
                var ribs = new StreamGeometry();
                using (var sc = ribs.Open())
                    for (var i = 0; i <= 10; i++)
                    {
                        var a = -Math.PI * (0.86 - 0.72 * i / 10.0);
                        sc.BeginFigure(new Point(x, y), false, false);
                        sc.QuadraticBezierTo(new Point(x + Math.Cos(a) * h * 0.4, y + Math.Sin(a) * h * 0.55), new Point(x + Math.Cos(a) * h * 0.8, y + Math.Sin(a) * h * 0.95), true, false);
                    }
                ribs.Freeze();
                g.DrawGeometry(null, new Pen(solid, Math.Max(1, h * 0.035)), ribs);
                var arcs = new StreamGeometry();
                using (var sc = arcs.Open())
                    foreach (var k in new[] { 0.45, 0.7 })
                    {
                        var rx = h * 0.85 * k;
                        var ry = h * k;
                        var a0 = -Math.PI * 0.86;
                        var a1 = -Math.PI * 0.14;
                        sc.BeginFigure(new Point(x + rx * Math.Cos(a0), y + ry * Math.Sin(a0)), false, false);
                        sc.ArcTo(new Point(x + rx * Math.Cos(a1), y + ry * Math.Sin(a1)), new Size(rx, ry), 0, false, SweepDirection.Clockwise, true, false);
                    }
                arcs.Freeze();
                g.DrawGeometry(null, new Pen(Fixed(c, 0.7), Math.Max(0.6, h * 0.018)), arcs);
            }

            // 뇌 산호(반구 + 주름)
            void Brain(double x, double y, double r, (int, int, int) c)
            {
                // The gradient origin is offset up and right so each dome is lit from that side.
                var fill = new RadialGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    GradientOrigin = new Point(x + r * 0.3, y - r * 0.55),
                    Center = new Point(x, y),
                    RadiusX = r * 1.1,
                    RadiusY = r * 1.1,
                };
                fill.GradientStops.Add(new GradientStop(Color.FromRgb(255, 243, 176), 0));
                fill.GradientStops.Add(new GradientStop(Rgba(c, 1), 0.5));
                fill.GradientStops.Add(new GradientStop(Rgba((120, 60, 40), 0.9), 1));
                fill.Freeze();
                var dome = new StreamGeometry();
                using (var sc = dome.Open())
                {
                    sc.BeginFigure(new Point(x - r, y), true, true);
                    sc.ArcTo(new Point(x + r, y), new Size(r, r * 0.78), 0, false, SweepDirection.Clockwise, true, false);
                }
                dome.Freeze();
                g.DrawGeometry(fill, null, dome);
                var ridges = new StreamGeometry();
                using (var sc = ridges.Open())
                    for (var m = 1; m <= 3; m++)
                        for (var n = 0; n <= 14; n++)
                        {
                            // Angles π to 2π trace the upper half, since y points down: three wavy
                            // ridge lines at a quarter, half and three quarters of the radius.
                            var a = Math.PI + Math.PI * n / 14;
                            var rr = r * m / 4 * (1 + 0.08 * Math.Sin(n * 2.3 + m));
                            var p = new Point(x + Math.Cos(a) * rr, y + Math.Sin(a) * rr * 0.78);
                            if (n == 0) sc.BeginFigure(p, false, false); else sc.LineTo(p, true, false);
                        }
                ridges.Freeze();
                g.DrawGeometry(null, new Pen(Fixed(120, 60, 30, 0.4), Math.Max(0.6, r * 0.06)), ridges);
            }

            // 관 산호 다섯 대
            void Tubes(double x, double y, double h, (int, int, int) c, (int, int, int) dark)
            {
                // Five tubes spaced 0.17·h apart, 45–100% of h tall, each with a dark oval mouth
                // on top.
                for (var i = 0; i < 5; i++)
                {
                    var tx = x + (i - 2) * h * 0.17;
                    var th = h * (0.45 + 0.55 * rnd());
                    var tw = h * 0.13;
                    var tube = new StreamGeometry();
                    using (var sc = tube.Open())
                    {
                        sc.BeginFigure(new Point(tx - tw / 2, y), true, true);
                        sc.LineTo(new Point(tx - tw / 2, y - th), true, false);
                        sc.ArcTo(new Point(tx + tw / 2, y - th), new Size(tw / 2, tw * 0.25), 0, false, SweepDirection.Clockwise, true, false);
                        sc.LineTo(new Point(tx + tw / 2, y), true, false);
                    }
                    tube.Freeze();
                    g.DrawGeometry(HGradStatic(tx - tw / 2, tx + tw / 2, (c, 1, 0), (dark, 1, 1)), null, tube);
                    g.DrawEllipse(Fixed(dark, 1), null, new Point(tx, y - th), tw * 0.36, tw * 0.15);
                }
            }

            // 가지 산호 덤불(세 줄기)
            void Bush(double x, double y, double h, (int, int, int) c, (int, int, int) tip)
            {
                // Three stems from depth 3 give at most 1 + 3 + 9 + 27 = 40 segments each, so a
                // bush has up to 120 segments.
                Brush col = Fixed(c, 1);
                Brush tipBrush = Fixed(tip, 1);
                for (var i = 0; i < 3; i++)
                    Branch(x + (i - 1) * h * 0.12, y, -Math.PI / 2 + (i - 1) * 0.4, h * 0.3, h * 0.07, 3, col, tipBrush);
            }
        }
        group.Freeze();
        var cw = W;
        var ch = H * 0.3;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, cw, ch)));
            dc.DrawDrawing(group);
            // Using the coral drawing itself as the opacity mask, mapped 1:1 by the absolute
            // viewbox and viewport, puts the water tint only on coral pixels.
            dc.PushOpacityMask(new DrawingBrush(group)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, cw, ch),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, cw, ch),
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            });
            dc.DrawRectangle(Fixed(70, 180, 210, 0.12), null, new Rect(0, 0, cw, ch));
            dc.Pop();
            dc.Pop();
        }
        return Snap(dv, cw, ch);
    }

    /// <summary>
    /// Two half-circle arcs with stroke off make a filled circle figure that can be added to a
    /// shared stream geometry.
    /// </summary>
    private static void Circle(StreamGeometryContext c, double x, double y, double r)
    {
        c.BeginFigure(new Point(x + r, y), true, true);
        c.ArcTo(new Point(x - r, y), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
        c.ArcTo(new Point(x + r, y), new Size(r, r), 0, false, SweepDirection.Clockwise, false, false);
    }

    // 시드 고정 난수(0 이상 1 미만)
    private static Func<double> Rng(int seed)
    {
        // The state is a captured int that advances by a fixed odd step with each call; overflow
        // wraps in the default unchecked context. The mixed 32 bits are divided by 2^32, giving
        // values in [0, 1). The same seed gives the same sequence.
        var a = seed;
        return () =>
        {
            a += 1831565813;
            var t = (a ^ (a >>> 15)) * (1 | a);
            t = (t + (t ^ (t >>> 7)) * (61 | t)) ^ t;
            return (uint)(t ^ (t >>> 14)) / 4294967296.0;
        };
    }

    /// <summary>
    /// Absolute mapping: stop offsets refer to the pixel range y0–y1, not to the shape's bounds.
    /// </summary>
    private static Brush VGrad(double y0, double y1, params ((int, int, int) c, double a, double p)[] stops)
    {
        var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, y0), EndPoint = new Point(0, y1) };
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(Rgba(s.c, s.a), s.p));
        b.Freeze(); return b;
    }

    private static Brush HGradStatic(double x0, double x1, params ((int, int, int) c, double a, double p)[] stops)
    {
        var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(x0, 0), EndPoint = new Point(x1, 0) };
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(Rgba(s.c, s.a), s.p));
        b.Freeze(); return b;
    }

    /// <summary>
    /// Only used for the fish bodies, in fish unit space.
    /// </summary>
    private static Brush VGradStatic(double y0, double y1, (int, int, int) c0, (int, int, int) c1) => VGrad(y0, y1, (c0, 1, 0), (c1, 1, 1));

    private static Brush RGrad(double cx, double cy, double r, params ((int, int, int) c, double a, double p)[] stops)
    {
        var b = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(cx, cy), GradientOrigin = new Point(cx, cy), RadiusX = r, RadiusY = r };
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(Rgba(s.c, s.a), s.p));
        b.Freeze(); return b;
    }

    // 도형 크기에 맞춰 늘어나는 방사형 그라데이션
    private static Brush RGradUnit(params ((int, int, int) c, double a, double p)[] stops)
    {
        // Relative mapping with the default centre and radius, so it fills whatever shape it
        // paints.
        var b = new RadialGradientBrush();
        foreach (var s in stops) b.GradientStops.Add(new GradientStop(Rgba(s.c, s.a), s.p));
        b.Freeze(); return b;
    }

    /// <summary>
    /// The bitmap is at least 1×1 and rounds the size up at 96 dpi, so one unit maps to one pixel.
    /// </summary>
    private static BitmapSource Snap(Visual v, double w, double h)
    {
        var host = new ContainerVisual(); host.Children.Add(v);
        var bmp = new RenderTargetBitmap((int)Math.Max(1, Math.Ceiling(w)), (int)Math.Max(1, Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(host); bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Needs at least one point, since p[0] starts the figure; the shape is closed and filled.
    /// </summary>
    private static Geometry Poly(params Point[] p)
    {
        var g = new StreamGeometry();
        using (var cx = g.Open()) { cx.BeginFigure(p[0], true, true); cx.PolyLineTo(p.Skip(1).ToList(), true, true); }
        g.Freeze(); return g;
    }

    private static Pen RoundPen(Brush b, double w) { var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; p.Freeze(); return p; }

    // ---------- 공유 브러시 ----------
    // 알파를 64단계로 묶어 같은 색 브러시를 다시 쓴다
    private SolidColorBrush Solid(int r, int g, int b, double a)
    {
        // Alpha is quantized to 64ths: a = 0.55 becomes q = 35 and alpha 0.546875. The same colour
        // and step always returns the same frozen brush.
        var q = Math.Clamp((int)Math.Round(a * 64), 0, 64);
        var key = (long)r << 24 | (long)g << 16 | (long)b << 8 | q;
        return _solids.TryGetValue(key, out var v) ? v : _solids[key] = Fixed((r, g, b), q / 64.0);
    }

    // ---------- 색 ----------
    private static Color Rgba((int r, int g, int b) c, double a) => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);
    /// <summary>
    /// Frozen brushes can be shared by all instances and drawing calls and are not copied for
    /// change tracking.
    /// </summary>
    private static SolidColorBrush Fixed((int r, int g, int b) c, double a) { var brush = new SolidColorBrush(Rgba(c, a)); brush.Freeze(); return brush; }
    private static SolidColorBrush Fixed(int r, int g, int b, double a) => Fixed((r, g, b), a);
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    private sealed record Island(double Cx, double W, double H, (double u, double v, double h, double seed)[] Palms);

    /// <summary>
    /// X and Y are screen fractions, Per is the flash period in seconds, Ph the phase offset in
    /// cycles, Last the previous cycle fraction, and Sz a size factor.
    /// </summary>
    private sealed class Glint { public double X, Y, Per, Ph, Last, Sz; public bool Hot; }
    private sealed class Fish { public bool Yb; public double X, Y, Dir, L, V, Ph; }
    private sealed class Gull { public double Dx, Dy, S, Ph; }
    private sealed class Palm { public double X, Y, H, Lean, Ph; }
    /// <summary>
    /// Splash drops work in pixels: Y0 is the spawn height that Tick uses to decide when a falling
    /// drop is gone.
    /// </summary>
    private sealed class Splash { public double X, Y, Y0, Vx, Vy, R; }
    /// <summary>
    /// T is age in seconds, and the ring is removed after 1.3 s.
    /// </summary>
    private sealed class Ring { public double X, Y, T; }
}

/*
 * Animates and paints a rainbow-weather scene in WPF. Tick advances time-driven simulations: rain
 * streaks, dripping pier drops, water glints, a swimming whale with spouts, and a gull flock. Draw
 * paints the sky, sea or front layer into the caller's DrawingContext. Sprites that don't depend
 * on size are built once by EnsureStatic; backgrounds that do are rebuilt by EnsureSized, keyed on
 * the size that Tick stores. Surf supplies the animated water line that drips, spray, glints,
 * whale clipping and wave drawing all share. DrawPier and DrawBoat paint in their own fixed canvas
 * pixels, and nothing is painted until Tick has recorded a view of at least 10 px.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Scenes.Engine;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Scenes.Rainbow;

/// <summary>
/// 무지개 날씨 장면.
///
/// 구성: ① 하늘 — 하늘 그라데이션과 무지개(흐림 처리된 두 겹 띠).
///       ② 바다 — 무지개 반사, 수평선 안개, 물결 두 겹, 반짝임, 고래(물 위·물속), 빗줄기.
///       ③ 앞 — 갈매기 떼.
///       부두·배 위의 물방울은 각자의 캔버스 좌표로 따로 그린다.
/// </summary>
public sealed class RainbowWeather
{
    private const double Vivid   = 0.85;   // 무지개·물방울 불투명도
    private const double Spark   = 0.7;    // 반짝임 세기
    private const double Waves   = 0.45;   // 물결 세기
    private const double Hz      = 0.671;  // 수평선 높이(화면 높이 비율)
    private const double RbCx    = 0.83;   // 무지개 중심 x(너비 비율)
    private const double RbR     = 0.175;  // 무지개 반지름(너비 비율)
    private const double RbBw    = 0.03;   // 무지개 띠 폭(너비 비율)
    /// <summary>
    /// Upper bound on live rain streaks. A new streak is added only at a scheduled time and only
    /// while fewer than this many exist.
    /// </summary>
    private const int    MaxRain = 6;
    /// <summary>
    /// Design canvas size. Pier and sail drop positions are stored as fractions of it and converted
    /// to their own canvas pixels in Init.
    /// </summary>
    private const double DesignW = 1920, DesignH = 1085.6;
    /// <summary>
    /// PierTop enters the scene-to-pier offset in Tick (H*2/3 - PierTop). PierShift is subtracted
    /// from scaled pier drop y values.
    /// </summary>
    private const double PierTop = 86, PierShift = 643.7;
    /// <summary>
    /// Boat canvas origin and scale in design pixels, used by BoatPt. For example, x 0.482 gives
    /// (0.482*1920 - 700) / 1.0639 ≈ 211.9.
    /// </summary>
    private const double BoatX0  = 700, BoatY0 = 308.7, BoatScale = 1.0639;
    /// <summary>
    /// The same count sets the strips cut in MakeWhale, the WhaleN+1 spine points in WhalePose and
    /// the segment indexing in At.
    /// </summary>
    private const int    WhaleN  = 30;     // 고래 몸 줄 수
    /// <summary>
    /// Fin placement: u is the position along the spine, v the position across the body height (0.5
    /// = centre line), and Ox/Oy the pivot pixel inside the fin image. Flip in DrawWhaleBody uses
    /// these values.
    /// </summary>
    private const double FinU = 0.367,  FinV = 0.71475, FinOx = 24, FinOy = 18;
    /// <summary>
    /// The far fin uses the same meanings. It is drawn first, so the body strips cover it.
    /// </summary>
    private const double FarU = 0.2276, FarV = 0.81967, FarOx = 58, FarOy = 16;
    /// <summary>
    /// The gull image is cut into 12 columns by 5 rows of cells, and each cell is moved on its own
    /// to bend the wings.
    /// </summary>
    private const int    GullNx = 12, GullNy = 5;
    /// <summary>
    /// Pier-canvas y where a hanging drip begins to form (state 1 in DrawPier).
    /// </summary>
    private const double DripY0 = 58.6832;

    // ---------- 상태 ----------

    private double    _s;                       // 장면 시간
    /// <summary>
    /// Last accepted view width. A change of more than 0.5 px resets rain, spray and the
    /// sized-picture key.
    /// </summary>
    private double    _w;
    private double    _h;
    private double    _boatS;                   // 배 전용 시간
    /// <summary>
    /// Flock centre as fractions of width and height, plus a vertical drift rate that is eased
    /// toward a target in Tick.
    /// </summary>
    private double    _flockX;
    private double    _flockY;
    private double    _flockVy;
    /// <summary>
    /// Scene time after which the next rain streak may spawn.
    /// </summary>
    private double    _nextRain;
    /// <summary>
    /// Emergence fade. It is set to 1 when the whale wraps back to the right and falls to 0 over
    /// 3.5 s. WhalePose turns it into extra dive depth.
    /// </summary>
    private double    _whEm;
    /// <summary>
    /// Scene time when a spout may next start, and end time of the current spout (1.3 s after its
    /// start).
    /// </summary>
    private double    _whNextB, _whSpoutEnd;
    /// <summary>
    /// Previous Tick time. -1 means none yet, so the first dt is 0.
    /// </summary>
    private double    _last = -1;
    /// <summary>
    /// First time seen by any of the three Tick methods; it anchors both _s and _boatS.
    /// </summary>
    private double    _t0   = -1;
    /// <summary>
    /// Whale x as a width fraction. It moves left from 0.91 and wraps at 0.06.
    /// </summary>
    private double    _whX  = 0.91;
    private readonly Random _r = new();
    /// <summary>
    /// Drops hold positions already converted to boat or pier canvas pixels.
    /// </summary>
    private readonly List<Drop> _sailDrops = new(), _pierDrops = new();
    private readonly List<Drip> _drips     = new();
    private readonly List<Glint> _glints   = new();
    private readonly List<Gull> _gulls     = new();
    private readonly List<RainDrop> _rain  = new();
    private readonly List<Spray> _spray    = new();

    // ---------- 그림 ----------
    private BitmapSource? _sparkSp, _dropSp;
    /// <summary>
    /// Bitmaps sized to the view, rebuilt in EnsureSized when the size key changes. _reflectH is
    /// the reflection bitmap's pixel height.
    /// </summary>
    private BitmapSource? _bg, _rainbow, _reflect;
    private double _reflectH;
    /// <summary>
    /// Stays null if the gull picture fails to load; DrawGulls then draws nothing.
    /// </summary>
    private CroppedBitmap[,]? _gullCells;
    /// <summary>
    /// Above-water art and tinted under-water art. If _whale is null, spout simulation is skipped;
    /// if either is null, DrawWhale skips the body.
    /// </summary>
    private WhaleArt?     _whale, _whaleUnder;
    /// <summary>
    /// Set before building starts, so a load failure leaves gulls or whale null for good instead of
    /// retrying on every draw.
    /// </summary>
    private bool   _staticReady;
    /// <summary>
    /// Rounded size string such as 1920x1086. Null forces EnsureSized to rebuild.
    /// </summary>
    private string?  _sizeKey;
    private Brush?   _mistBand;
    private Brush?   _backFill, _frontFill;
    /// <summary>
    /// Height-to-width ratio of the gull picture. It is replaced by the real ratio once the image
    /// loads.
    /// </summary>
    private double        _gullAspect = 0.38125;
    /// <summary>
    /// Brush cache keyed by colour and 64-step alpha; see Solid.
    /// </summary>
    private readonly Dictionary<long, SolidColorBrush> _solids = new();
    /// <summary>
    /// Pen cache keyed by colour index, quarter-pixel width and 32-step alpha; see PenOf.
    /// </summary>
    private readonly Dictionary<(int, int, int), Pen> _pens = new();

    /// <summary>
    /// Seeds glints, drop tables, drips and gulls. All pictures wait until the first draw call.
    /// </summary>
    public RainbowWeather()
    {
        Init();
    }

    // ---------- 초기화 ----------

    private double R() => _r.NextDouble();

    /// <summary>디자인 좌표(비율) → 배 캔버스 좌표.</summary>
    private static (double x, double y) BoatPt(double x, double y) =>
        ((x * DesignW - BoatX0) / BoatScale, (y * DesignH - BoatY0) / BoatScale);

    /// <summary>
    /// Fills the simulation lists once. Every random value comes from _r, so each instance gets its
    /// own layout.
    /// </summary>
    private void Init()
    {
        // 46 glints, each with a random start phase so their flashes are spread out.
        for (int i = 0; i < 46; i++) _glints.Add(NewGlint(new Glint(), R()));

        // Sail drops are converted from design fractions to boat canvas pixels. Each gets a size
        // factor of 0.8..1.4, a flash period of 3..7 s and a random phase.
        foreach (var (x, y) in SailDrops)
        {
            (double bx, double by) = BoatPt(x, y);
            _sailDrops.Add(new Drop { X = bx, Y = by, Sz = 0.8 + R() * 0.6, Per = 3 + R() * 4, Ph = R() });
        }
        // Pier drop x scales straight to design pixels; y is shifted up by PierShift, e.g.
        // 0.6362*1085.6 - 643.7 ≈ 47.0. A size of 0 means a random 0.8..1.4; the last two entries
        // use 0.7.
        foreach (var (x, y, size) in PierDrops)
            _pierDrops.Add(new Drop
            {
                X = x * DesignW, Y = y * DesignH - PierShift,
                Sz = size > 0 ? size : 0.8 + R() * 0.6, Per = 3 + R() * 4, Ph = R()
            });

        // Negative timers stagger the two drips. State 0 waits until T passes 0, so the first drip
        // starts forming after 1.5 s and the second after 4.5 s.
        _drips.Add(new Drip { X = 232.32, T = -1.5 });
        _drips.Add(new Drip { X = 174.72, T = -4.5 });

        // init=true places the first flock at x 0.15, so gulls are on screen from the start.
        NewFlock(true);
        // Three gulls placed relative to the flock centre, with sizes as fractions of height and
        // different motion phases.
        foreach (var (dx, dy, s, ph) in new[] { (0.0, 0.0, 0.068, 0.0), (-0.045, 0.028, 0.058, 1.9), (-0.075, -0.018, 0.052, 3.7) })
            _gulls.Add(new Gull { Dx = dx, Dy = dy, S = s, Ph = ph });
    }

    /// <summary>반짝임 하나를 새 자리에 놓는다. cycle = 시작 위상.</summary>
    private Glint NewGlint(Glint g, double cycle)
    {
        double x, y;
        // Rejection loop. x falls in 0.05..0.99 and y in 0.676..0.761, pushed toward the horizon
        // by the power 1.4. The loop retries while the point lands in the centre box x 0.39..0.61
        // above y 0.715.
        do
        {
            x = 0.05 + R() * 0.94;
            y = 0.676 + Math.Pow(R(), 1.4) * 0.085;
        } while (x > 0.39 && x < 0.61 && y < 0.715);
        g.X = x;
        g.Y = y;
        // Flash period 1.2..3 s and size factor 0.5..1.3.
        g.Per = 1.2 + R() * 1.8;
        g.Ph = cycle;
        // Last starts at the phase. Tick overwrites it each frame and compares against it to
        // detect the cycle wrapping.
        g.Last = cycle;
        g.Sz = 0.5 + R() * 0.8;
        return g;
    }

    private void NewFlock(bool init)
    {
        // A respawned flock enters from the left at -0.12; only the first one starts already on
        // screen.
        _flockX   = init ? 0.15 : -0.12;
        // Height 0.06..0.11 of the screen, with the drift speed reset to zero.
        _flockY   = 0.06 + R() * 0.05;
        _flockVy  = 0.0;
    }

    // ---------- 매 프레임 ----------

    public void Tick(double t, double w, double h)
    {
        // Ignores views under 10 px and a time equal to the last one, so repeated calls for one
        // frame advance nothing.
        if (w < 10 || h < 10 || t == _last)
            return;
        // The first call from any Tick method fixes time zero.
        if (_t0 < 0) _t0 = t;
        // dt is 0 on the first call. It is clamped to 0..0.05 s, so a stall or a backward step
        // can't make particles jump; a 0.3 s gap advances only 0.05 s.
        double dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t;
        // Scene time is set outright here, while TickTime only ever raises it.
        _s = t - _t0;

        // A size change of more than half a pixel clears the size key so EnsureSized rebuilds. It
        // also drops rain and spray, whose positions are in old pixels.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
        {
            _w = w; _h = h;
            _sizeKey = null;
            _rain.Clear(); _spray.Clear();
        }

        double W = _w;
        double H = _h;
        double s = _s;

        // ---- 비 ----
        if (s > _nextRain)
        {
            // The next chance comes 0.5..1.8 s later. The timer moves on even when the cap blocks
            // a new streak.
            _nextRain = s + 0.5 + R() * 1.3;
            // A streak spawns across 4%..98% of the width and in the top 30% of the height. It
            // falls at 0.55..0.8 H per second and lives 0.6..1.1 s.
            if (_rain.Count < MaxRain)
                _rain.Add(new RainDrop
                {
                    X = (0.04 + R() * 0.94) * W, Y = R() * 0.3 * H,
                    V = H * (0.55 + R() * 0.25), Life = 0.6 + R() * 0.5,
                });
        }
        // The loop runs backward so RemoveAt skips nothing. A streak drifts left by 0.4% of the
        // width per second and dies at the end of its life or at the horizon.
        for (int i = _rain.Count - 1; i >= 0; i--)
        {
            var dp = _rain[i];
            dp.Age += dt;
            dp.Y += dp.V * dt;
            dp.X -= W * 0.004 * dt;
            if (dp.Age > dp.Life || dp.Y > H * Hz) _rain.RemoveAt(i);
        }

        // ---- 부두에서 떨어지는 물방울 ----
        double pierOffset = H * 2 / 3 - PierTop;
        // pierOffset maps scene y to pier canvas y. Each drip is a state machine: 0 waits until T
        // > 0, 1 swells for 1.6 s, 2 falls with constant acceleration until it meets the back
        // wave, and 3 shows a 0.9 s ring.
        foreach (var dp in _drips)
        {
            dp.T += dt;
            switch (dp.St)
            {
                case 0: if (dp.T > 0) { dp.St = 1; dp.T = 0; } break;
                case 1: if (dp.T > 1.6) { dp.St = 2; dp.T = 0; dp.Y = 61.72288; dp.V = 0; } break;
                case 2:
                {
                    // Downward acceleration in pier-canvas pixels per second squared. Speed is
                    // updated first, then position.
                    dp.V += 1736.96 * dt;
                    dp.Y += dp.V * dt;
                    // The back-wave height, shifted into pier coordinates, is the landing line.
                    // The drop is snapped onto it so the ring starts at the surface.
                    double surfY = Surf(dp.X, 0) - pierOffset;
                    if (dp.Y >= surfY) { dp.St = 3; dp.T = 0; dp.Y = surfY; }
                    break;
                }
                // When the ring ends, T is set to -2..-6, so state 0 holds for that many seconds
                // before the next drip forms.
                case 3: if (dp.T / 0.9 >= 1) { dp.St = 0; dp.T = -(2 + R() * 4); } break;
            }
        }

        // A glint is moved to a new spot when its phase wraps from near 1 back to near 0. There
        // its brightness, sin^5 of the phase, is almost zero, so no visible glint jumps.
        foreach (var g in _glints)
        {
            // The double modulo keeps the phase in 0..1 even if the sum is negative.
            double cyc = ((s / g.Per + g.Ph) % 1 + 1) % 1;
            if (cyc < g.Last)
                NewGlint(g, g.Ph);
            g.Last = cyc;
        }

        // ---- 고래 ----
        double ease = 0.5 - 0.5 * Math.Cos(s * 1.9 - 0.9);
        // Speed per second is 0.00616 of the width times a factor of 0.4..1.6. The factor is a
        // smoothstep of a cosine on the 1.9 rad/s swim rhythm, so the whale surges and coasts with
        // each stroke; at ease 1 it moves about 0.0099 W/s.
        _whX -= 0.00616 * (0.4 + 1.2 * ease * ease * (3 - 2 * ease)) * dt;
        // Past x 0.06 the whale jumps back to 0.91. _whEm = 1 restarts it deep under water,
        // hidden.
        if (_whX < 0.06)
        {
            _whX = 0.91;
            _whEm = 1;
        }
        // Fades linearly over 3.5 s; WhalePose smoothsteps the value into dive depth.
        if (_whEm > 0)
            _whEm = Math.Max(0, _whEm - dt / 3.5);

        // Spouts and spray run only when the whale art has loaded.
        if (_whale != null)
        {
            var pose = WhalePose();
            // A spout starts when it is due and the whale is between 0.32 and 0.97 of the width.
            // The next one is scheduled 7..11 s later, and each lasts 1.3 s.
            if (s > _whNextB && _whX > 0.32 && _whX < 0.97)
            {
                _whNextB = s + 7.0 + R() * 4.0;
                _whSpoutEnd = s + 1.3;
            }
            double gy = H * 0.60; // 물보라 중력
            if (s < _whSpoutEnd)
            {
                // About 160 particles per second plus one per tick; dt 1/60 gives round(2.67) + 1
                // = 4.
                int emit = (int)Math.Round(160 * dt) + 1;
                // decay runs from 1 at the start of the spout to 0 at its end.
                double decay = (_whSpoutEnd - s) / 1.3;
                // Launch speed follows v = sqrt(2 g h) for a rise of 0.15 H. It is scaled by 0.55
                // + Waves*min(1, 3*decay): full strength (1.0) for the first two thirds of the
                // spout, sinking to 0.55 at its end.
                double up = Math.Sqrt(2 * gy * H * 0.15) * (0.55 + Waves * Math.Min(1, decay * 3));
                for (int i = 0; i < emit; i++)
                    _spray.Add(new Spray
                    {
                        X = pose.HeadX + (R() - 0.5) * H * 0.004,
                        Y = pose.HeadY, Vy = -up * (0.9 + R() * 0.1),
                    });
            }
            // Spray falls under gy. A particle is removed only once it is moving down and below
            // the front wave, so particles that are still rising survive wherever they are.
            for (int i = _spray.Count - 1; i >= 0; i--)
            {
                var sp = _spray[i];
                sp.Vy += gy * dt;
                sp.Y  += sp.Vy * dt;
                if (sp.Vy > 0 && sp.Y > Surf(sp.X, 1)) _spray.RemoveAt(i);
            }
        }

        // ---- 갈매기 ----
        _flockVy += ((_flockX > 0.60 ? 0.011 : 0.0012) - _flockVy) * Math.Min(1, dt * 0.8);
        // Vertical drift eases toward 0.0012 H/s, or 0.011 once the flock passes 60% of the width,
        // at a rate of 0.8 per second. x grows by 0.026 W/s, so a crossing from -0.12 to 1.15
        // takes about 49 s.
        _flockX += 0.026 * dt;
        _flockY += _flockVy * dt;
        // The flock respawns when it leaves the right edge or sinks below 48% of the height.
        if (_flockX > 1.15 || _flockY > 0.48) NewFlock(false);
    }

    /// <summary>
    /// Moves only the scene clock, never backward, and runs no simulation. The next Tick sets _s
    /// outright again.
    /// </summary>
    public void TickTime(double t)
    {
        if (_t0 < 0) _t0 = t;
        _s = Math.Max(_s, t - _t0);
    }

    /// <summary>
    /// Separate clock for the sail drops drawn by DrawBoat. It shares time zero with the other Tick
    /// methods.
    /// </summary>
    public void TickBoat(double t)
    {
        if (_t0 < 0) _t0 = t;
        _boatS = t - _t0;
    }

    /// <summary>물결 면의 높이. layer 0 = 뒤 물결, 그 밖 = 앞 물결.</summary>
    private double Surf(double x, int layer)
    {
        // Both layers depend on the stored width, height and scene time, so every caller sees the
        // same surface within one frame.
        double H = _h;
        double amp = Waves * H;
        double u = x / _w;
        double s = _s;
        // The front wave (any layer but 0) sits at 0.697 H plus three sines of rising frequency
        // and speed. With Waves 0.45, the largest term swings ±0.00495 H.
        if (layer != 0)
            return H * 0.697 + amp * 0.011 * Math.Sin(u * 6.3 - s * 0.9 + 1.2)
                             + amp * 0.006 * Math.Sin(u * 15.7 + s * 1.5)
                             + amp * 0.003 * Math.Sin(u * 37 - s * 2.6);
        // The back wave sits higher, at 0.684 H, with two gentler sines.
        return H * 0.684 + amp * 0.006 * Math.Sin(u * 9.5 - s * 1.1)
                         + amp * 0.004 * Math.Sin(u * 23 + s * 1.7);
    }

    /// <summary>빗줄기를 흐리게 할 영역(두 상자) 안에서의 배율.</summary>
    private double Fade(double x, double y)
    {
        double u = x / _w;
        double v = y / _h;
        // Box returns lo inside the box and rises linearly to 1 across margin m outside it.
        // Distance is measured in width and height fractions.
        double Box(double x0, double x1, double y0, double y1, double m, double lo)
        {
            double dx = Math.Max(Math.Max(x0 - u, 0), u - x1) / m;
            double dy = Math.Max(Math.Max(y0 - v, 0), v - y1) / m;
            return lo + (1 - lo) * Math.Min(1, Math.Sqrt(dx * dx + dy * dy));
        }
        // Two zones multiply. The upper box can hide rain fully; the small box just below the
        // horizon keeps at least 0.2. A point 0.025 above the upper box gets 0.5.
        return Box(0.31, 0.69, 0.06, 0.18, 0.05, 0) * Box(0.415, 0.595, 0.628, 0.688, 0.02, 0.2);
    }

    // ---------- 그리기 ----------

    public void Draw(RainbowPart part, DrawingContext dc)
    {
        // Nothing is painted until Tick has stored a size of at least 10 px.
        if (_w < 10 || _h < 10)
            return;
        // Static pictures are built first, then sized ones; each call returns at once when already
        // built.
        EnsureStatic();
        EnsureSized();
        // Any other part value draws nothing.
        switch (part)
        {
            case RainbowPart.Sky:
                DrawSky(dc);
                return;
            case RainbowPart.Sea:
                DrawSea(dc);
                return;
            case RainbowPart.Front:
                DrawGulls(dc);
                return;
        }
    }

    /// <summary>하늘 + 무지개.</summary>
    private void DrawSky(DrawingContext dc)
    {
        double W = _w;
        double horY = _h * Hz;

        // The sky bitmap reaches 3 px below the horizon, under the top edge of the sea layer.
        dc.DrawImage(_bg, new Rect(0, 0, W, horY + 3));
        // The rainbow is drawn at Vivid opacity, over the sky area only.
        SceneSprite.Draw(dc, _rainbow, Vivid, new Rect(0, 0, W, horY));
    }

    /// <summary>바다 — 반사·안개·물결·반짝임·고래·비.</summary>
    private void DrawSea(DrawingContext dc)
    {
        double W = _w;
        double H = _h;
        double s = _s;
        double horY = H * Hz;

        // ---- 무지개 반사 (줄마다 살짝 흔들림) ----
        if (_reflect != null)
        {
            double rh = _reflectH;
            // The reflection is drawn in 8 horizontal slices under one 0.255 opacity push. Each
            // slice is clipped to its band, made 0.5 px taller to overlap the next, and shifted by
            // up to 0.2% of the width on its own sine phase.
            const int n = 8;
            dc.PushOpacity(0.255);
            for (int j = 0; j < n; j++)
            {
                double sx = Math.Sin(s * 1.6 + j * 1.3) * W * 0.002;
                dc.PushClip(new RectangleGeometry(new Rect(0, horY + rh * j / (double)n, W,
                                                           rh / (double)n + 0.5)));
                dc.DrawImage(_reflect, new Rect(sx, horY, W, rh));
                dc.Pop();
            }
            // Closes the opacity push opened before the slices.
            dc.Pop();
        }

        // 수평선 안개
        dc.DrawRectangle(_mistBand, null, new Rect(0, horY - H * 0.025, W, H * 0.055));

        // ---- 무지개 발치의 물거품 ----
        double rbCx = W * RbCx, rbR = W * RbR;
        // Foam sits at both feet of the main bow and at the left foot of the outer bow (1.33 ×
        // radius). The outer foot gets the smaller radius, and all are flattened to 0.32 height.
        double[] footXs = { rbCx - rbR, rbCx + rbR, rbCx - rbR * 1.33 };
        for (int fi = 0; fi < footXs.Length; fi++)
        {
            double r = W * (fi == 2 ? 0.05 : 0.07);
            dc.DrawEllipse(FootFoam, null, new Point(footXs[fi], horY), r, r * 0.32);
        }

        // Draw order is back wave, glints, front wave, whale, rain: glints lie between the two
        // wave layers, and rain lands on top.
        DrawWave(dc, 0, _backFill, 0.6);

        DrawGlints(dc);

        DrawWave(dc, 1, _frontFill, 0.65);

        DrawWhale(dc);

        DrawRain(dc);
    }

    /// <summary>물결 한 겹 — 면 채우기와 물마루 선.</summary>
    private void DrawWave(DrawingContext dc, int layer, Brush? fill, double crestA)
    {
        double W = _w;
        double H = _h;
        // The sample step is at least 4 px or W/240, which is 8 px at 1920.
        double step = Math.Max(4, W / 240);
        // The bottom matches the end of that layer's fill gradient built in EnsureSized.
        double bottom = layer == 0 ? H * 0.71 : H * 0.75;

        var pts = new List<Point>();
        // Sampling runs one step past W so the line covers the right edge.
        for (double x = 0; x <= W + step; x += step)
            pts.Add(new Point(x, Surf(x, layer)));

        var body = new StreamGeometry();
        using (var ctx = body.Open())
        {
            // Closed filled figure: the wave line, then down to the bottom and back. Segments are
            // unstroked because the fill has no pen.
            ctx.BeginFigure(pts[0], true, true);
            ctx.PolyLineTo(pts.Skip(1).ToList(), false, false);
            ctx.LineTo(new Point(W, bottom), false, false);
            ctx.LineTo(new Point(0, bottom), false, false);
        }
        body.Freeze();
        dc.DrawGeometry(fill, null, body);

        var crest = new StreamGeometry();
        using (var ctx = crest.Open())
        {
            ctx.BeginFigure(pts[0], false, false);
            // The crest is an open, stroked polyline over the same points.
            ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        crest.Freeze();
        // Colour 2 (white) pen from the cache, at least 0.8 px wide or H/1000.
        dc.DrawGeometry(null, PenOf(2, Math.Max(0.8, H / 1000), crestA), crest);
    }

    /// <summary>물 위 반짝임 — 밝기 단계별로 한 기하에 모아 그린다.</summary>
    private void DrawGlints(DrawingContext dc)
    {
        double W = _w;
        double H = _h;
        double s = _s;
        // One geometry per brightness level, so there are at most 32 DrawGeometry calls per frame,
        // however many glints are lit.
        var byLevel = new Dictionary<int, (StreamGeometry Geo, StreamGeometryContext Ctx)>();

        foreach (var g in _glints)
        {
            // Brightness is sin^5 of the phase: a sharp flash mid-cycle and dark for much of it.
            // Phase 0.25 gives 0.707^5 ≈ 0.18; below 0.03 the glint is skipped.
            double lum = Math.Pow(Math.Sin(((s / g.Per + g.Ph) % 1 + 1) % 1 * Math.PI), 5);
            if (lum < 0.03)
                continue;
            double x = g.X * W;
            // The glint follows half of the front wave's vertical motion around its 0.697 base.
            double y = g.Y * H + (Surf(g.X * W, 1) - H * 0.697) * 0.5;
            double r = H * 0.0075 * g.Sz * (0.5 + 0.5 * lum);
            // lum is mapped to levels 1..32; lum 0.5 gives round(15.2) = 15, drawn at alpha 15/32.
            int level = Math.Clamp((int)Math.Round(lum * 0.95 * 32), 1, 32);
            if (!byLevel.TryGetValue(level, out var entry))
            {
                var geo = new StreamGeometry();
                entry = (geo, geo.Open());
                byLevel[level] = entry;
            }
            var ctx = entry.Ctx;
            var c = new Point(x, y);
            // Four-pointed star: quadratic curves pulled toward the centre between the tips, with
            // horizontal tips at ±r and vertical tips at ±0.6r.
            ctx.BeginFigure(new Point(x - r, y), true, true);
            ctx.QuadraticBezierTo(c, new Point(x, y - r * 0.6), true, false);
            ctx.QuadraticBezierTo(c, new Point(x + r, y), true, false);
            ctx.QuadraticBezierTo(c, new Point(x, y + r * 0.6), true, false);
            ctx.QuadraticBezierTo(c, new Point(x - r, y), true, false);
        }

        foreach (var (level, (geo, ctx)) in byLevel)
        {
            // Each open context must be closed before its geometry can be frozen and drawn.
            ctx.Close();
            geo.Freeze();
            dc.DrawGeometry(Solid(255, 254, 244, level / 32.0), null, geo);
        }
    }

    /// <summary>빗줄기 + 끝의 반짝임.</summary>
    private void DrawRain(DrawingContext dc)
    {
        double W = _w;
        double H = _h;
        double len = H * 0.028;
        double width = Math.Max(1, H * 0.0014);
        for (int i = 0; i < _rain.Count; i++)
        {
            var dp = _rain[i];
            // Alpha rises and falls as a sine over the life, times the Fade zones. Halfway through
            // its life, outside the zones, a is 1.
            double a = Math.Sin(Math.PI * dp.Age / dp.Life) * Fade(dp.X, dp.Y);
            if (a < 0.02)
                continue;
            // The gradient uses absolute coordinates tied to this streak: clear at the top, 0.9a
            // at the head.
            var streak = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(dp.X, dp.Y - len),
                EndPoint = new Point(dp.X, dp.Y),
            };
            streak.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 0), 0));
            streak.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 0.9 * a), 1));
            streak.Freeze();
            // The top end is shifted right by 0.1% of the width, slanting the streak along its
            // leftward drift.
            dc.DrawLine(RoundPen(streak, width), new Point(dp.X + W * 0.001, dp.Y - len), new Point(dp.X, dp.Y));

            // Twinkle runs at 22 rad/s, offset by the index. The spark size is 0.6..1.2 × 1.4% of
            // H.
            double twinkle = 0.5 + 0.5 * Math.Sin(dp.Age * 22 + i);
            double r = H * 0.014 * (0.6 + 0.6 * twinkle);
            SceneSprite.Draw(dc, _sparkSp, a * 0.82 * (0.5 + 0.5 * twinkle), new Rect(dp.X - r / 2, dp.Y - r / 2, r, r));
        }
    }

    // ---------- 고래 ----------

    /// <summary>현재 고래 자세 — 몸 줄의 위치·각, 잠수 정도, 분수 위치.</summary>
    private Pose WhalePose()
    {
        // Requires loaded whale art; Tick checks _whale and DrawWhale checks both sets before
        // calling.
        var art = _whale!;
        double W = _w;
        double s = _s;
        // Body width is 18% of the view; the height follows the image aspect.
        double ww = W * 0.18;
        double hh = ww * art.Body.PixelHeight / art.Body.PixelWidth;
        double em = _whEm;
        // Dive is the larger of two values. One is the depth as x goes from 0.3 to 0.08 (x 0.19
        // gives 0.5). The other is the smoothstep of the emergence fade.
        double dive = Math.Max(Math.Clamp((0.3 - _whX) / 0.22, 0, 1), em * em * (3 - 2 * em));
        // Half a body height of padding on every side forms the drawing box Cw × Ch, which is
        // centred on the pose position.
        double pad = hh * 0.5;
        double cw = ww + pad * 2;
        double ch = hh + pad * 2;
        double seg = ww / WhaleN;
        // tail bends the last fifth of the spine and hump bends the front, both on the 1.9 rad/s
        // rhythm.
        double tail = -0.238 * Math.Sin(s * 1.9 - 0.6);
        double hump = -Math.Sin(s * 1.9);

        // Angle at u along the spine, built from three terms. A hump cosine and a travelling sine
        // whose weight grows with u squared both use u capped at 0.8. The tail bend is added only
        // at u ≥ 0.8.
        double Ang(double u)
        {
            double v = Math.Min(u, 0.8);
            return -0.033 * hump * Math.Cos(Math.PI * v / 1.1)
                   + 0.035 * Math.Sin(s * 1.9 - v * 3.2) * (0.2 + 0.8 * v * v)
                   + (u >= 0.8 ? tail : 0);
        }

        // Angles are integrated into WhaleN+1 points spaced seg apart, starting at 0,0. Each point
        // stores the angle of the segment leaving it.
        var pts = new (double x, double y, double ang)[WhaleN + 1];
        double px = 0, py = 0;
        for (int i = 0; i <= WhaleN; i++)
        {
            double ang = Ang(i / (double)WhaleN);
            pts[i] = (px, py, ang);
            px += Math.Cos(ang) * seg;
            py += Math.Sin(ang) * seg;
        }

        // Point 12 (u 0.4) is pinned at 40% along and mid-height of the padded box; ox and oy
        // shift the whole spine there.
        var mid = pts[12];
        double ox = pad + ww * 0.4 - mid.x;
        double oy = pad + hh * 0.5 - mid.y;
        // The spout comes from u 0.2 on the spine.
        var head = At(pts, ox, oy, 0.2);
        double x = _whX * W;
        // The whale rides just below the front wave and bobs by ±1.1% of the body height. It sinks
        // up to 0.8 body heights as dive reaches 1.
        double y = Surf(x, 1) + hh * 0.02 + Math.Sin(s * 1.9 + 1.57) * hh * 0.011 + dive * hh * 0.8;
        // A small rock, plus a nose-down tilt while diving.
        double rot = 0.019 * Math.Sin(s * 1.9) - dive * 0.06;
        // HeadX/HeadY turn the box-space spine point into view coordinates by removing the box
        // centring. They then lift it 0.4 body heights for the spray source.
        return new Pose(x, y, rot, cw, ch, ww, hh, dive, pts, ox, oy,
                        x + head.x - cw / 2, y + head.y - ch / 2 - hh * 0.4);
    }

    /// <summary>몸 줄 위 u(0..1) 지점의 위치와 각.</summary>
    private static (double x, double y, double ang) At((double x, double y, double ang)[] pts, double ox, double oy, double u)
    {
        // The segment index is clamped to WhaleN-1, so u = 1 uses the last segment with f = 1. u
        // 0.2 gives i 6 and f 0.
        int i = Math.Min(WhaleN - 1, (int)Math.Floor(u * WhaleN));
        double f = u * WhaleN - i;
        var a = pts[i];
        var b = pts[i + 1];
        // Position is interpolated linearly; the angle is taken from the segment start.
        return (ox + a.x + (b.x - a.x) * f, oy + a.y + (b.y - a.y) * f, a.ang);
    }

    private void DrawWhale(DrawingContext dc)
    {
        // Both art sets are needed here, the tinted one for the under-water half.
        if (_whale == null || _whaleUnder == null)
            return;
        double H = _h;
        double s = _s;
        var P = WhalePose();
        // vis fades the whale out as dive approaches 1.
        double vis = 1 - P.Dive;
        // The clip strip spans the box width plus 4 px on each side.
        double xL = P.X - P.Cw / 2 - 4;
        double xR = P.X + P.Cw / 2 + 4;
        double step = Math.Max(3, P.Cw / 30);

        // 물 위(above) 또는 물 아래 영역
        Geometry Side(bool above)
        {
            // Region between the front-wave line and a flat edge one box height above or below the
            // pose y. Above, the normal art is drawn; below, the tinted art at half opacity.
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(xL, Surf(xL, 1)), true, true);
                for (double x = xL + step; x <= xR + step; x += step)
                    ctx.LineTo(new Point(x, Surf(x, 1)), false, false);
                ctx.LineTo(new Point(xR, above ? P.Y - P.Ch : P.Y + P.Ch), false, false);
                ctx.LineTo(new Point(xL, above ? P.Y - P.Ch : P.Y + P.Ch), false, false);
            }
            geo.Freeze();
            return geo;
        }

        // Shared transform: move the box centre to the origin, rotate by Rot (converted to
        // degrees), then place it at the pose X,Y.
        var m = Matrix.Identity;
        m.Translate(-P.Cw / 2, -P.Ch / 2);
        m.Rotate(P.Rot * 180 / Math.PI);
        m.Translate(P.X, P.Y);
        var xf = new MatrixTransform(m);
        xf.Freeze();

        // The nearly invisible case skips the body, waterline and rings; spray below is still
        // drawn.
        if (vis > 0.005)
        {
            // Each half pushes clip, opacity and transform, then pops all three.
            dc.PushClip(Side(true));
            dc.PushOpacity(vis);
            dc.PushTransform(xf);
            DrawWhaleBody(dc, _whale, P, s);
            dc.Pop();
            dc.Pop();
            dc.Pop();

            dc.PushClip(Side(false));
            dc.PushOpacity(0.5 * vis);
            dc.PushTransform(xf);
            DrawWhaleBody(dc, _whaleUnder, P, s);
            dc.Pop();
            dc.Pop();
            dc.Pop();

            // 물 닿는 선과 퍼지는 물결 고리
            dc.PushOpacity(vis);
            // The waterline covers 92% of the body width and traces the front wave with a tiny
            // extra ripple.
            double half = P.Ww * 0.46;
            var wake = new StreamGeometry();
            using (var ctx = wake.Open())
            {
                double x0 = P.X - half;
                double x1 = P.X + half;
                ctx.BeginFigure(new Point(x0, Surf(x0, 1)), false, false);
                for (double x = x0 + step; x <= x1; x += step)
                    ctx.LineTo(new Point(x, Surf(x, 1) + Math.Sin(x * 0.3 + s * 4) * H * 0.0012), true, true);
            }
            wake.Freeze();
            dc.DrawGeometry(null, RoundPen(Solid(255, 255, 255, Vivid), Math.Max(1.2, H * 0.0028)), wake);

            double surfY = Surf(P.X, 1);
            // Two rings half a cycle apart grow and fade; each cycle lasts about 2.9 s at a rate
            // of 0.35 per second.
            for (int k = 0; k < 2; k++)
            {
                double u = (s * 0.35 + k * 0.5) % 1;
                var ring = new Pen(Solid(255, 255, 255, 0.5 * (1 - u)), Math.Max(0.8, H * 0.0014));
                ring.Freeze();
                dc.DrawEllipse(null, ring, new Point(P.X, surfY + H * 0.002), half * (1 + 0.5 * u), H * (0.004 + 0.01 * u));
            }
            dc.Pop();
        }

        // ---- 물보라 ----
        if (_spray.Count > 0)
        {
            // All spray goes into one geometry of short streaks. Each is at least 0.4% of H long
            // or 3% of the speed, and points against the motion so it trails; zero speed counts as
            // rising.
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                foreach (var sp in _spray)
                {
                    double len = Math.Max(H * 0.004, Math.Abs(sp.Vy) * 0.03);
                    ctx.BeginFigure(new Point(sp.X, sp.Y), false, false);
                    ctx.LineTo(new Point(sp.X, sp.Y - Math.Sign(sp.Vy == 0 ? 1 : sp.Vy) * len), true, false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, RoundPen(Solid(255, 255, 255, 0.8), Math.Max(1, H * 0.0016)), geo);
        }
    }

    /// <summary>고래 몸 — 줄 단위로 몸 곡선을 따라 돌려 그리고, 꼬리·지느러미를 붙인다.</summary>
    private static void DrawWhaleBody(DrawingContext dc, WhaleArt art, Pose P, double s)
    {
        double ww = P.Ww;
        double hh = P.Hh;
        double seg = ww / WhaleN;
        double srcW = art.Body.PixelWidth;
        // srcSeg is the strip width in image pixels; sc maps image pixels to view pixels.
        double srcSeg = srcW / WhaleN;
        double sc = ww / srcW;

        // Put pushes a rotate-then-translate transform; every call is paired with a Pop.
        void Put(double x, double y, double a)
        {
            var m = Matrix.Identity;
            m.Rotate(a * 180 / Math.PI);
            m.Translate(x, y);
            dc.PushTransform(new MatrixTransform(m));
        }

        // Flip places a fin at spine point u and moves it across the body by (v-0.5)·hh along the
        // normal. It swings the fin on the swim rhythm and scales the pivot fox, foy by sc.
        void Flip(BitmapSource fin, double u, double v, double fox, double foy, bool far)
        {
            var (x, y, ang) = At(P.Pts, P.Ox, P.Oy, u);
            double off = (v - 0.5) * hh;
            double swing = far ? 0.22 * Math.Sin(s * 1.9 * 1.1 + 2.4) : 0.3 * Math.Sin(s * 1.9 * 1.1 + 1);
            Put(x - Math.Sin(ang) * off, y + Math.Cos(ang) * off, ang + swing);
            dc.DrawImage(fin, new Rect(-fox * sc, -foy * sc, fin.PixelWidth * sc, fin.PixelHeight * sc));
            dc.Pop();
        }

        // tailAt is 24. Strips 0..23 each follow their own spine point; one tail image, cut from
        // strip 22 onward, turns rigidly with point 24.
        int tailAt = (int)Math.Round(WhaleN * 0.8);
        // Draw order is far fin, tail, body strips, then near fin, so later pieces cover earlier
        // ones.
        Flip(art.FinFar, FarU, FarV, FarOx, FarOy, true);

        var tp = P.Pts[tailAt];
        int tailFrom = tailAt - 2;
        Put(P.Ox + tp.x, P.Oy + tp.y, tp.ang);
        // The tail image's left edge lands about two segments behind point 24, in the local frame
        // of that point.
        dc.DrawImage(art.Tail[0], new Rect(-2 * seg + (art.TailX0 - tailFrom * srcSeg) * sc, -hh * 0.5, (srcW - art.TailX0) * sc, hh));
        dc.Pop();

        // Strips are scaled by k = (seg+0.9)/(srcSeg+0.6) and nudged 0.3 px left, so neighbouring
        // rotated strips overlap.
        double k = (seg + 0.9) / (srcSeg + 0.6);
        for (int i = 0; i < tailAt; i++)
        {
            var p = P.Pts[i];
            Put(P.Ox + p.x, P.Oy + p.y, p.ang);
            // StripX0 - i·srcSeg is how far the rounded cut sits from the exact strip boundary.
            dc.DrawImage(art.Strips[i], new Rect(-0.3 + (art.StripX0[i] - i * srcSeg) * k, -hh * 0.5, (art.StripX1[i] - art.StripX0[i]) * k, hh));
            dc.Pop();
        }

        Flip(art.Fin, FinU, FinV, FinOx, FinOy, false);
    }

    // ---------- 갈매기 ----------

    private void DrawGulls(DrawingContext dc)
    {
        // No gulls are drawn if the picture failed to load.
        if (_gullCells == null)
            return;
        double W = _w;
        double H = _h;
        double s = _s;
        foreach (var g in _gulls)
        {
            // Each gull bobs ±0.6% around its flock offset.
            double x = _flockX + g.Dx + 0.006 * Math.Sin(s * 0.5 + g.Ph);
            double y = _flockY + g.Dy + 0.006 * Math.Sin(s * 0.9 + g.Ph);
            // A gull glides with a small slow wave while a slow sine stays above 0.1, and flaps
            // fast with amplitude 0.8 otherwise.
            double flap = Math.Sin(s * 0.45 + g.Ph * 0.3) > 0.1
                ? 0.12 * Math.Sin(s * 1.5 + g.Ph)
                : 0.8 * Math.Sin(s * 5.5 + g.Ph);
            // The body rises and falls with the flap. Width is S·H, and tilt is -0.06 ± 0.03 rad.
            DrawGull(dc, x * W, y * H + flap * g.S * H * 0.04, g.S * H, flap,
                     -0.06 + 0.03 * Math.Sin(s * 0.7 + g.Ph), s + g.Ph);
        }
    }

    /// <summary>갈매기 한 마리 — 그림을 칸으로 나눠 날갯짓만큼 칸을 옮겨 그린다.</summary>
    private void DrawGull(DrawingContext dc, double x, double y, double gw, double flap, double tilt, double t)
    {
        // Tent product: 1 at (cu, cv), falling to 0 at distance ru or rv.
        static double Bump(double u, double v, double cu, double cv, double ru, double rv) =>
            Math.Max(0, 1 - Math.Abs(u - cu) / ru) * Math.Max(0, 1 - Math.Abs(v - cv) / rv);

        // Height comes from the picture's aspect ratio, so the cells keep their proportions.
        double gh = gw * _gullAspect;
        double bodyDy = gh * 0.04 * Math.Sin(t * 2.3);
        double bodyDx = gw * 0.012 * Math.Sin(t * 1.6 + 1);
        double headDy = gh * 0.05 * Math.Sin(t * 3.1 + 2);
        double headDx = gw * 0.02 * Math.Sin(t * 2.4);

        // Translate, rotate, then mirror horizontally; the three pushes are popped at the end.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(tilt * 180 / Math.PI));
        dc.PushTransform(new ScaleTransform(-1, 1));
        for (int j = 0; j < GullNy; j++)
        {
            double v = (j + 0.5) / GullNy;
            // Wing weight is 1 above v 0.12 and falls to 0 at v 0.62. The five rows (v 0.1..0.9)
            // get 1, 0.64, 0.24, 0 and 0.
            double wing = Math.Clamp((0.62 - v) / 0.5, 0, 1);
            for (int i = 0; i < GullNx; i++)
            {
                double u = (i + 0.5) / GullNx;
                // span is 0 at u 0.47 and 1 at either edge, so the outer cells move most through
                // span^1.4.
                double span = Math.Abs(u - 0.47) / (u > 0.47 ? 0.53 : 0.47);
                double body = Bump(u, v, 0.24, 0.6, 0.16, 0.3);
                double head = Bump(u, v, 0.55, 0.92, 0.12, 0.25);
                // Wings lift by up to 32% of the gull height; the body and head bumps add their
                // own small motions.
                double dy = -gh * 0.32 * flap * Math.Pow(span, 1.4) * wing + bodyDy * body + headDy * head;
                double dx = bodyDx * body + headDx * head;
                // Cells are drawn 1 px larger and shifted 0.4 px so neighbours overlap.
                dc.DrawImage(_gullCells![i, j], new Rect(-gw / 2 + gw * i / GullNx - 0.4 + dx,
                                                        -gh / 2 + gh * j / GullNy + dy - 0.4,
                                                        gw / GullNx + 1, gh / GullNy + 1));
            }
        }
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    // ---------- 물방울 ----------

    private void DrawDrop(DrawingContext dc, double x, double y, double sz, double per, double ph, double s, double spark)
    {
        // The drop sprite is always drawn at Vivid opacity; the spark is optional.
        SceneSprite.Draw(dc, _dropSp, Vivid, new Rect(x - sz / 2, y - sz / 2, sz, sz));
        double cyc = ((s / per + ph) % 1 + 1) % 1;
        // sin^14 of the positive half only: one short flash near phase 0.25 and none in the second
        // half. Phase 0.2 gives 0.951^14 ≈ 0.49.
        double a = Math.Pow(Math.Max(0, Math.Sin(cyc * Math.PI * 2)), 14) * spark;
        if (a > 0.02)
        {
            double r = sz * (2.5 + 2 * a);
            // The spark is 2.5..4.5 × the drop size, nudged up and to the left.
            SceneSprite.Draw(dc, _sparkSp, Math.Min(1, a * 1.1), new Rect(x - r / 2 - sz * 0.12, y - r / 2 - sz * 0.15, r, r));
        }
    }

    /// <summary>부두 — 난간 빛줄, 지나가는 하이라이트, 맺힌 물방울과 떨어지는 물방울.</summary>
    public void DrawPier(DrawingContext dc)
    {
        // Needs only the sprites; positions are in pier-canvas pixels and don't depend on the view
        // size.
        EnsureStatic();
        double s = _s;
        // The rail line sits at pier y 46.2 across a 238.08 px wide canvas.
        double y = 46.1988;
        double W = 238.08;

        dc.DrawRectangle(DeckLine, null, new Rect(0, y - 1.30272, W, 2.60544));

        // The highlight centre sweeps from -0.3W to 1.3W and repeats every 1.6/0.07 ≈ 22.9 s. Its
        // rectangle is clipped to the rail.
        double hlx = (s * 0.07 % 1.6 - 0.3) * W;
        double hlHalf = 57.6;
        double hlLeft = Math.Max(0, hlx - hlHalf), hlRight = Math.Min(W, hlx + hlHalf);
        if (hlRight > hlLeft)
            dc.DrawRectangle(HGradStatic(hlx - hlHalf, hlx + hlHalf, ((255, 253, 240), 0.0, 0.0), ((255, 253, 240), 0.75, 0.5), ((255, 253, 240), 0.0, 1.0)), null,
                             new Rect(hlLeft, y - 1.6284, hlRight - hlLeft, 3.2568));

        foreach (var dp in _pierDrops)
            DrawDrop(dc, dp.X, dp.Y, 5.9708 * dp.Sz, dp.Per, dp.Ph, s, Spark);
        foreach (var dp in _drips)
            switch (dp.St)
            {
                // The radius grows to 3.04 over 1.4 s, and the drop hangs lower as it grows. Spark
                // 0 and period 99 keep it from flashing.
                case 1: // 맺히며 커지는 중
                {
                    double r = 3.03968 * Math.Min(1, dp.T / 1.4);
                    DrawDrop(dc, dp.X, DripY0 + r * Spark, r * 1.6, 99, 0, s, 0);
                    break;
                }
                case 2: // 떨어지는 중
                    // The falling drop is stretched taller than wide, with a fading spark during
                    // its first 0.25 s.
                    SceneSprite.Draw(dc, _dropSp, 0.9, new Rect(dp.X - 3.5282, dp.Y - 4.23384, 7.0564, 8.46768));
                    if (dp.T < 0.25)
                        SceneSprite.Draw(dc, _sparkSp, Spark * (1 - dp.T / 0.25), new Rect(dp.X - 14.1128, dp.Y - 14.1128, 28.2256, 28.2256));
                    break;
                case 3: // 물에 닿아 퍼지는 고리
                {
                    // The outer ring grows to about 24 px radius over 0.9 s and fades. An inner
                    // ring joins once u passes 0.3.
                    double u = Math.Min(1, dp.T / 0.9);
                    double width = Math.Max(0.8, 1.30272);
                    var ring = new Pen(Solid(255, 255, 255, Spark * (1 - u)), width);
                    ring.Freeze();
                    dc.DrawEllipse(null, ring, new Point(dp.X, dp.Y), 23.04 * u + 1, 3.7996 * u + 0.5);
                    if (u > 0.3)
                    {
                        var inner = new Pen(Solid(255, 255, 255, 0.4 * (1 - u)), width);
                        inner.Freeze();
                        dc.DrawEllipse(null, inner, new Point(dp.X, dp.Y), 13.44 * (u - 0.3) + 1, 2.1712 * (u - 0.3) + 0.5);
                    }
                    break;
                }
            }
    }

    /// <summary>배의 돛에 맺힌 물방울.</summary>
    public void DrawBoat(DrawingContext dc)
    {
        // Sail drops flash on the boat clock, not the scene clock.
        EnsureStatic();
        foreach (var dp in _sailDrops)
            DrawDrop(dc, dp.X, dp.Y, 5.612181596014661 * dp.Sz, dp.Per, dp.Ph, _boatS, Spark);
    }

    // ---------- 그림 준비 ----------

    /// <summary>크기와 무관한 그림 — 반짝임·물방울 스프라이트, 갈매기 칸, 고래.</summary>
    private void EnsureStatic()
    {
        if (_staticReady) return;
        _staticReady = true;

        // Spark sprite on a 64 px bitmap: a radial glow plus two crossed, thin lens-shaped rays.
        var spark = new DrawingVisual();
        using (var dc = spark.RenderOpen())
        {
            dc.DrawEllipse(RGrad(32, 32, 30,
                    ((255, 255, 250), 1.0, 0.0), ((255, 253, 235), Spark, 0.15),
                    ((255, 250, 230), 0.15, 0.45), ((255, 250, 230), 0.0, 1.0)),
                null, new Point(32, 32), 30, 30);
            var ray = Frozen(Geometry.Parse("M-30,0 Q0,-1.6 30,0 Q0,1.6 -30,0 Z"));
            var rayFill = Fixed(255, 254, 246, 1);
            dc.PushTransform(new TranslateTransform(32, 32));
            dc.DrawGeometry(rayFill, null, ray);
            dc.PushTransform(new RotateTransform(90));
            dc.DrawGeometry(rayFill, null, ray);
            dc.Pop();
            dc.Pop();
        }
        _sparkSp = Snap(spark, 64, 64);

        // Drop sprite on a 48 px bitmap: a gradient sphere, a faint dark rim and a white highlight
        // up-left.
        var drop = new DrawingVisual();
        using (var dc = drop.RenderOpen())
        {
            var fill = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                GradientOrigin = new Point(19, 19),
                Center = new Point(24, 24),
                RadiusX = 19,
                RadiusY = 19,
            };
            fill.GradientStops.Add(new GradientStop(Rgba((255, 255, 255), 0.95), 0));
            fill.GradientStops.Add(new GradientStop(Rgba((236, 249, 255), 0.5), 0.3));
            fill.GradientStops.Add(new GradientStop(Rgba((190, 226, 246), 0.35), 0.75));
            fill.GradientStops.Add(new GradientStop(Rgba((140, 196, 228), 0.6), 1));
            fill.Freeze();
            var rim = new Pen(Fixed(80, 120, 150, 0.4), 2);
            rim.Freeze();
            dc.DrawEllipse(fill, rim, new Point(24, 24), 18, 18);
            dc.DrawEllipse(White, null, new Point(18, 17), 4.5, 4.5);
        }
        _dropSp = Snap(drop, 48, 48);

        // Each picture group has its own try, so a gull failure doesn't stop the whale from
        // loading.
        try
        {
            var gull = Load("Gull.png");
            _gullAspect = (double)gull.PixelHeight / gull.PixelWidth;
            var cells = new CroppedBitmap[GullNx, GullNy];
            for (int i = 0; i < GullNx; i++)
            {
                for (int j = 0; j < GullNy; j++)
                {
                    // Cell edges are rounded from fractions so the cells tile the image without
                    // gaps; each is at least 1 px.
                    int x0 = (int)Math.Round(gull.PixelWidth * (double)i / GullNx);
                    int x1 = (int)Math.Round(gull.PixelWidth * (double)(i + 1) / GullNx);
                    int y0 = (int)Math.Round(gull.PixelHeight * (double)j / GullNy);
                    int y1 = (int)Math.Round(gull.PixelHeight * (double)(j + 1) / GullNy);
                    var cell = new CroppedBitmap(gull, new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0)));
                    cell.Freeze();
                    cells[i, j] = cell;
                }
            }
            _gullCells = cells;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 무지개 갈매기 그림을 못 읽음 — 갈매기 없이", ex);
        }

        try
        {
            var body = Load("Whale.png");
            var fin = Load("WhaleFin.png");
            var far = Load("WhaleFinFar.png");
            _whale      = MakeWhale(body, fin, far);
            // The same cut is applied to tinted copies for the under-water half.
            _whaleUnder = MakeWhale(Tint(body), Tint(fin), Tint(far)); // 물속 부분
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 무지개 고래 그림을 못 읽음 — 고래 없이", ex);
        }
    }

    /// <summary>
    /// Loads a resource through the assembly's pack URI, reads it fully at load and freezes it. It
    /// is then converted to premultiplied BGRA, so byte order is fixed for Tint.
    /// </summary>
    private static BitmapSource Load(string name)
    {
        var img = new BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri("pack://application:,,,/Selmelin.Learning.Scenes.Rainbow;component/" + name);
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        var converted = new FormatConvertedBitmap(img, PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    /// <summary>물속 색으로 물들인 사본.</summary>
    private static BitmapSource Tint(BitmapSource src)
    {
        // Blends each colour byte 55% toward a fixed colour scaled by pixel alpha, leaving alpha
        // alone, so premultiplied values stay within alpha. Byte order is B, G, R: an opaque blue
        // byte of 200 becomes 90 + 101.75 ≈ 192.
        const double k = 0.55;
        int w = src.PixelWidth;
        int h = src.PixelHeight;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            double a = px[i + 3] / 255.0;
            px[i]     = (byte)Math.Round(px[i]     * (1 - k) + 185 * k * a);
            px[i + 1] = (byte)Math.Round(px[i + 1] * (1 - k) + 150 * k * a);
            px[i + 2] = (byte)Math.Round(px[i + 2] * (1 - k) + 40 * k * a);
        }
        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, w * 4);
        result.Freeze();
        return result;
    }

    /// <summary>고래 몸을 WhaleN 줄로 자르고 꼬리 부분을 따로 잘라 둔다.</summary>
    private static WhaleArt MakeWhale(BitmapSource body, BitmapSource fin, BitmapSource far)
    {
        int w = body.PixelWidth;
        int h = body.PixelHeight;
        // Strip i spans floor(i·seg) to ceil((i+1)·seg + 0.6), clamped to the width, so each strip
        // overlaps the next by about a pixel.
        double seg = w / (double)WhaleN;
        var strips = new CroppedBitmap[WhaleN];
        var x0s = new int[WhaleN];
        var x1s = new int[WhaleN];
        for (int i = 0; i < WhaleN; i++)
        {
            int x0 = (int)Math.Floor(i * seg);
            int x1 = Math.Min(w, (int)Math.Ceiling(i * seg + seg + 0.6));
            var strip = new CroppedBitmap(body, new Int32Rect(x0, 0, Math.Max(1, x1 - x0), h));
            strip.Freeze();
            strips[i] = strip;
            x0s[i] = x0;
            x1s[i] = x1;
        }
        // The tail cut starts at strip 22 (round(24) - 2), the same index DrawWhaleBody uses as
        // tailFrom.
        int tailX0 = (int)Math.Floor((Math.Round(WhaleN * 0.8) - 2) * seg);
        var tail = new CroppedBitmap(body, new Int32Rect(tailX0, 0, w - tailX0, h));
        tail.Freeze();
        return new WhaleArt
        {
            Body = body, Fin = fin, FinFar = far,
            Strips = strips, StripX0 = x0s, StripX1 = x1s,
            Tail = new[] { tail }, TailX0 = tailX0,
        };
    }

    /// <summary>화면 크기에 따르는 그림 — 하늘, 무지개, 반사, 안개, 물결 채우기.</summary>
    private void EnsureSized()
    {
        // The key rounds to whole pixels, so sub-pixel changes reuse the bitmaps.
        string key = $"{_w:0}x{_h:0}";
        if (_sizeKey == key) return;
        _sizeKey = key;

        double W = _w;
        double H = _h;
        double horY = H * Hz;
        _bg = RenderSky(W, H);
        _rainbow = RenderRainbow(W, H);
        (_reflect, _reflectH) = RenderReflect(W, H);
        // The mist fades in and out around the horizon. The two fills fade from near the horizon
        // to the wave bottoms used in DrawWave.
        _mistBand  = VGrad(horY - H * 0.025, horY + H * 0.03, ((250, 253, 252), 0.0, 0.0), ((250, 253, 252), 0.42, 0.45), ((250, 253, 252), 0.0, 1.0));
        _backFill  = VGrad(H * 0.672, H * 0.71, ((160, 240, 234), 0.5, 0.0), ((160, 240, 234), 0.0, 1.0));
        _frontFill = VGrad(H * 0.68, H * 0.75, ((90, 218, 220), 0.42, 0.0), ((90, 218, 220), 0.0, 1.0));
    }

    private static BitmapSource RenderSky(double W, double H)
    {
        double horY = H * Hz;
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            var all = new Rect(0, 0, W, horY + 3);
            // A vertical blue-to-pale gradient down to the horizon, then a warm radial glow near
            // the top left over the same rectangle.
            dc.DrawRectangle(VGrad(0, horY,
                    ((63, 159, 232), 1.0, 0.0), ((111, 187, 240), 1.0, 0.3), ((169, 219, 246), 1.0, 0.6),
                    ((217, 240, 250), 1.0, 0.84), ((240, 250, 249), 1.0, 1.0)),
                null, all);
            dc.DrawRectangle(RGrad(W * 0.14, H * 0.05, H * 0.6,
                    ((255, 250, 228), 0.55, 0.0), ((255, 248, 230), 0.18, 0.35), ((255, 248, 230), 0.0, 1.0)),
                null, all);
        }
        return Snap(vis, W, horY + 3);
    }

    /// <summary>무지개 — 안쪽 밝은 호, 주 무지개, 희미한 바깥 무지개를 흐려 그리고 수평선 쪽을 흐리게 한다.</summary>
    private static BitmapSource RenderRainbow(double W, double H)
    {
        double horY = H * Hz;
        double cx = W * RbCx;
        double r = W * RbR;
        double bw = W * RbBw;
        var vis = new DrawingVisual
        {
            Effect = new BlurEffect { Radius = Math.Max(1, Math.Round(H * 0.006)) * 3, KernelType = KernelType.Gaussian },
        };
        using (var dc = vis.RenderOpen())
        {
            // Inner glow: a half-ellipse inside the main bow, flattened to 0.62 height and faintly
            // white toward its rim.
            double ri = r - bw;
            var inner = new StreamGeometry();
            using (var ctx = inner.Open())
            {
                ctx.BeginFigure(new Point(cx - ri, horY), true, true);
                ctx.ArcTo(new Point(cx + ri, horY), new Size(ri, ri * 0.62), 0, false, SweepDirection.Clockwise, true, false);
            }
            inner.Freeze();
            dc.DrawGeometry(Ring(cx, horY, 0, ri, 0.62, ((255, 255, 255), 0.0, 0.0), ((255, 255, 255), 0.03, 0.8), ((255, 255, 255), 0.09, 1.0)), null, inner);

            var all = new Rect(0, 0, W, horY);
            // The main bow and the outer bow are radial bands painted over the whole sky
            // rectangle. The outer bow has its colours reversed and alpha 0.12.
            dc.DrawRectangle(Band(cx, horY, r - bw * 1.4, r + bw * 0.35, 0.62, false, 0.42), null, all);
            double r2 = r * 1.33;
            double bw2 = bw * 1.6;
            dc.DrawRectangle(Band(cx, horY, r2 - bw2, r2 + bw2 * 0.3, 0.62, true, 0.12), null, all);
        }
        // The first snapshot bakes in the blur; the second applies the horizon mask to that
        // bitmap.
        var blurred = Snap(vis, W, horY);

        var faded = new DrawingVisual();
        using (var dc = faded.RenderOpen())
        {
            // The mask fades the last 10% of H above the horizon down to 0.05.
            dc.PushOpacityMask(VGrad(horY - H * 0.1, horY, ((0, 0, 0), 1.0, 0.0), ((0, 0, 0), 0.7, 0.55), ((0, 0, 0), 0.05, 1.0)));
            dc.DrawImage(blurred, new Rect(0, 0, W, horY));
            dc.Pop();
        }
        return Snap(faded, W, horY);
    }

    /// <summary>물에 비친 무지개 두 기둥과 그 높이.</summary>
    private static (BitmapSource, double) RenderReflect(double W, double H)
    {
        double cx = W * RbCx;
        double r = W * RbR;
        double bw = W * RbBw;
        // The reflection is 7% of H tall. One pillar is drawn under each foot with colours running
        // across x; the left pillar is reversed to mirror the right. Both are masked from 0.9 down
        // to 0.
        double rh = H * 0.07;
        double outer = r + bw * 0.2;
        double inner = r - bw * 1.25;
        var vis = new DrawingVisual();
        using (var dc = vis.RenderOpen())
        {
            dc.PushOpacityMask(VGrad(0, rh, ((0, 0, 0), 0.9, 0.0), ((0, 0, 0), 0.0, 1.0)));
            dc.DrawRectangle(HBand(cx - outer, cx - inner, true, 0.8), null, new Rect(cx - outer, 0, outer - inner, rh));
            dc.DrawRectangle(HBand(cx + inner, cx + outer, false, 0.8), null, new Rect(cx + inner, 0, outer - inner, rh));
            dc.Pop();
        }
        return (Snap(vis, W, rh), rh);
    }

    // ---------- 붓 ----------

    private static IEnumerable<(Color color, double offset)> RbStops(bool rev, double a)
    {
        // Stops are a clear edge, seven colours spread from 0.12 to 0.88, then a clear edge; rev
        // flips the order. Colour 3 sits at 0.12 + 0.76·3/6 = 0.5.
        int[][] cs = rev ? Enumerable.Reverse(RbColors).ToArray() : RbColors;
        yield return (Rgba(Rgb(cs[0]), 0), 0);
        for (int i = 0; i < cs.Length; i++)
            yield return (Rgba(Rgb(cs[i]), a), 0.12 + 0.76 * i / 6.0);
        yield return (Rgba(Rgb(cs[6]), 0), 1);
    }

    private static Brush Band(double cx, double cy, double r0, double r1, double k, bool rev, double a)
    {
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(cx, cy),
            GradientOrigin = new Point(cx, cy),
            RadiusX = r1,
            RadiusY = r1 * k,
        };
        foreach (var (color, offset) in RbStops(rev, a))
            brush.GradientStops.Add(new GradientStop(color, (r0 + offset * (r1 - r0)) / r1));
        brush.Freeze();
        return brush;
    }

    private static Brush Ring(double cx, double cy, double r0, double r1, double k, params ((int, int, int) rgb, double a, double at)[] stops)
    {
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(cx, cy),
            GradientOrigin = new Point(cx, cy),
            RadiusX = r1,
            RadiusY = r1 * k,
        };
        foreach (var (rgb, a, at) in stops)
            brush.GradientStops.Add(new GradientStop(Rgba(rgb, a), (r0 + at * (r1 - r0)) / r1));
        brush.Freeze();
        return brush;
    }

    private static Brush HBand(double x0, double x1, bool rev, double a)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(x0, 0),
            EndPoint = new Point(x1, 0),
        };
        foreach (var (color, offset) in RbStops(rev, a))
            brush.GradientStops.Add(new GradientStop(color, offset));
        brush.Freeze();
        return brush;
    }

    /// <summary>색(0 = 옅은 하늘색, 1 = 노랑, 2 = 흰색)·굵기·투명도를 양자화해 캐시한 둥근 펜.</summary>
    private Pen PenOf(int color, double width, double alpha)
    {
        // Width is quantized to 0.25 px and alpha to 1/32. Width 1.08 and alpha 0.6 give key (c,
        // 4, 19), a 1.0 px pen at 19/32.
        var key = (color, (int)Math.Round(width * 4), (int)Math.Round(Math.Clamp(alpha, 0, 1) * 32));
        if (_pens.TryGetValue(key, out var pen))
            return pen;
        (int, int, int) rgb = color switch
        {
            1 => (255, 226, 140),
            2 => (255, 255, 255),
            _ => (238, 249, 255),
        };
        pen = new Pen(Fixed(rgb, key.Item3 / 32.0), key.Item2 / 4.0)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();
        return _pens[key] = pen;
    }

    private static Brush VGrad(double y0, double y1, params ((int, int, int) rgb, double a, double at)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, y0),
            EndPoint = new Point(0, y1),
        };
        foreach (var (rgb, a, at) in stops)
            brush.GradientStops.Add(new GradientStop(Rgba(rgb, a), at));
        brush.Freeze();
        return brush;
    }

    private static Brush HGradStatic(double x0, double x1, params ((int, int, int) rgb, double a, double at)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(x0, 0),
            EndPoint = new Point(x1, 0),
        };
        foreach (var (rgb, a, at) in stops)
            brush.GradientStops.Add(new GradientStop(Rgba(rgb, a), at));
        brush.Freeze();
        return brush;
    }

    private static Brush RGrad(double cx, double cy, double r, params ((int, int, int) rgb, double a, double at)[] stops)
    {
        var brush = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(cx, cy),
            GradientOrigin = new Point(cx, cy),
            RadiusX = r,
            RadiusY = r,
        };
        foreach (var (rgb, a, at) in stops)
            brush.GradientStops.Add(new GradientStop(Rgba(rgb, a), at));
        brush.Freeze();
        return brush;
    }

    private static Brush RGradUnit(params ((int, int, int) rgb, double a, double at)[] stops)
    {
        // Default relative mapping, so the gradient fills the unit box of whatever shape it
        // paints.
        var brush = new RadialGradientBrush();
        foreach (var (rgb, a, at) in stops)
            brush.GradientStops.Add(new GradientStop(Rgba(rgb, a), at));
        brush.Freeze();
        return brush;
    }

    private static BitmapSource Snap(Visual v, double w, double h)
    {
        var host = new ContainerVisual();
        host.Children.Add(v);
        // A 96 dpi premultiplied bitmap, its size rounded up and at least 1 px.
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(host);
        bmp.Freeze();
        return bmp;
    }

    private static Pen RoundPen(Brush b, double w)
    {
        var pen = new Pen(b, w)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>투명도를 64단계로 양자화해 캐시한 단색 붓.</summary>
    private SolidColorBrush Solid(int r, int g, int b, double a)
    {
        // Alpha is quantized to 64 steps, so q is at most 64 and fits in the low byte of the key
        // beside r, g and b.
        int q = Math.Clamp((int)Math.Round(a * 64), 0, 64);
        long key = (long)r << 24 | (long)g << 16 | (long)b << 8 | q;
        if (_solids.TryGetValue(key, out var brush))
            return brush;
        return _solids[key] = Fixed((r, g, b), q / 64.0);
    }

    /// <summary>
    /// Alpha is clamped to 0..1 before scaling to a byte.
    /// </summary>
    private static Color Rgba((int r, int g, int b) c, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);

    private static SolidColorBrush Fixed((int, int, int) c, double a)
    {
        var brush = new SolidColorBrush(Rgba(c, a));
        brush.Freeze();
        return brush;
    }

    private static SolidColorBrush Fixed(int r, int g, int b, double a) => Fixed((r, g, b), a);

    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    internal static (int, int, int) Rgb(int[] c) => (c[0], c[1], c[2]);

    // ---------- 자료 ----------

    /// <summary>돛에 맺힌 물방울(디자인 좌표 비율).</summary>
    private static readonly (double x, double y)[] SailDrops =
    {
        (0.482, 0.44), (0.470, 0.51), (0.452, 0.575), (0.477, 0.585),
        (0.510, 0.42), (0.530, 0.47), (0.570, 0.52), (0.515, 0.56), (0.585, 0.55), (0.545, 0.51),
    };

    /// <summary>부두에 맺힌 물방울(디자인 좌표 비율, size 0 = 무작위 크기).</summary>
    private static readonly (double x, double y, double size)[] PierDrops =
    {
        (0.0120, 0.6362, 0), (0.0360, 0.6358, 0), (0.0580, 0.6360, 0), (0.1000, 0.6358, 0),
        (0.1180, 0.6360, 0), (0.0570, 0.6215, 0), (0.1040, 0.6200, 0), (0.1000, 0.5965, 0),
        (0.0300, 0.6475, 0.7), (0.0820, 0.6475, 0.7),
    };

    /// <summary>무지개 색(안쪽 → 바깥쪽).</summary>
    private static readonly int[][] RbColors =
    {
        new[]{170, 120, 220}, new[]{120, 125, 225}, new[]{95, 165, 240}, new[]{120, 205, 130},
        new[]{255, 232, 120}, new[]{255, 175, 95}, new[]{245, 105, 100},
    };

    /// <summary>
    /// Static brushes are built and frozen when the type initializes.
    /// </summary>
    private static readonly Brush FootFoam  = RGradUnit(((252, 254, 254), 0.55, 0.0), ((252, 254, 254), 0.22, 0.5), ((252, 254, 254), 0.0, 1.0));
    private static readonly Brush DeckLine  = Fixed(255, 250, 232, 0.28);
    private static readonly SolidColorBrush White = Fixed(255, 255, 255, 1);

    /// <summary>
    /// Position in canvas pixels, size factor, flash period and phase.
    /// </summary>
    private sealed class Drop     { public double X, Y, Sz, Per, Ph; }
    /// <summary>
    /// St is the drip state 0..3; T is the time in that state, Y and V are the fall position and
    /// speed.
    /// </summary>
    private sealed class Drip     { public double X, T, Y, V; public int St; }
    private sealed class Glint    { public double X, Y, Per, Ph, Last, Sz; }
    private sealed class Gull     { public double Dx, Dy, S, Ph; }
    /// <summary>
    /// Age grows each tick until it passes Life.
    /// </summary>
    private sealed class RainDrop { public double X, Y, V, Age, Life; }
    private sealed class Spray    { public double X, Y, Vy; }

    /// <summary>고래 그림 — 몸 전체, 줄로 자른 몸, 꼬리, 지느러미 두 개.</summary>
    private sealed class WhaleArt
    {
        /// <summary>
        /// StripX0 and StripX1 are the pixel columns each strip was cut from; DrawWhaleBody uses
        /// them to place the strips.
        /// </summary>
        public required BitmapSource Body;
        public required BitmapSource Fin;
        public required BitmapSource FinFar;
        public required CroppedBitmap[] Strips;
        public required CroppedBitmap[] Tail;
        public required int[]   StripX0;
        public required int[]   StripX1;
        /// <summary>
        /// First pixel column of the tail cut.
        /// </summary>
        public int TailX0;
    }

    /// <summary>고래 자세 — 위치·회전, 그림 상자(Cw·Ch)와 몸 크기(Ww·Hh), 잠수 정도, 몸 줄, 분수 위치.</summary>
    private readonly record struct Pose(double X, double Y, double Rot, double Cw, double Ch,
                                        double Ww, double Hh, double Dive,
                                        (double x, double y, double ang)[] Pts, double Ox, double Oy,
                                        double HeadX, double HeadY);
}

/*
 * Animates gold coins dropping into an isometric vault cavity and keeps two counter strings in
 * step with the animation. Points, capped at 1000 drawn coins, is split into batches of up to 100
 * coins. BuildCoins lays out each coin's rest spot, entry x, start delay and fall time up front
 * from a seeded pseudo-random function, so the same Points always gives the same scene. While
 * running, OnRendering reads a Stopwatch each frame, bakes each landed coin into a frozen drawing
 * added to _settled, clears that pile when a non-final batch ends, and republishes the counters.
 * OnRender then draws the pile, the falling coins, the twinkles and the flash.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Selmelin.Learning.Points.Views.Controls;

//  코인 보관함 — CoinAnimation.js 포트. 코드로 그리므로 해상도 비종속.
//
//  입력: 상자 점수(Points)·누적 포인트(TotalBase).
//  두 숫자는 경과 시간에 비례해 매 프레임 발행한다.
public class CoinVaultControl : FrameworkElement
{
    //  레이아웃(JS와 같은 1360×720권 좌표)
    static readonly Point PtL = new Point(355, 215);
    /// <summary>
    /// ExV and EzV are the two floor edges running from the left corner PtL; PtL, PtL+ExV,
    /// PtL+ExV+EzV and PtL+EzV are the vault's outer corners.
    /// </summary>
    static readonly Vector ExV = new Vector(345, 65), EzV = new Vector(425, -135);
    /// <summary>
    /// Wall is how far each cavity corner is pushed inward along both edge directions from its
    /// outer corner.
    /// </summary>
    const double Wall = 27;
    /// <summary>
    /// Inner cavity corners (left, front, right, back), set once in the static constructor and
    /// blended by Quad.
    /// </summary>
    static readonly Point CavL, CavF, CavR, CavB;

    /// <summary>
    /// Squash is the ratio of a coin's vertical to horizontal radius, about 0.616, which makes the
    /// round face look tilted.
    /// </summary>
    const double CoinScale = 0.72, Squash = 53 / 86.0;
    /// <summary>
    /// With the 0.72 scale, CoinRx is 41.76 and CoinTh is 12.96; CoinTh is also the height each
    /// stacked layer rises by.
    /// </summary>
    const double CoinRx = 58 * CoinScale, CoinTh = 18 * CoinScale;
    /// <summary>
    /// About 41.76 × 0.616 ≈ 25.74.
    /// </summary>
    static readonly double CoinRy = CoinRx * Squash;

    /// <summary>
    /// Coin is a struct, so a copy read from _coins must be written back to the list after any
    /// change.
    /// </summary>
    struct Coin
    {
        /// <summary>
        /// X and Y are the resting position, EntryX is the x where the fall starts, and Delay and
        /// Dur are milliseconds from the clock start.
        /// </summary>
        public double X, Y, EntryX, Delay, Dur;
        /// <summary>
        /// Shade is the opacity of the darkening overlay, Spark is the number of stars (0 to 2),
        /// and Dollar is the coin's own rotated symbol.
        /// </summary>
        public double Shade; public int Spark; public Geometry Dollar;
        /// <summary>
        /// Set once the coin is baked into the pile or skipped as part of a cleared batch.
        /// </summary>
        public bool Settled;
    }
    /// <summary>
    /// U and V place a pile inside the cavity through Quad, and Cap is how many coins stack there.
    /// The twelve caps in Sites add up to 100, equal to MaxCoins, so one full batch fills every
    /// pile exactly.
    /// </summary>
    struct Site { public double U, V; public int Cap; }
    /// <summary>
    /// Position, base radius, phase offset in cycles and period in milliseconds of a star blinking
    /// on a pile top.
    /// </summary>
    struct Twinkle { public double X, Y, R, Phase, Period; }

    const int MaxCoins = 100;     // 배치당 코인 수
    /// <summary>
    /// In the shown code this is the layer index from which a pile's top coin gets two stars
    /// instead of one.
    /// </summary>
    const int MaxBatches = 10;
    /// <summary>
    /// A batch's minimum window is FallMs plus MinStreamStep for each extra coin. A coin starts
    /// StartDy above its rest y and overshoots BounceDy below it, and DropBase shifts every pile
    /// down from its site point.
    /// </summary>
    const double DropBase = 85, MinStreamStep = 10, FallMs = 460, StartDy = -760, BounceDy = 9;
    /// <summary>
    /// EntrySpread lets a coin start up to 100 to either side of its rest x. FlashMs is the pause
    /// between batches, and FlashDrawMs is how long the flash is drawn.
    /// </summary>
    const double EntrySpread = 200, FlashMs = 340, FlashDrawMs = 500;

    //  코인 표면
    static readonly Brush TopBrush, SideBrush, ShadeBrush;
    /// <summary>
    /// Stroke widths scale with S = CoinRx/172, so they shrink with the coin.
    /// </summary>
    static readonly Pen TeethPen, TopEdgePen, HighlightPen, RingLightPen, RingDarkPen, DollarLightPen, DollarDarkPen;
    /// <summary>
    /// Built in coin-local space with the face centre at the origin, and shared by every coin.
    /// </summary>
    static readonly Geometry TeethGeom, HighlightGeom, StarGeom;
    static readonly Transform RingDownTf, DollarDownTf;
    static readonly Brush FlashBrush;
    static readonly Point FlashCenter;
    /// <summary>
    /// A start point followed by five groups of three cubic Bézier points, in design units that
    /// BuildDollar scales, rotates and squashes.
    /// </summary>
    static readonly double[,] DollarCtrl = {
        {46,-36},{40,-62},{8,-72},{-16,-64},{-44,-55},{-50,-24},{-24,-10},{0,3},
        {40,2},{48,26},{55,50},{28,68},{-2,64},{-28,60},{-44,48},{-48,28} };

    //  코인이 쌓이는 봉우리 자리(공동 안의 u·v)와 봉우리마다 쌓는 층 수
    static readonly Site[] Sites = {
        new Site{U=0.42,V=0.44,Cap=12},new Site{U=0.58,V=0.44,Cap=12},
        new Site{U=0.42,V=0.60,Cap=12},new Site{U=0.58,V=0.60,Cap=12},
        new Site{U=0.26,V=0.36,Cap=7},new Site{U=0.74,V=0.36,Cap=7},
        new Site{U=0.26,V=0.66,Cap=7},new Site{U=0.74,V=0.66,Cap=7},
        new Site{U=0.50,V=0.28,Cap=6},new Site{U=0.24,V=0.52,Cap=6},
        new Site{U=0.76,V=0.52,Cap=6},new Site{U=0.50,V=0.74,Cap=6},
    };

    //  코인 수에 따른 전체 재생 시간
    static double TotalMsFor(int count) => count <= 0
        ? 0
        : count <= 100 ? 3500 * count / 100.0
        : count <= 200 ? 3500 + 1500 * (count - 100) / 100.0
        : count <= 300 ? 5000 + 2000 * (count - 200) / 100.0
        : 7000 + 2000 * (count - 300) / 100.0;

    /// <summary>
    /// Caps the coins that are built and drawn; the counter text still counts up to the full
    /// Points.
    /// </summary>
    const int MaxVisualCoins = 1000;

    static CoinVaultControl()
    {
        // Unit vectors along the two edges, so Wall is measured in pixels along each edge.
        Vector c = ExV; c.Normalize();
        Vector e = EzV; e.Normalize();
        Point f = PtL + ExV, bb = PtL + EzV, r = PtL + ExV + EzV;
        // Each inner corner moves Wall pixels inward along both edges, with signs set by which
        // edges meet at that corner.
        CavL = PtL + c * Wall + e * Wall;
        CavF = f - c * Wall + e * Wall;
        CavR = r - c * Wall - e * Wall;
        CavB = bb + c * Wall - e * Wall;

        // The off-centre origin and centre put the brightest spot toward the upper left of the
        // face.
        var top = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.38, 0.30),
            Center = new Point(0.45, 0.40), RadiusX = 0.85, RadiusY = 0.85
        };
        top.GradientStops.Add(new GradientStop(C("#FFE968"), 0));
        top.GradientStops.Add(new GradientStop(C("#FFD426"), 0.45));
        top.GradientStops.Add(new GradientStop(C("#FCB817"), 0.8));
        top.GradientStops.Add(new GradientStop(C("#F0A211"), 1));
        TopBrush = Frozb(top);
        var side = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        side.GradientStops.Add(new GradientStop(C("#F5AB13"), 0));
        side.GradientStops.Add(new GradientStop(C("#E0920C"), 0.55));
        side.GradientStops.Add(new GradientStop(C("#C87A06"), 1));
        SideBrush = Frozb(side);

        // Scale from the 172-unit design space to the coin's radius, about 0.243.
        double S = CoinRx / 172.0;
        ShadeBrush = Froz("#5A3208");
        TeethPen = Pn("#B96F05", 2.3 * CoinScale);
        TopEdgePen = Pn("#E09010", System.Math.Max(1.0, 3 * S));
        HighlightPen = PnRound("#FFF3A6", 11 * S);
        RingLightPen = Pn("#FFEC8F", 4 * S);
        RingDarkPen = Pn("#DD9508", 4.5 * S);
        DollarLightPen = PnRound("#FFEC8F", 15 * S);
        DollarDarkPen = PnRound("#DB8F07", 15 * S);

        // Twelve short vertical strokes down the coin's side, one per angle from 8° to 172° in
        // steps of about 14.9°. Those angles have a positive sine, so the marks fall on the front,
        // lower half of the rim.
        var teeth = new StreamGeometry();
        using (StreamGeometryContext g = teeth.Open())
            for (int i = 0; i < 12; i++)
            {
                double a = (8 + 164.0 * i / 11) * System.Math.PI / 180;
                double x = CoinRx * System.Math.Cos(a), y = CoinRy * System.Math.Sin(a);
                g.BeginFigure(new Point(x, y + 1), false, false);
                // Inset by one pixel at each end, so the marks stay inside the side band of height
                // CoinTh.
                g.LineTo(new Point(x, y + CoinTh - 1), isStroked: true, isSmoothJoin: false);
            }
        teeth.Freeze(); TeethGeom = teeth;

        // A 15-point open polyline along 97% of the rim from 150° to 305°, the upper-left arc,
        // used as the face highlight.
        var hl = new StreamGeometry();
        using (StreamGeometryContext g = hl.Open())
            for (int i = 0; i < 15; i++)
            {
                double a = (150 + 155.0 * i / 14) * System.Math.PI / 180;
                var pt = new Point(CoinRx * 0.97 * System.Math.Cos(a),
                                   CoinRy * 0.97 * System.Math.Sin(a));
                if (i == 0) g.BeginFigure(pt, false, false); else g.LineTo(pt, isStroked: true, isSmoothJoin: false);
            }
        hl.Freeze(); HighlightGeom = hl;

        //  4각 별
        double[,] sp = {{0,-1},{.08,-.28},{.28,-.08},{1,0},{.28,.08},{.08,.28},{0,1},
                        {-.08,.28},{-.28,.08},{-1,0},{-.28,-.08},{-.08,-.28},{0,-1}};
        var star = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext g = star.Open())
        {
            g.BeginFigure(new Point(sp[0, 0], sp[0, 1]), isFilled: true, isClosed: true);
            // Points 1–3, 4–6, 7–9 and 10–12 form four cubic segments; the bound i + 2 < 13 stops
            // after the segment that ends at the closing point.
            for (int i = 1; i + 2 < 13; i += 3)
                g.BezierTo(new Point(sp[i, 0], sp[i, 1]), new Point(sp[i + 1, 0], sp[i + 1, 1]),
                           new Point(sp[i + 2, 0], sp[i + 2, 1]), true, false);
        }
        star.Freeze(); StarGeom = star;

        // Small downward offsets for drawing the light copy of the ring and the dollar just below
        // the dark one.
        RingDownTf = Frozt(new TranslateTransform(0, 2.4 * CoinScale));
        DollarDownTf = Frozt(new TranslateTransform(0, 3 * CoinScale));

        var flash = new RadialGradientBrush();
        flash.GradientStops.Add(new GradientStop(C("#F2FFFFFF"), 0));
        flash.GradientStops.Add(new GradientStop(C("#C8FFE968"), 0.35));
        flash.GradientStops.Add(new GradientStop(C("#66FFD426"), 0.65));
        flash.GradientStops.Add(new GradientStop(C("#00FFD426"), 1));
        FlashBrush = Frozb(flash);
        // The cavity centre, lifted 14 pixels.
        FlashCenter = Quad(0.5, 0.5) + new Vector(0, -14);
    }

    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    static Brush Froz(string hex) { var b = new SolidColorBrush(C(hex)); b.Freeze(); return b; }
    static Brush Frozb(Brush b) { b.Freeze(); return b; }
    static Transform Frozt(Transform t) { t.Freeze(); return t; }
    static Pen Pn(string hex, double th) { var p = new Pen(Froz(hex), th); p.Freeze(); return p; }
    static Pen PnRound(string hex, double th)
    {
        var p = new Pen(Froz(hex), th) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze(); return p;
    }
    /// <summary>
    /// Bilinear blend of the four cavity corners: (0,0) is CavL, (1,0) is CavF, (1,1) is CavR,
    /// (0,1) is CavB, and (0.5,0.5) is their average.
    /// </summary>
    static Point Quad(double u, double v) => new Point(
        CavL.X * (1 - u) * (1 - v) + CavF.X * u * (1 - v) + CavR.X * u * v + CavB.X * (1 - u) * v,
        CavL.Y * (1 - u) * (1 - v) + CavF.Y * u * (1 - v) + CavR.Y * u * v + CavB.Y * (1 - u) * v);

    /// <summary>
    /// Read-only properties: only the control sets them through the keys, while outside code can
    /// bind to the public property.
    /// </summary>
    static readonly DependencyPropertyKey ShownPointsTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ShownPointsText), typeof(string), typeof(CoinVaultControl),
            new PropertyMetadata("+0"));
    public static readonly DependencyProperty ShownPointsTextProperty = ShownPointsTextPropertyKey.DependencyProperty;

    static readonly DependencyPropertyKey ShownTotalTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ShownTotalText), typeof(string), typeof(CoinVaultControl),
            new PropertyMetadata("0 pt"));
    public static readonly DependencyProperty ShownTotalTextProperty = ShownTotalTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Number of non-final batches cleared so far.
    /// </summary>
    static readonly DependencyPropertyKey CompletedChestsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(CompletedChests), typeof(int), typeof(CoinVaultControl),
            new PropertyMetadata(0));
    public static readonly DependencyProperty CompletedChestsProperty = CompletedChestsPropertyKey.DependencyProperty;

    public CoinVaultControl()
    {
        // The control lays out at its design size; ClipToBounds is off, so drawing can spill past
        // it.
        Width = 1360; Height = 720; ClipToBounds = false;
        _twinkleTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(45) };
        // Repaints only when idle, with every coin settled and twinkles present, because while
        // running OnRendering already repaints every frame.
        _twinkleTimer.Tick += (_, _) => { if (!_running && _twinkles.Count > 0 && _firstUnsettled >= _coins.Count && _coins.Count > 0) InvalidateVisual(); };
        // Restart runs here because before loading it only jumps to the end state.
        Loaded += (_, _) => { _twinkleTimer.Start(); Restart(); };
        // Detaches the per-frame handler, so an unloaded control stops animating.
        Unloaded += (_, _) => { StopClock(); _twinkleTimer.Stop(); };
    }

    /// <summary>
    /// Exclusive end index of batch b in _coins; the last batch runs to the end of the list.
    /// </summary>
    int BatchEnd(int b) => b + 1 >= _totalBatches ? _coins.Count : _batchStart[b + 1];

    /// <summary>
    /// Any change rebuilds the coins and restarts the animation.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points), typeof(int), typeof(CoinVaultControl),
        new PropertyMetadata(0, (d, _) => ((CoinVaultControl)d).Restart()));

    /// <summary>
    /// Changes only the totals text; the animation keeps running.
    /// </summary>
    public static readonly DependencyProperty TotalBaseProperty = DependencyProperty.Register(
        nameof(TotalBase), typeof(int), typeof(CoinVaultControl),
        new PropertyMetadata(0, (d, _) => ((CoinVaultControl)d).PublishCounters()));

    public static readonly DependencyProperty AnimateProperty = DependencyProperty.Register(
        nameof(Animate), typeof(bool), typeof(CoinVaultControl),
        new PropertyMetadata(true, (d, _) => ((CoinVaultControl)d).Restart()));

    public int Points { get => (int)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public int TotalBase { get => (int)GetValue(TotalBaseProperty); set => SetValue(TotalBaseProperty, value); }
    public bool Animate { get => (bool)GetValue(AnimateProperty); set => SetValue(AnimateProperty, value); }
    public string ShownPointsText { get => (string)GetValue(ShownPointsTextProperty); private set => SetValue(ShownPointsTextPropertyKey, value); }
    public string ShownTotalText { get => (string)GetValue(ShownTotalTextProperty); private set => SetValue(ShownTotalTextPropertyKey, value); }
    public int CompletedChests { get => (int)GetValue(CompletedChestsProperty); private set => SetValue(CompletedChestsPropertyKey, value); }

    // ── 시계 상태 ──
    readonly List<Coin> _coins = new();
    /// <summary>
    /// Each landed coin is baked once into a frozen drawing here, so each frame only the coins
    /// still falling are drawn from scratch.
    /// </summary>
    readonly DrawingGroup _settled = new();
    readonly Stopwatch _clock = new();
    readonly List<Twinkle> _twinkles = new();
    /// <summary>
    /// Runs from construction and is not reset, so twinkles keep their phase across restarts.
    /// </summary>
    readonly Stopwatch _twinkleClock = Stopwatch.StartNew();
    readonly DispatcherTimer _twinkleTimer;
    readonly List<int> _batchStart = new();   // 배치별 시작 인덱스
    /// <summary>
    /// _flashStart is -1 when no flash is showing.
    /// </summary>
    double _totalMs, _nowMs, _flashStart = -1;
    /// <summary>
    /// Coins before _firstUnsettled have settled and coins from _activeEnd on have not started, so
    /// only the range between them can be falling.
    /// </summary>
    int _firstUnsettled, _activeEnd, _totalBatches, _clearedBatches;
    bool _running, _forcePlay;

    public void SkipToEnd()
    {
        // Does nothing when no animation is running.
        if (!_running) return;
        StopClock();
        _nowMs = _totalMs;
        SettleAll();
        PublishCounters();
        InvalidateVisual();
    }

    /// <summary>
    /// Restart runs synchronously, so the flag is cleared again right after; this plays the
    /// animation even when Animate is false.
    /// </summary>
    public void Replay() { _forcePlay = true; Restart(); _forcePlay = false; }

    //  포인트/애니메이션이 바뀌면 처음부터
    void Restart()
    {
        // Stopping first keeps the Rendering handler from being attached twice.
        StopClock();
        _settled.Children.Clear();
        _firstUnsettled = 0; _activeEnd = 0; _nowMs = 0; _clearedBatches = 0; _flashStart = -1;
        CompletedChests = 0;
        // Points is clamped to 0..1000; for example, Points 1500 builds 1000 coins in 10 batches.
        BuildCoins(System.Math.Max(0, System.Math.Min(Points, MaxVisualCoins)));
        // Before loading, with animation off, or with no coins, the control jumps straight to the
        // final pile.
        if (!IsLoaded || (!Animate && !_forcePlay) || _coins.Count == 0)
        {
            _nowMs = _totalMs;
            SettleAll();
            PublishCounters();
            InvalidateVisual();
            return;
        }
        _running = true;
        _clock.Restart();
        // From here each display frame calls OnRendering until StopClock detaches it.
        CompositionTarget.Rendering += OnRendering;
        PublishCounters();
        InvalidateVisual();
    }

    void StopClock()
    {
        // The guard keeps the handler subscription and _running in step.
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnRendering;
        _clock.Stop();
    }

    void OnRendering(object? sender, System.EventArgs e)
    {
        // Elapsed time since Restart drives every position, so dropped frames just skip ahead.
        // Within a batch, delays rise with index, so the activation scan stops at the first coin
        // still waiting.
        _nowMs = _clock.Elapsed.TotalMilliseconds;
        while (_activeEnd < _coins.Count && _coins[_activeEnd].Delay <= _nowMs) _activeEnd++;
        // Bakes each active coin whose Delay + Dur has passed. The next loop moves _firstUnsettled
        // only past a settled prefix, so a later coin landing first does not advance it.
        for (int i = _firstUnsettled; i < _activeEnd; i++)
            if (!_coins[i].Settled && _coins[i].Delay + _coins[i].Dur <= _nowMs) Settle(i);
        while (_firstUnsettled < _coins.Count && _coins[_firstUnsettled].Settled) _firstUnsettled++;

        //  배치가 마지막 코인까지 빠지면 쌓인 코인을 비우고 덮개 후광을 띄운다
        while (_clearedBatches < _totalBatches - 1 && _firstUnsettled >= BatchEnd(_clearedBatches))
        {
            // The loop bound leaves out the last batch, so its pile stays visible; the while form
            // handles several batches finishing in the same frame.
            _settled.Children.Clear();
            _flashStart = _nowMs;
            _clearedBatches++;
            CompletedChests = _clearedBatches;
        }

        // Publishes before repainting, so the text and the coins match this frame.
        PublishCounters();
        InvalidateVisual();
        // Stops only after the timeline, every coin and any running flash have finished; coins can
        // land after _totalMs when the minimum start gap stretches a batch.
        if (_nowMs >= _totalMs && _firstUnsettled >= _coins.Count
            && (_flashStart < 0 || _nowMs - _flashStart >= FlashDrawMs))
            StopClock();
    }

    /// <summary>
    /// Jumps to the end state: earlier batches count as cleared and leave no coins, and only the
    /// final batch is baked into the pile.
    /// </summary>
    void SettleAll()
    {
        _settled.Children.Clear();
        _flashStart = -1;
        _clearedBatches = System.Math.Max(0, _totalBatches - 1);
        CompletedChests = _clearedBatches;
        // For example, 250 coins make three batches and start is 200. Coins 0–199 are only marked
        // settled, coins 200–249 are drawn, and CompletedChests becomes 2.
        int start = _totalBatches <= 1 ? 0 : _batchStart[_totalBatches - 1];
        for (int i = 0; i < _coins.Count; i++)
        {
            Coin c = _coins[i];
            if (i < start) { c.Settled = true; _coins[i] = c; continue; }   // 정산된 배치는 흔적 없이
            c.Settled = false; _coins[i] = c; Settle(i);
        }
        // With both cursors at the end, OnRender draws no falling coins.
        _firstUnsettled = _coins.Count; _activeEnd = _coins.Count;
    }

    /// <summary>
    /// Draws the coin at the origin into its own DrawingGroup, places it with a frozen translation
    /// and appends it to the pile, so earlier baked coins are never redrawn.
    /// </summary>
    void Settle(int i)
    {
        Coin c = _coins[i];
        var g = new DrawingGroup();
        using (DrawingContext dc = g.Open()) RenderCoin(dc, in c);
        var t = new TranslateTransform(c.X, c.Y); t.Freeze();
        g.Transform = t; g.Freeze();
        _settled.Children.Add(g);
        // Writes the struct copy back so the Settled flag sticks.
        c.Settled = true; _coins[i] = c;
    }

    /// <summary>
    /// Counts up in proportion to elapsed time. For example, Points 250 with _totalMs 6000 at 3000
    /// ms shows +125 and TotalBase + 125. With no timeline the fraction is 1.
    /// </summary>
    void PublishCounters()
    {
        int shown = (int)JsRound((Points <= 0 || _totalMs <= 0
            ? 1 : System.Math.Min(1.0, _nowMs / _totalMs)) * Points);
        // "N0" groups digits with the current culture's separator.
        ShownPointsText = "+" + shown.ToString("N0");
        ShownTotalText = (TotalBase + shown).ToString("N0") + " pt";
    }

    //  ── 배치 빌드 ──
    void BuildCoins(int count)
    {
        // Clears the previous layout; _totalMs uses the clamped count, so 1000 coins take 21000
        // ms.
        _coins.Clear(); _batchStart.Clear(); _twinkles.Clear();
        _totalBatches = 0; _totalMs = TotalMsFor(count);
        if (count <= 0) return;

        // Ceiling division: 250 coins give three batches of 100, 100 and 50.
        _totalBatches = (count + MaxCoins - 1) / MaxCoins;
        //  배치 사이 점멸 시간을 뺀 나머지를 배치마다 나눠 받는다.
        double inner = TotalMsFor(count) - (_totalBatches - 1) * FlashMs;
        // Each batch first gets its minimum window: 1450 ms for 100 coins and 950 ms for 50.
        var bw = new double[_totalBatches]; double winSum = 0;
        for (int b = 0; b < _totalBatches; b++)
        {
            int bc = System.Math.Min(MaxCoins, count - b * MaxCoins);
            bw[b] = FallMs + (bc - 1) * MinStreamStep;   // 최소 폭
            winSum += bw[b];
        }
        double t0 = 0;
        for (int b = 0; b < _totalBatches; b++)
        {
            int bc = System.Math.Min(MaxCoins, count - b * MaxCoins);
            // Spare time is shared out by coin count; otherwise every window shrinks in
            // proportion. For 250 coins, inner is 6000 − 680 = 5320 and the minimums sum to 3850,
            // so the windows are 2038, 2038 and 1244 ms.
            double win = winSum <= inner ? bw[b] + (inner - winSum) * bc / count : inner * bw[b] / winSum;
            _batchStart.Add(_coins.Count);
            BuildBatch(bc, t0, win, b * MaxCoins, b == _totalBatches - 1);
            // The next batch starts after this window plus the flash pause, so for 250 coins the
            // batches start at 0, 2378 and 4756 ms.
            t0 += win + FlashMs;
        }
    }

    /// <summary>
    /// Stacks up to 100 coins layer by layer across the sites, then gives each coin an entry x, a
    /// fall time and a start delay from t0 on. seedBase keeps each batch's random draws distinct.
    /// </summary>
    void BuildBatch(int count, double t0, double window, int seedBase, bool collectTwinkles)
    {
        var coins = new List<Coin>(count);
        int made = 0;
        int maxCap = 0;
        foreach (Site s in Sites)
            if (s.Cap > maxCap) maxCap = s.Cap;

        //  Shine 좌표 — 봉우리마다 마지막으로 놓인 코인
        var tw = new (double X, double Y, int Seed, bool Is)[Sites.Length];
        // Layer n puts one coin on each site whose Cap exceeds n: twelve coins for layers 0–5,
        // eight for layer 6 and four for layers 7–11, 100 in all.
        for (int n = 0; n < maxCap && made < count; n++)
        {
            int layerStart = coins.Count;
            for (int s = 0; s < Sites.Length && made < count; s++)
            {
                if (n >= Sites[s].Cap) continue;   // 층 수를 다 채운 봉우리에는 놓지 않는다
                Point p = Quad(Sites[s].U, Sites[s].V);
                // The top coin sits on the site's last layer, so a partial batch may leave a site
                // without one.
                bool isTop = n == Sites[s].Cap - 1;
                // The offsets added to this seed below give each property its own draw.
                int seed = seedBase + made;
                const double jitterX = 14, jitterY = 4;
                // Jitter is ±7 px horizontally and ±2 px vertically; each layer sits CoinTh higher
                // than the one below.
                double x = JsRound(p.X + (Rnd(seed) - 0.5) * jitterX);
                double y = JsRound(p.Y + DropBase - CoinTh * n + (Rnd(seed + 99) - 0.5) * jitterY);
                coins.Add(new Coin
                {
                    X = x, Y = y,
                    Shade = n <= 2 ? 0.3 : n <= 5 ? 0.14 : 0,
                    //  봉우리 맨 위 코인의 60%에만 별 — 10층 이상이면 둘
                    Spark = isTop ? (Rnd(seed + 7) < 0.6 ? (n >= MaxBatches ? 2 : 1) : 0) : 0,
                    Dollar = BuildDollar(-34 + Rnd(seed + 13) * 56),
                });
                // Overwritten on each layer, so it ends up holding the highest coin placed on each
                // site.
                tw[s] = (x, y, seed, true);
                made++;
            }
            //  한 층을 다 놓은 뒤 골고루 섞는다
            Shuffle(coins, layerStart, coins.Count - layerStart, seedBase + n);
        }

        // Only the final batch's piles stay on screen, so only that batch gets twinkles.
        if (collectTwinkles)
            foreach (var s in tw)
                if (s.Is)
                    _twinkles.Add(new Twinkle
                    {
                        X = s.X + (Rnd(s.Seed + 41) - 0.5) * CoinRx * 1.2,
                        Y = s.Y + (Rnd(s.Seed + 43) - 0.5) * CoinRy * 1.2,
                        R = (3 + Rnd(s.Seed + 47) * 2.5) * 2 * CoinScale,
                        Phase = Rnd(s.Seed + 53), Period = 1600 + Rnd(s.Seed + 59) * 1800,
                    });

        //  떨어지기 시작 지연 — 배치를 window에 고르게 펼친다. 시작 간격에도 최소가 있어
        //  코인이 늘면 마지막 코인이 배치를 넘기고, 상자·덮개 예약이 그만큼 밀린다.
        double firstGap = coins.Count > 1
            ? System.Math.Max((window - FallMs) / (coins.Count - 1), 4) : 0;

        //  진입 위치·낙하 시간·지연
        double r0 = CavL.X + CoinRx, r1 = CavR.X - CoinRx;
        // Indices are taken after shuffling, so coins start layer by layer, in shuffled order
        // within each layer.
        for (int i = 0; i < coins.Count; i++)
        {
            Coin c = coins[i]; int seed = seedBase + i;
            // Clamped so the starting x keeps the whole coin inside the cavity's horizontal span.
            c.EntryX = Clamp(c.X + (Rnd(seed + 31) - 0.5) * EntrySpread, r0, r1);
            // Fall time varies between about 391 and 529 ms.
            c.Dur = FallMs * (0.85 + Rnd(seed + 17) * 0.3);
            // Jitter of at most ±0.4 gap keeps consecutive delays at least 0.2 gap apart, so
            // delays rise with index, which the activation scan in OnRendering depends on.
            c.Delay = t0 + System.Math.Max(0, i * firstGap + (Rnd(seed + 91) - 0.5) * firstGap * 0.8);
            coins[i] = c;
        }
        _coins.AddRange(coins);
    }

    //  ── 달러 기호 모양 — 세로 획 + 베지에 곡선
    static Geometry BuildDollar(double rotDeg)
    {
        // s maps design units to pixels. Each point is rotated by rotDeg and then flattened
        // vertically by Squash, so the symbol lies on the tilted face.
        double s = CoinRx / 172.0, rad = rotDeg * System.Math.PI / 180;
        double cr = System.Math.Cos(rad), sr = System.Math.Sin(rad);
        Point Tf(double px, double py)
        {
            double x0 = px * s, y0 = py * s;
            return new Point(x0 * cr - y0 * sr, (x0 * sr + y0 * cr) * Squash);
        }
        var g = new StreamGeometry();
        using (StreamGeometryContext dc = g.Open())
        {
            // The first figure is the vertical stroke; the second is the curve built from
            // DollarCtrl.
            dc.BeginFigure(Tf(0, -88), false, false);
            dc.LineTo(Tf(0, 86), true, false);
            dc.BeginFigure(Tf(DollarCtrl[0, 0], DollarCtrl[0, 1]), false, false);
            // i runs 1, 4, 7, 10, 13, using rows 1–15 as five cubic segments.
            for (int i = 1; i + 2 < 16; i += 3)
                dc.BezierTo(Tf(DollarCtrl[i, 0], DollarCtrl[i, 1]), Tf(DollarCtrl[i + 1, 0], DollarCtrl[i + 1, 1]),
                            Tf(DollarCtrl[i + 2, 0], DollarCtrl[i + 2, 1]), true, false);
        }
        g.Freeze(); return g;
    }

    /// <summary>
    /// Fisher–Yates shuffle of the range start..start+len driven by Rnd, so the order depends only
    /// on seed.
    /// </summary>
    static void Shuffle(List<Coin> list, int start, int len, int seed)
    {
        for (int i = len - 1; i > 0; i--)
        {
            int j = (int)(Rnd(seed * 977 + i * 13 + 5) * (i + 1));
            // Keeps j within 0..i even at the top of Rnd's range.
            if (j > i) j = i;
            (list[start + i], list[start + j]) = (list[start + j], list[start + i]);
        }
    }

    //  결정적 의사난수
    static double Rnd(int i) { double s = System.Math.Sin(i * 12.9898) * 43758.5453; return s - System.Math.Floor(s); }

    //  JS의 Math.round — C#의 Math.Round는 짝수 반올림이라 결과가 다르다
    static double JsRound(double v) => System.Math.Floor(v + 0.5);

    //  v를 lo..hi로 자른다 — lo 검사가 먼저다
    static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

    //  ── 낙하 시간 계산 — 베지에 근사(p1 0.45/0.55, 8회) ──
    static void ComputeFall(double p, out double dy, out double glide, out double opacity)
    {
        // p is fall progress from 0 to 1; opacity fades in over the first 6%.
        p = Clamp(p, 0, 1);
        opacity = p < 0.06 ? p / 0.06 : 1;
        // The glide eases over the first 88% of progress, carrying the coin from 760 above rest to
        // 9 below it; the last 12% eases it back up. At p = 0.94, Bezier(0.5) gives 0.51875 and dy
        // is about 4.33.
        double gx = Clamp(p / 0.88, 0, 1);
        glide = Bezier(gx);
        if (p < 0.88) dy = StartDy + (BounceDy - StartDy) * glide;
        else
        {
            double back = Bezier((p - 0.88) / 0.12);
            dy = BounceDy - BounceDy * back;
        }
    }

    //  x 곡선(0.45, 0.55)을 뉴턴 반복으로 풀고 y 곡선(0.05, 1)에서 읽는다
    static double Bezier(double x)
    {
        // Solves x(t) = x by Newton's method starting from t = x, then returns y(t); both curves
        // run from 0 to 1.
        x = Clamp(x, 0, 1);
        double t = x;
        for (int i = 0; i < 8; i++)
        {
            double d = CubicDeriv(t, 0.45, 0.55);
            // Stops before dividing by a near-zero slope.
            if (System.Math.Abs(d) < 1e-6) break;
            t -= (Cubic(t, 0.45, 0.55) - x) / d;
            t = Clamp(t, 0, 1);
        }
        return Cubic(t, 0.05, 1);
    }
    /// <summary>
    /// One-dimensional cubic Bézier with end values 0 and 1 and inner control values a and b.
    /// </summary>
    static double Cubic(double t, double a, double b)
    { double o = 1 - t; return 3 * o * o * t * a + 3 * o * t * t * b + t * t * t; }
    /// <summary>
    /// Derivative of Cubic with respect to t.
    /// </summary>
    static double CubicDeriv(double t, double a, double b)
    { double o = 1 - t; return 3 * o * o * a + 6 * o * t * (b - a) + 3 * t * t * (1 - b); }

    // ── 코인 렌더링 ──
    static void RenderCoin(DrawingContext dc, in Coin c)
    {
        // ① 옆면(두께)
        dc.DrawEllipse(SideBrush, null, new Point(0, CoinTh), CoinRx, CoinRy);
        // The ellipse lowered by CoinTh and this rectangle between the two rims form the coin's
        // side; the face drawn later covers the upper half.
        dc.DrawRectangle(SideBrush, null, new Rect(-CoinRx, 0, CoinRx * 2, CoinTh));

        // ② 옆면의 톱니 자국(불투명도 0.85)
        dc.PushOpacity(0.85); dc.DrawGeometry(null, TeethPen, TeethGeom); dc.Pop();

        // ③ 윗면 + 림 테두리
        dc.DrawEllipse(TopBrush, TopEdgePen, new Point(0, 0), CoinRx, CoinRy);

        // ④ 윗면 반짝임(불투명도 0.75)
        dc.PushOpacity(0.75); dc.DrawGeometry(null, HighlightPen, HighlightGeom); dc.Pop();

        // ⑤ 안쪽 링 — 밝은 링을 조금 내려 0.9로, 그 위에 어두운 링
        dc.PushOpacity(0.9);
        // The light ring is nudged down under both the opacity and the transform, and both are
        // popped before the dark ring is drawn.
        dc.PushTransform(RingDownTf);
        dc.DrawEllipse(null, RingLightPen, new Point(0, 0), CoinRx * 0.78, CoinRy * 0.78);
        dc.Pop(); dc.Pop();
        dc.DrawEllipse(null, RingDarkPen, new Point(0, 0), CoinRx * 0.78, CoinRy * 0.78);

        // ⑥ 달러 기호 — 밝은 획을 조금 내려 0.9로, 그 위에 어두운 획
        dc.PushOpacity(0.9);
        dc.PushTransform(DollarDownTf);
        dc.DrawGeometry(null, DollarLightPen, c.Dollar);
        dc.Pop(); dc.Pop();
        dc.DrawGeometry(null, DollarDarkPen, c.Dollar);

        // ⑦ 그늘 — 옆면 아래와 윗면에 덮는다
        if (c.Shade > 0.01)
        {
            dc.PushOpacity(c.Shade);
            // This ellipse is centred at 1.5 × CoinTh and made taller by half the thickness, so it
            // covers the side; the next one darkens the face.
            dc.DrawEllipse(ShadeBrush, null, new Point(0, CoinTh * 1.5), CoinRx + 1, CoinRy + 1 + CoinTh / 2);
            dc.DrawEllipse(ShadeBrush, null, new Point(0, 0), CoinRx, CoinRy);
            dc.Pop();
        }

        // ⑧ 반짝임 별 — Spark 수만큼
        if (c.Spark >= 1) DrawStar(dc, -CoinRx * 0.8, -CoinRy * 0.25, 9 * CoinScale);
        // A second, smaller star toward the upper right.
        if (c.Spark >= 2) DrawStar(dc, CoinRx * 0.55, -CoinRy * 0.65, 6 * CoinScale);
    }

    //  윗면 별 — 흰 후광(반지름 0.3r) + 흰 별
    static void DrawStar(DrawingContext dc, double x, double y, double r)
    {
        // A soft disc of radius 0.3 r under the star.
        dc.PushOpacity(0.35);
        dc.DrawEllipse(Brushes.White, null, new Point(x, y), r * 0.3, r * 0.3);
        dc.Pop();
        // Scale comes first, then translate: the unit star grows to radius r and is then moved to
        // (x, y).
        var tg = new TransformGroup();
        tg.Children.Add(new ScaleTransform(r, r));
        tg.Children.Add(new TranslateTransform(x, y));
        tg.Freeze();
        dc.PushTransform(tg);
        dc.DrawGeometry(Brushes.White, null, StarGeom);
        dc.Pop();
    }

    /// <summary>
    /// Paint order is the pile, then falling coins, then twinkles, then the flash on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawDrawing(_settled);

        // ── 떨어지는 중인 코인 ──
        for (int i = _firstUnsettled; i < _activeEnd; i++)
        {
            Coin c = _coins[i];
            if (c.Settled) continue;
            // Coins between the cursors have started, so progress is at least 0; ComputeFall
            // clamps any value above 1.
            ComputeFall((_nowMs - c.Delay) / c.Dur, out double dy, out double glide, out double o);
            // Horizontal position follows the same eased curve as the drop, moving from EntryX to
            // X.
            double dx = c.EntryX + (c.X - c.EntryX) * glide;
            dc.PushOpacity(o);
            dc.PushTransform(new TranslateTransform(dx, c.Y + dy));
            RenderCoin(dc, in c);
            dc.Pop(); dc.Pop();
        }

        // ── 봉우리의 점멸 — 낙하가 모두 끝난 뒤, 별 하나씩 무작위 주기로 뜨고 사라진다 ──
        if (_twinkles.Count > 0 && _coins.Count > 0 && _firstUnsettled >= _coins.Count)
        {
            // Uses the free-running twinkle clock instead of _nowMs, so twinkles keep moving after
            // the animation clock stops.
            double tm = _twinkleClock.Elapsed.TotalMilliseconds;
            foreach (Twinkle sp in _twinkles)
            {
                double v = System.Math.Sin(2 * System.Math.PI * (tm / sp.Period + sp.Phase));
                if (v <= 0.55) continue;   // 주기의 약 31%만 켜진다
                // a maps the visible part of the sine, 0.55 to 1, onto 0 to 1, which fades the
                // star in and scales it from 0.7 to 1.2 of its radius.
                double a = (v - 0.55) / 0.45;
                dc.PushOpacity(a * 0.9);
                DrawStar(dc, sp.X, sp.Y, sp.R * (0.7 + 0.5 * a));
                dc.Pop();
            }
        }

        // ── 덮개 후광 — 0.5초 동안 떠올랐다 사라지며 커진다 ──
        if (_flashStart >= 0)
        {
            // ft runs from 0 to 1 over 500 ms. Opacity follows sin(π ft), rising and then falling,
            // while the scale grows from 0.85 to 1.25.
            double ft = (_nowMs - _flashStart) / FlashDrawMs;
            // Clearing _flashStart here also lets the stop check in OnRendering pass.
            if (ft >= 1) { _flashStart = -1; return; }
            double v = System.Math.Sin(System.Math.PI * ft), sc = 0.85 + 0.4 * ft;
            dc.PushOpacity(v * 0.85);
            // Translates to the flash centre and then scales around it, with the stars at fixed
            // offsets from that centre.
            dc.PushTransform(new TranslateTransform(FlashCenter.X, FlashCenter.Y));
            dc.PushTransform(new ScaleTransform(sc, sc));
            dc.DrawEllipse(FlashBrush, null, new Point(0, 0), 360, 165);
            DrawStar(dc, -215, -55, 20);
            DrawStar(dc, 185, -95, 14);
            DrawStar(dc, 45, 55, 11);
            dc.Pop(); dc.Pop(); dc.Pop();
        }
    }
}

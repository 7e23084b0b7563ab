/*
 * Simulates and draws an animated snowy scene with WPF drawing primitives: falling flakes that
 * leave fading marks on a rippling ground, drifting clouds, and a slowly scrolling far band. A
 * caller advances the state with Tick, passing time in seconds and the surface size, and then
 * calls Draw once for each SnowyPart so the layers can be stacked separately. Flakes and marks are
 * kept in pixels, so Tick discards them when the size changes and also clears the sprite key,
 * which makes the next sky draw rasterize the cloud and band sprites again. Cloud positions are
 * stored as fractions of width and height, so they survive a resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.Snowy
{
    /// <summary>
    /// Selects which layer Draw paints: Sky holds the cloud sprites and band, Snow the back ground
    /// and flakes, and Front the front ground with its melt marks and rings.
    /// </summary>
    public enum SnowyPart { Sky, Snow, Front }

    /// <summary>
    /// Snowy preset weather effects for the snowy ground: gusting flake field, drifting snow clouds,
    /// ground melt marks.
    /// Performance: soft clouds are pre-rendered offscreen sprites at half resolution ONCE per size
    /// (cached) and simply blitted + drifted each frame; ground snow = 2 pale-tinted vector blobs per
    /// flake; melt marks and rings are binned by alpha into a few shared geometries.
    /// </summary>
    public sealed class SnowyWeather
    {
        // ---- Tunables ----
        private const double Intensity = 1200;   // base flake count, scaled by gusts
        /// <summary>
        /// Tick adds sines of amplitude 10 and 5 to this value, so the wind angle swings between
        /// about -7 and 23 degrees.
        /// </summary>
        private const double WindDeg = 8;        // base wind angle in degrees
        /// <summary>
        /// Scales the drawn flake radius and the radius of the melt mark a landed flake leaves.
        /// </summary>
        private const double FlakeSize = 1.2;    // flake radius multiplier
        /// <summary>
        /// Scales the ripple height in Surf and also sets the base term of each flake's radius in
        /// Spawn.
        /// </summary>
        private const double Waves = 1.1;        // wave height multiplier
        /// <summary>
        /// The gust factor stays within 0 to 1, so the target count runs from 660 to 1380 and stays
        /// below this cap.
        /// </summary>
        private const int MaxFlakes = 1400;
        /// <summary>
        /// Once this many marks exist, landing flakes add none until older marks expire.
        /// </summary>
        private const int MaxMelts = 240;
        // ---------------------------------------------------------------

        // Perf: sprites are rasterized at half resolution and drawn at full size.
        private const double SpriteScale = 0.5;

        /// <summary>
        /// Pixel position X, Y; depth Z in 0..1 (a larger Z gives a bigger, faster, more opaque
        /// flake); radius R; fall speed V in pixels per second; sway amplitude Sw as a fraction of
        /// height, sway frequency Sf, phase Ph and alpha A.
        /// </summary>
        private sealed class Flake { public double X, Y, Z, R, V, Sw, Sf, Ph, A; }
        /// <summary>
        /// A ground mark at pixel X that keeps its flake's depth and radius; Age grows by the frame
        /// step until it passes Life seconds.
        /// </summary>
        private sealed class Melt { public double X, Z, R, Age, Life; }
        /// <summary>
        /// U is the position across the cluster width, V the lift above the baseline and R the
        /// radius, with V and R as fractions of the cluster height.
        /// </summary>
        private sealed class Puff { public double U, V, R; }
        private sealed class Cluster
        {
            /// <summary>
            /// Du is the offset from the cloud's X in width fractions; W and H are the size
            /// fractions; DxAmp, F and Ph drive a sideways wobble; Af and APh drive an opacity
            /// pulse; Dv is the slow drift rate of Du.
            /// </summary>
            public double Du, W, H, DxAmp, F, Ph, APh, Af, Dv;
            /// <summary>
            /// Filled by RenderCloud; Pad and BaseY locate the puff baseline inside the sprite so
            /// DrawSky can place it on the cloud's Base.
            /// </summary>
            public BitmapSource? Sprite; public double Pad, BaseY, SpriteW, SpriteH;   // single glow sprite
            public List<Puff> Puffs = new();
        }
        private sealed class Cloud
        {
            /// <summary>
            /// Layer 0 is far and 1 is near; X is the left edge and W the total width as width
            /// fractions; Base is the baseline as a height fraction; V is the drift speed,
            /// modulated by Vf and VPh.
            /// </summary>
            public int Layer; public double X, Base, W, V, VPh, Vf;
            public List<Cluster> Clusters = new();
        }
        /// <summary>
        /// U is the position as a width fraction, R the radius as a height fraction and Dy a small
        /// vertical jitter.
        /// </summary>
        private sealed class BandPuff { public double U, R, Dy; }

        private readonly Random _r = new();
        /// <summary>
        /// _last stays -1 until the first tick; _bandX is the band scroll offset, kept in [0,1).
        /// </summary>
        private double _t, _w, _h, _last = -1, _bandX;
        /// <summary>
        /// False on creation and after a resize, so the next refill spreads flakes across the
        /// visible area rather than only above it.
        /// </summary>
        private bool _filled;

        private readonly List<Flake> _flakes = new();
        private readonly List<Melt> _melts = new();
        private readonly List<Cloud> _clouds = new();
        private readonly List<BandPuff> _band = new();

        // pre-rendered horizon-band sprite
        private BitmapSource? _bandSprite;
        /// <summary>
        /// Rounded size the sprites were rendered at; null forces EnsureSprites to render them
        /// again.
        /// </summary>
        private string? _spriteKey;

        // ground fills (vertical gradients, blue palette)
        private Brush? _backFill, _frontFill;
        /// <summary>
        /// Height the ground fills were built for; -1 forces the first build.
        /// </summary>
        private double _fillKeyH = -1;

        /// <summary>
        /// Cloud layout is drawn from the instance's random generator once and kept for its
        /// lifetime.
        /// </summary>
        public SnowyWeather() { InitClouds(); }

        /// <summary>
        /// Runs in order: resize handling, cloud and band drift, target flake count, flake motion
        /// and landing, then mark ageing.
        /// </summary>
        public void Tick(double t, double w, double h)
        {
            // A repeated t returns early, so one frame is never stepped twice.
            if(w < 10 || h < 10 || t == _last) return;
            // The first tick moves nothing; later steps are clamped to 0..0.05 s, so a 0.2 s stall
            // advances only 0.05 s and time running backwards advances 0.
            double step = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
            _last = t; _t = t;
            // The 0.5 px tolerance ignores sub-pixel jitter; a real resize drops flakes and marks
            // because their coordinates are in pixels.
            if(Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
            {
                _w = w; _h = h;
                _flakes.Clear(); _melts.Clear();
                _filled = false;
                _spriteKey = null;       // size changed → re-render sprites at new size
            }
            double W = _w, H = _h;

            // Drift clouds along (no stacking)
            foreach(var cloud in _clouds)
            {
                // The drift speed swings by ±45% around V over time.
                cloud.X += cloud.V * (1.0 + 0.45 * Math.Sin(t * cloud.Vf + cloud.VPh)) * step;
                // A cloud past 1.2 widths restarts fully off the left edge, and one drifting too
                // far left restarts at 1.15.
                if(cloud.X > 1.2)          cloud.X = -cloud.W - 0.1;
                if(cloud.X < -cloud.W - 0.15) cloud.X = 1.15;
                // Dv lies within ±0.01, so a cluster slides at most 0.0002 widths per second
                // relative to its cloud, with no bound on the total offset.
                foreach(var cl in cloud.Clusters) cl.Du += cl.Dv * 0.02 * step;
            }
            // At 0.003 widths per second one full band cycle takes about 333 seconds.
            _bandX = (_bandX + 0.003 * step) % 1.0;

            // Intensity varies in steady-loop gusts
            double gust = 0.5 + 0.5 * Math.Sin(t * 0.23) * Math.Sin(t * 0.61 + 1.0);
            // The product of two sines keeps gust in 0..1; for example gust 0.5 gives round(1200 ×
            // 0.85) = 1020 flakes.
            int target = Math.Min(MaxFlakes, (int)Math.Round(Intensity * (0.55 + 0.6 * gust)));
            // gusty base wind direction + subtle per-frame swaying (width-proportional via tan → ~25px)
            double windDeg = WindDeg + 10.0 * Math.Sin(t * 0.23) + 5.0 * Math.Sin(t * 0.7 + 2.0);
            // The tangent turns the angle into a slope; at 8 degrees it is about 0.14, and it is
            // multiplied by each flake's fall speed.
            double lean = Math.Tan(windDeg * Math.PI / 180.0);
            while(_flakes.Count < target) _flakes.Add(Spawn(!_filled));
            // After the first fill, every new flake starts above the top edge.
            _filled = true;

            for(int i = 0; i < _flakes.Count; i++)
            {
                var f = _flakes[i];
                // Horizontal motion is wind drift proportional to fall speed plus a cosine sway of
                // Sw × H pixels per second.
                f.X += (lean * f.V * 1.6
                        + Math.Cos(t * f.Sf + f.Ph) * f.Sw * H) * step;
                // The fall speed itself oscillates by ±15% of V.
                f.Y += (f.V + Math.Sin(t * f.Sf * 0.7 + f.Ph) * f.V * 0.15) * step;
                // Flakes live in a band from -0.25W to 1.25W; leaving one side shifts them by the
                // 1.45W band width to the other.
                if(f.X > W * 1.25) f.X -= W * 1.45; else if(f.X < -W * 0.25) f.X += W * 1.45;
                // Lands against the front surface, offset lower by Z × H × 0.004 so nearer flakes
                // touch down slightly further down.
                if(f.Y >= Surf(f.X, 1) + f.Z * H * 0.004)
                {
                    // Marks are left only inside the visible width, only by flakes with Z above
                    // 0.2, and only below the cap.
                    if(f.X > 0 && f.X < W && f.Z > 0.20 && _melts.Count < MaxMelts)
                        _melts.Add(new Melt { X = f.X, Z = f.Z, R = f.R * FlakeSize,
                                              Life = 0.6 + _r.NextDouble() * 0.6 });
                    // When a gust eases and the list is longer than target, landed flakes past the
                    // target are removed rather than respawned; the decrement keeps the loop from
                    // skipping the next one.
                    if(i >= target) { _flakes.RemoveAt(i); i--; }
                    else _flakes[i] = Spawn(false);
                }
            }
            // Walking backwards keeps RemoveAt from shifting marks not yet visited; Age is
            // advanced inside the test.
            for(int m = _melts.Count - 1; m >= 0; m--)
                if((_melts[m].Age += step) > _melts[m].Life) _melts.RemoveAt(m);
        }

        /// <summary>
        /// With anywhere true Y falls within the top 68% of the height; otherwise it starts between
        /// 20 and 0.3H + 20 pixels above the top.
        /// </summary>
        private Flake Spawn(bool anywhere)
        {
            double W = _w, H = _h;

            // Raising the uniform value to 1.6 favours small depths; the median z is 0.5^1.6,
            // about 0.33, so most flakes are small and slow.
            double z = Math.Pow(_r.NextDouble(), 1.6);
            return new Flake {
                X = _r.NextDouble() * W * 1.4 - W * 0.2,
                Y = anywhere ? _r.NextDouble() * H * 0.68 : -_r.NextDouble() * H * 0.30 - 20,
                Z = z,
                R = (Waves + z * 2.2) * (0.75 + _r.NextDouble() * 0.4) * (H / 900.0),
                V = (0.03 + z * 0.085) * (0.75 + _r.NextDouble() * 0.5) * H,
                Sw = (0.004 + _r.NextDouble() * 0.012) * (0.5 + z),
                Sf = 0.5 + _r.NextDouble() * 1.2,
                Ph = _r.NextDouble() * 6.28,
                A = (0.4 + z * 0.55) * (0.7 + _r.NextDouble() * 0.3)
            };
        }

        // Ground surface — deterministic traveling ripples (layer 0 = back, 1 = front)
        private double Surf(double x, int layer)
        {
            // Layer 0 rests at 0.684H and layer 1 at 0.697H, with sums of travelling sines on top;
            // at H = 900 the front baseline is 627.3 px with up to about 20 px of ripple.
            double H = _h, amp = Waves * H;
            double u = x / _w, w = _t;
            return layer == 0
                ? H * 0.684
                  + amp * 0.006 * Math.Sin(u * 9.5 - w * 1.1)
                  + amp * 0.004 * Math.Sin(u * 23.0 + w * 1.7)
                : H * 0.697
                  + amp * 0.011 * Math.Sin(u * 6.3 - w * 0.9 + 1.2)
                  + amp * 0.006 * Math.Sin(u * 15.7 + w * 1.5)
                  + amp * 0.003 * Math.Sin(u * 37.0 - w * 2.6);
        }

        // ------- cloud layout: each cloud is a row of clusters, each cluster a set of soft puffs;
        // the far band is a row of beads. Shapes are rendered to sprites in EnsureSprites. ----------------
        private void InitClouds()
        {
            // Puff lift and size follow a sine arch across the cluster, so the middle rises
            // highest.
            Cluster MkCluster(double du, double w, double h)
            {
                var cl = new Cluster {
                    Du = du, W = w, H = h,
                    DxAmp = 0.006 + l() * 0.018, F = 0.04 + l() * 0.08, Ph = l() * 6.28,
                    APh = l() * 6.28, Af = 0.05 + l() * 0.08, Dv = (l() - 0.5) * 0.02
                };
                // Each cluster gets between 12 and 22 puffs.
                int n = 12 + (int)Math.Round(l() * 10);
                for(int i = 0; i < n; i++)
                {
                    // The arch peaks at uu = 0.5; at uu = 0.1 it is only about 0.39, so edge puffs
                    // are lower and smaller.
                    double uu = 0.1 + l() * 0.8, arc = Math.Pow(Math.Sin(Math.PI * uu), 0.8);
                    cl.Puffs.Add(new Puff { U = uu, V = l() * arc * 0.6, R = (0.22 + 0.38 * arc) * (0.65 + l() * 0.55) });
                }
                return cl;
            }

            Cloud Mk(int layer, double x, double baseY, double w, double h)
            {
                var cl = new Cloud { Layer = layer, X = x, Base = baseY };
                // Each cloud gets between 2 and 4 clusters.
                int nc = 2 + (int)Math.Round(l() * 2);
                double du = 0;
                for(int i = 0; i < nc; i++)
                {
                    double cw = (w / nc) * (0.9 + l() * 0.7), ch = h * (0.65 + l() * 0.5);
                    cl.Clusters.Add(MkCluster(du, cw, ch));
                    // Each next cluster starts 55% to 105% of the current width further on, so
                    // clusters usually overlap; the cloud's W is the sum of these advances.
                    du += cw * (0.55 + l() * 0.5);
                }
                cl.W = du;
                // Far clouds drift at 0.002 to 0.007 widths per second, near ones at 0.005 to
                // 0.016.
                cl.V = layer == 0 ? 0.002 + l() * 0.005 : 0.005 + l() * 0.011;
                cl.VPh = l() * 6.28;
                cl.Vf = 0.05 + l() * 0.1;
                return cl;
            }

            // The four far clouds start about 0.31 widths apart from -0.1, with jitter of ±0.05.
            for(int i = 0; i < 4; i++)   // far snow clouds: smaller, flatter
                _clouds.Add(Mk(0, -0.1 + (i / 4.0) * 1.25 + (l() - 0.5) * 0.1,
                    (0.070 + l() * 0.070) * 0.64, 0.20 + l() * 0.12, 0.070 + l() * 0.040));
            for(int i = 0; i < 5; i++)   // near snow clouds: taller, lower down
                _clouds.Add(Mk(1, -0.15 + (i / 5.0) * 1.3 + (l() - 0.5) * 0.12,
                    (0.10 + l() * 0.08) * 0.64, 0.24 + l() * 0.14, 0.09 + l() * 0.05));
            // Beads are laid every 0.06 to 0.11 widths from -0.05 to past 1.08, so the strip runs
            // slightly beyond both edges.
            for(double u = -0.05; u < 1.08; u += 0.06 + l() * 0.05)   // far cloud/mountain band beads
                _band.Add(new BandPuff { U = u, R = 0.06 + l() * 0.05, Dy = l() * 0.015 });
        }

        // pre-render clouds (per cluster) and the horizon band once per size at half resolution;
        // blitted at full size afterwards. Per-frame cost = 1 image draw per cluster — no gradient work.
        private void EnsureSprites()
        {
            // The key rounds to whole pixels, so sprites are rebuilt only when the rounded size
            // changes or Tick clears the key.
            string key = $"{_w:0}x{_h:0}";
            if(_spriteKey == key) return;
            // Each cluster stores its own sprite and placement data.
            foreach(var cloud in _clouds)
                foreach(var cluster in cloud.Clusters)
                    RenderCloud(cluster, cloud.Layer);
            _bandSprite = RenderBand();
            _spriteKey = key;
        }

        /// <summary>One cloud = N radial-gradient blob glow (layer palette: light top → darker
        /// base). One sprite per cluster; per-frame draw = 1 image blit per cluster.</summary>
        private void RenderCloud(Cluster cl, int layer)
        {
            // The far layer uses the lighter palette and the near layer the darker one.
            var (top, light, dark) = layer == 0
                ? ((160, 168, 184), (240, 243, 248), (92, 100, 120))
                : ((122, 130, 150), (222, 227, 238), (52, 58, 78));
            // The puff area is 1.4 times the cluster height to leave headroom above the baseline;
            // a pad of half that height on each side keeps soft edges inside the bitmap.
            double H = cl.H * _h,
                   pw = Math.Ceiling(cl.W * _w), ph = Math.Ceiling(H * 1.4);
            double pad = Math.Ceiling(H * 0.5);
            double fullW = pw + pad * 2, fullH = ph + pad * 2;
            // The baseline sits 85% of the way down the puff area.
            double baseY = pad + ph * 0.85;
            var group = new DrawingGroup();
            foreach(var p in cl.Puffs)
                group.Children.Add(SoftPuff(pad + p.U * pw,
                                            baseY - p.V * H - p.R * H * 0.35,
                                            p.R * H, top, 0.95));
            var dv = new DrawingVisual();
            using(var dc = dv.RenderOpen())
            {
                // The puffs are drawn once for their base color, then the same drawing masks the
                // shading gradient so it shows only where puffs are.
                dc.DrawDrawing(group);
                // Shading gradient clipped to the puff shapes by an opacity mask.
                dc.PushOpacityMask(new DrawingBrush(group)
                {
                    Stretch = Stretch.None,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, fullW, fullH),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, fullW, fullH),
                    AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top
                });
                // The gradient runs from H above the baseline to 0.15H below it: light at the top,
                // transparent in the middle, dark at the bottom.
                var cast = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                                                     StartPoint = new Point(0, baseY - H),
                                                     EndPoint = new Point(0, baseY + H * 0.15) };
                cast.GradientStops.Add(new GradientStop(Rgba(light, 1.0), 0.00));
                cast.GradientStops.Add(new GradientStop(Rgba(light, 0.55), 0.28));
                cast.GradientStops.Add(new GradientStop(Rgba(top, 0.0), 0.50));
                cast.GradientStops.Add(new GradientStop(Rgba(dark, 0.7), 0.72));
                cast.GradientStops.Add(new GradientStop(Rgba(dark, 1.0), 1.00));
                dc.DrawRectangle(cast, null, new Rect(0, 0, fullW, fullH));
                // Ends the opacity mask pushed before the gradient.
                dc.Pop();
            }
            // The bitmap is half size, but the stored width and height are full size, so DrawImage
            // scales it back up.
            cl.Sprite = Snap(dv, fullW, fullH);
            cl.Pad = pad; cl.BaseY = baseY; cl.SpriteW = fullW; cl.SpriteH = fullH;
        }

        /// <summary>The far cloud-and-mountain band beaded flat at the sky's top — pre-rendered
        /// once at full width and blitted twice per frame for cyclic scrolling.</summary>
        private BitmapSource RenderBand()
        {
            double W = _w, H = _h;
            // The strip is 0.2H tall; the fog gradient fills its top 0.12H.
            double pw = Math.Ceiling(W), ph = Math.Ceiling(H * 0.20);
            var dv = new DrawingVisual();
            using(var dc = dv.RenderOpen())
            {
                var fog = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                                                    StartPoint = new Point(0, 0),
                                                    EndPoint = new Point(0, H * 0.12) };
                fog.GradientStops.Add(new GradientStop(Rgba((120, 128, 146), 0.9), 0));
                fog.GradientStops.Add(new GradientStop(Rgba((120, 128, 146), 0), 1));
                dc.DrawRectangle(fog, null, new Rect(0, 0, pw, H * 0.12));
                foreach(var p in _band)
                    dc.DrawDrawing(SoftPuff(p.U * W, H * (0.010 + p.Dy), p.R * H, (132, 140, 158), 0.8));
            }
            return Snap(dv, pw, ph);
        }

        /// <summary>
        /// A circle filled by a radial gradient that holds nearly full alpha to 72% of the radius
        /// and then fades to zero at the edge.
        /// </summary>
        private static GeometryDrawing SoftPuff(double x, double y, double r, (int, int, int) c, double a)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Rgba(c, a), 0.0));
            brush.GradientStops.Add(new GradientStop(Rgba(c, a * 0.95), 0.72));
            brush.GradientStops.Add(new GradientStop(Rgba(c, a * 0.5), 0.86));
            brush.GradientStops.Add(new GradientStop(Rgba(c, 0), 1.0));
            brush.Freeze();
            return new GeometryDrawing(brush, null, new EllipseGeometry(new Point(x, y), r, r));
        }

        /// <summary>
        /// Scaling the visual by SpriteScale halves the bitmap; at 96 DPI one pixel is one
        /// device-independent unit, and each side is at least 1 px.
        /// </summary>
        private static BitmapSource Snap(Visual v, double w, double h)
        {
            var holder = new ContainerVisual { Transform = new ScaleTransform(SpriteScale, SpriteScale) };
            holder.Children.Add(v);
            var target = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w * SpriteScale)),
                                                Math.Max(1, (int)Math.Ceiling(h * SpriteScale)),
                                                96, 96, PixelFormats.Pbgra32);
            target.Render(holder);
            // Frozen, the bitmap is immutable and can be drawn every frame without further copies.
            target.Freeze();
            return target;
        }

        // ============================ Drawing ============================

        public void Draw(SnowyPart part, DrawingContext dc)
        {
            // Also covers Draw being called before any Tick, while the size is still 0.
            if(_w < 10 || _h < 10) return;
            switch(part)
            {
                case SnowyPart.Sky:   DrawSky(dc);   break;
                case SnowyPart.Snow:  DrawSnow(dc);  break;
                case SnowyPart.Front: DrawFront(dc); break;
            }
        }

        private void DrawSky(DrawingContext dc)
        {
            // Sprites are built lazily here because rendering needs the current size.
            EnsureSprites();
            double W = _w, H = _h, t = _t;
            // sprite puffs: one opacity layer per visible cluster
            foreach(var cloud in _clouds)
                foreach(var cl in cloud.Clusters)
                {
                    if(cl.Sprite == null) continue;
                    // Adds a slow sideways wobble to the cluster's offset within its cloud.
                    double dux = cl.Du + cl.DxAmp * Math.Sin(t * cl.F + cl.Ph);
                    // Subtracting Pad and BaseY lines the sprite's puff area and baseline up with
                    // the cloud position, plus a bob of up to 0.004H.
                    double x = (cloud.X + dux) * W - cl.Pad, y = cloud.Base * H
                               + Math.Sin(t * cl.F * 0.7 + cl.Ph) * H * 0.004 - cl.BaseY;
                    // Clusters wholly outside the width are skipped.
                    if(x > W || x + cl.SpriteW < 0) continue;
                    // Opacity pulses between 0.44 and 1.0.
                    dc.PushOpacity(0.72 + 0.28 * Math.Sin(t * cl.Af + cl.APh));
                    dc.DrawImage(cl.Sprite, new Rect(x, y, cl.SpriteW, cl.SpriteH));
                    dc.Pop();
                }
            // far cloud band: the pre-rendered bead strip, cyclic in X
            if(_bandSprite != null)
            {
                // The double modulo keeps x0 in [0, W) even for a negative offset; the copies at
                // x0 and x0 - W together span the width.
                double x0 = ((_bandX % 1.0) + 1.0) % 1.0 * W, hh = Math.Ceiling(H * 0.20);
                dc.DrawImage(_bandSprite, new Rect(x0, 0, Math.Ceiling(W), hh));
                dc.DrawImage(_bandSprite, new Rect(x0 - W, 0, Math.Ceiling(W), hh));
            }
        }

        private void DrawSnow(DrawingContext dc)
        {
            EnsureFills();
            // The back ground is filled from its surface down to 0.71H.
            DrawWave(dc, 0, _h * 0.71, _backFill!, BackCrest);
            var near = new Blobs();
            var far = new Blobs();
            foreach(var f in _flakes)
            {
                // Each flake is two concentric ellipses: a larger one at half alpha as a halo and
                // a smaller core at full alpha.
                double r = f.R * FlakeSize * 1.25;
                // The brightness boost is capped at 1.
                double a = Math.Min(1.0, f.A + 0.15); // slightly brighter pale snow, vectorized
                near.Add(a * 0.5, f.X, f.Y, r * 0.8, r * 0.8);
                far.Add(a, f.X, f.Y, r * 0.62, r * 0.62);
            }
            near.Draw(dc);
            far.Draw(dc);
        }

        private void DrawFront(DrawingContext dc)
        {
            double H = _h;
            EnsureFills();
            // The front ground is filled down to 0.75H.
            DrawWave(dc, 1, H * 0.75, _frontFill!, FrontCrest);

            var bg = new Blobs();    // wider, fainter marks
            var fg = new Blobs();    // smaller, stronger marks
            var melts = new Dictionary<int, (StreamGeometry g, StreamGeometryContext ctx)>();
            foreach(var mk in _melts)
            {
                double prog = mk.Age / mk.Life;
                // The mark uses the same height as the landing test, so it rides the moving
                // ripples.
                double riY = Surf(mk.X, 1) + mk.Z * H * 0.004;
                // The mark shrinks to 40% of its width and fades linearly to zero; for R = 2 at
                // half life the width term is 2 × 1.7 × 0.7 = 2.38.
                double ept = mk.R * 1.7 * (1.0 - prog * 0.6);
                double a = (1.0 - prog) * (0.20 + mk.Z * 0.35);
                bg.Add(a * 0.5, mk.X, riY, ept * 0.8, ept * 0.32);
                fg.Add(a,       mk.X, riY, ept * 0.62, ept * 0.25);
                // Only near marks, with Z above 0.6, get a spreading ring.
                if(mk.Z > 0.6)                          // small ring of spreading water
                {
                    double r = mk.R * (1.5 + prog * 4.0);
                    const int BUCKETS = 18;             // ring alpha binned into a few shared geometries
                    // The bucket follows remaining life: a new mark gives 18 and one at half life
                    // gives 9.
                    int key = Math.Clamp((int)Math.Round((1.0 - prog) * BUCKETS), 0, BUCKETS);
                    // Only the ring is skipped; the mark's blobs were already added.
                    if(key == 0) continue;
                    (StreamGeometry g, StreamGeometryContext ctx) rg;
                    // One geometry per bucket is opened on first use and closed just before
                    // drawing.
                    if(!melts.TryGetValue(key, out rg))
                    {
                        var g = new StreamGeometry();
                        melts[key] = rg = (g, g.Open());
                    }
                    Ellipse(rg.ctx, mk.X, riY, r, r * 0.25, false);
                }
            }
            bg.Draw(dc);
            fg.Draw(dc);
            foreach(var (key, rg) in melts)
            {
                // The context must be closed before its geometry is drawn.
                rg.ctx.Close();
                // The pen for bucket k has alpha k/100, so rings stay at most 0.18 opaque.
                dc.DrawGeometry(null, RingByHundredth[key], rg.g);
            }
        }

        /// <summary>
        /// Traces two half-arcs, right to left and back; filled figures are drawn unstroked,
        /// outline figures stroked.
        /// </summary>
        private static void Ellipse(StreamGeometryContext ctx, double x, double y,
                                    double rx, double ry, bool filled)
        {
            var s = new Size(rx, ry);
            ctx.BeginFigure(new Point(x + rx, y), filled, true);
            ctx.ArcTo(new Point(x - rx, y), s, 0, false, SweepDirection.Clockwise, !filled, false);
            ctx.ArcTo(new Point(x + rx, y), s, 0, false, SweepDirection.Clockwise, !filled, false);
        }

        /// <summary>
        /// Deterministic traveling-ripple ground: the surface is sampled across the width, filled
        /// down to the given bottom and outlined with a crest line.
        /// </summary>
        private void DrawWave(DrawingContext dc, int layer, double bottom,
                              Brush fill, Pen crest)
        {
            // Samples at least every 4 px, or every W/240 on wide surfaces; for W = 1920 that is 8
            // px.
            double W = _w, STEP = Math.Max(4.0, W / 240.0);
            var pts = new List<Point>();
            // Sampling one step past W makes the last segment reach the right edge.
            for(double x = 0; x <= W + STEP; x += STEP) pts.Add(new Point(x, Surf(x, layer)));
            var body = new StreamGeometry();
            using(var ctx = body.Open())
            {
                // The body runs along the surface, drops to the bottom and returns along it as a
                // closed, filled polygon.
                ctx.BeginFigure(pts[0], true, true);
                ctx.PolyLineTo(pts.Skip(1).ToList(), false, false);
                // close the body down to the base across the whole width
                ctx.LineTo(new Point(W + STEP, bottom), false, false);
                ctx.LineTo(new Point(0, bottom), false, false);
            }
            body.Freeze();
            dc.DrawGeometry(fill, null, body);
            var line = new StreamGeometry();
            using(var ctx = line.Open())
            {
                // The crest reuses the same points as an open, stroked line.
                ctx.BeginFigure(pts[0], false, false);
                ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
            }
            line.Freeze();
            dc.DrawGeometry(null, crest, line);
        }

        private void EnsureFills()
        {
            // The gradients vary only vertically, so the height alone decides when they must be
            // rebuilt.
            if(_fillKeyH == _h) return;
            // vertical gradient fills, keyed to height
            _backFill  = VFill(_h * 0.672, _h * 0.710, (70,  132, 185), 0.45);
            _frontFill = VFill(_h * 0.680, _h * 0.750, (28,   96, 158), 0.55);
            _fillKeyH = _h;
        }

        private static LinearGradientBrush VFill(double top, double bottom,
                                                 (int, int, int) c, double a)
        {
            var b = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute,
                                              StartPoint = new Point(0, top),
                                              EndPoint = new Point(0, bottom) };
            b.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
            b.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
            b.Freeze();
            return b;
        }

        // Colors helpers

        private static readonly SolidColorBrush[] WhiteByTenth = Enumerable.Range(0, 11)
                                                         .Select(i => Brush(255, 255, 255, i / 10.0)).ToArray();
        /// <summary>
        /// Nineteen pens cover ring buckets 0 to 18, each 0.6 px wide with alpha index/100.
        /// </summary>
        private static readonly Pen[] RingByHundredth = Enumerable.Range(0, 19)
                                                        .Select(i => Frozen(new Pen(Brush(230, 240, 255, i / 100.0), 0.6))).ToArray();
        /// <summary>
        /// The front crest is drawn slightly stronger than the back one.
        /// </summary>
        private static readonly Pen BackCrest = Frozen(new Pen(Brush(210, 235, 250, 0.18), 1)),
                                    FrontCrest = Frozen(new Pen(Brush(210, 235, 250, 0.28), 1));

        /// <summary>
        /// Alpha is clamped to 0..1 and rounded to a byte; for example 0.55 becomes 140.
        /// </summary>
        private static Color Rgba((int r, int g, int b) c, double a) =>
            Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255),
                           (byte)c.r, (byte)c.g, (byte)c.b);
        /// <summary>
        /// Frozen brushes can be shared by the static tables and reused every frame.
        /// </summary>
        private static SolidColorBrush Brush(int r, int g, int b, double a)
        {
            var x = new SolidColorBrush(Rgba((r, g, b), a));
            x.Freeze();
            return x;
        }
        private static Pen Frozen(Pen p) { p.Freeze(); return p; }

        /// <summary>
        /// All cloud layout randomness comes from this value in [0,1) drawn from the shared
        /// generator.
        /// </summary>
        private double l() { return _r.NextDouble(); }

        /// <summary>
        /// Per-blob opacity binning: a handful of bucket geometries (one brush per bucket).
        /// Tenths are smooth enough for the pale snow-ground alphas.
        /// </summary>
        private sealed class Blobs
        {
            /// <summary>
            /// Slots 1 to 10 hold alpha tenths; slot 0 is never opened.
            /// </summary>
            private readonly StreamGeometry[] _geo = new StreamGeometry[11];
            private readonly StreamGeometryContext[] _ctx = new StreamGeometryContext[11];

            public void Add(double alpha, double x, double y, double rx, double ry)
            {
                // Alpha 0.34 goes to slot 3, and 0.04 rounds to slot 0.
                int key = Math.Clamp((int)Math.Round(alpha * 10), 0, 10);
                // Skips invisible alphas and ellipses narrower than 0.2 px.
                if(key == 0 || rx < 0.2) return;
                if(_ctx[key] == null) { _geo[key] = new StreamGeometry(); _ctx[key] = _geo[key].Open(); }
                SnowyWeather.Ellipse(_ctx[key], x, y, rx, ry, true);
            }

            public void Draw(DrawingContext dc)
            {
                // Draws the opened slots in rising alpha order, closing each context first.
                for(int key = 1; key <= 10; key++)
                    if(_ctx[key] != null)
                    {
                        _ctx[key].Close();
                        dc.DrawGeometry(WhiteByTenth[key], null, _geo[key]);
                    }
            }
        }
    }
}

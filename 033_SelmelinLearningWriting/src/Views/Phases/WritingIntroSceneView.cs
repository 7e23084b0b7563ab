/*
 * Shows a weaving-themed intro scene for a learning unit. Show turns the bound Unit's state and
 * done-step count into a woven count from 0 to Steps. It uses that count to pick the shadow and
 * shade templates, show that many bands, and set up the PickLayer overlay. PickLayer draws the row
 * being woven in perspective: a golden weft running from the left edge to a shuttle placed at
 * Pick. While the piece is unfinished, a CompositionTarget.Rendering handler, throttled to about
 * 33 ms, sweeps Pick back and forth with PickAt. StartPick shifts the clock so the motion begins
 * exactly at StillPick, and Loaded and Unloaded start and stop the handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selmelin.Learning.Kit.Controls;

namespace Selmelin.Learning.Writing.Views.Phases;

public partial class WritingIntroSceneView : UserControl
{
    /// <summary>
    /// Band count; a woven count of Steps means the piece is finished, and anything below it means
    /// weaving is still in progress.
    /// </summary>
    public const int Steps = 6;
    /// <summary>
    /// StillPick is the shuttle's resting position, and PickFrom and PickTo bound its sweep, all in
    /// PickLayer's 0..1 row coordinate u.
    /// </summary>
    public const double StillPick = 0.44;
    public const double PickFrom = 0.2;
    public const double PickTo = 0.82;

    /// <summary>
    /// One pass in one direction takes 7 s, so a full back-and-forth cycle takes 14 s.
    /// </summary>
    public static readonly System.TimeSpan PassEvery = System.TimeSpan.FromSeconds(7);
    /// <summary>
    /// Frame throttle, giving roughly 30 overlay redraws per second.
    /// </summary>
    private static readonly System.TimeSpan FrameEvery = System.TimeSpan.FromMilliseconds(33);

    public sealed class PickLayer : System.Windows.FrameworkElement
    {
        /// <summary>
        /// F acts as the focal length, and (Cx, Cy) is the pixel point that projected world
        /// coordinates are centred on.
        /// </summary>
        public const double F = 760;
        public const double Cx = 960;
        public const double Cy = 430;
        /// <summary>
        /// The row runs in world x/z from (X0, Z0) to (X1, Z1), so it recedes as u grows; u=0 lands
        /// at screen x 960+760*(-1)=200, and u=1 at about 1118.
        /// </summary>
        public const double X0 = -2.2;
        public const double Z0 = 2.2;
        public const double X1 = 1;
        public const double Z1 = 4.8;
        /// <summary>
        /// Nc is the number of warp columns; rows run down from Yc, each Dy high, with Head rows
        /// before the first band and Br rows per band.
        /// </summary>
        public const int Nc = 60;
        public const int Head = 5;
        public const int Br = 9;
        public const double Yc = -1.15;
        public const double Dy = 0.0245;

        private static readonly System.Windows.Media.Brush Glow = MakeGlow();

        /// <summary>
        /// -1 draws nothing; otherwise it holds the number of finished bands.
        /// </summary>
        public int Woven { get; set; } = -1;
        public double Pick { get; set; } = 0.44;

        public PickLayer()
        {
            Width = 1920;
            Height = 976;
            IsHitTestVisible = false;
        }

        public static double Lx(double u) => X0 + u * (X1 - X0);

        public static double Lz(double u) => Z0 + u * (Z1 - Z0);

        /// <summary>
        /// Perspective projection of row position u and world height y; for example L(0, 0) = (200,
        /// 430).
        /// </summary>
        public static Point L(double u, double y) => new(Cx + F * Lx(u) / Lz(u), Cy + F * y / Lz(u));

        /// <summary>
        /// Pixels per world unit at u: about 345 at u=0, falling to about 158 at u=1.
        /// </summary>
        public static double Sc(double u) => F / Lz(u);

        /// <summary>
        /// Uw gives the centre of column k, and Uc gives its left edge.
        /// </summary>
        public static double Uw(int k) => (k + 0.5) / Nc;

        public static double Uc(int k) => k / (double)Nc;

        /// <summary>
        /// World y of the fell after the given bands; a finished piece gets three extra rows. For
        /// woven=2: -1.15 + (5+18)*0.0245 = -0.5865.
        /// </summary>
        public static double FellOf(int woven) => Yc + (Head + woven * Br + (woven == Steps ? 3 : 0)) * Dy;

        /// <summary>
        /// Unpacks 0xRRGGBB; each byte cast keeps only the low 8 bits of the shifted value.
        /// </summary>
        private static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        private static Brush B(uint rgb, double op = 1)
        {
            var brush = new SolidColorBrush(C(rgb)) { Opacity = op };
            brush.Freeze();
            return brush;
        }

        private static Pen P(uint rgb, double w, double op = 1, bool round = false)
        {
            var pen = new Pen(B(rgb, op), w);
            if (round)
            {
                pen.StartLineCap = PenLineCap.Round;
                pen.EndLineCap = PenLineCap.Round;
                pen.LineJoin = PenLineJoin.Round;
            }
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Needs at least one point; the closed flag sets both fill and closure, so an open
        /// polyline is stroked but not filled.
        /// </summary>
        private static Geometry Poly(IReadOnlyList<Point> pts, bool closed = true)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(pts[0], closed, closed);
                var rest = new List<Point>(pts.Count - 1);
                for (int i = 1; i < pts.Count; i++)
                    rest.Add(pts[i]);
                ctx.PolyLineTo(rest, true, true);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Absolute mapping places the gradient stops at pixel heights y0..y1, so shading follows
        /// the projected shape.
        /// </summary>
        private static LinearGradientBrush Vertical(double y0, double y1, params (double Offset, uint Color)[] stops)
        {
            var brush = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, y0),
                EndPoint = new Point(0, y1),
            };
            foreach (var (offset, color) in stops)
                brush.GradientStops.Add(new GradientStop(C(color), offset));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Warm, semi-transparent centre fading to fully transparent at the rim, used as the
        /// shuttle's halo.
        /// </summary>
        private static Brush MakeGlow()
        {
            var brush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(76, 255, 215, 122), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(25, 255, 200, 103), 0.5));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 200, 103), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Draws back to front: weft glow, weft ribs, warp crossings, trail, then the shuttle
        /// parts, the warps over it and the sparkles.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (Woven < 0) return;

            double p = Pick;
            // The weft lies at the middle of the row just below the current fell.
            double fell = FellOf(Woven) + Dy / 2;
            // The shuttle spans p ± 0.1, so the weft stops 0.09 before p, just inside its left
            // tip; with p=0.44 the tail is 0.35.
            double tail = p - (0.1 - 0.01);
            Point start = L(0, fell);
            Point end = L(tail, fell);

            // Two wide translucent strokes form a soft glow beneath the weft.
            dc.DrawLine(P(0xFFD77A, Wpx(0.2) * 4.5, 0.14), start, end);
            dc.DrawLine(P(0xFFD77A, Wpx(0.2) * 2.4, 0.2), start, end);

            // End widths let the ribs taper with depth between the left edge and the tail.
            double w0 = Wpx(0);
            double w1 = Wpx(tail);
            // Three ribs are stacked — a dark underside, the main colour and a light highlight —
            // so the thread looks rounded.
            Rib(1.5, 0.1, 0x7A5A1E, 1);
            Rib(1, 0, 0xEBC66A, 1);
            Rib(0.45, -0.18, 0xFFF3C8, 0.95);
            dc.DrawLine(P(0xFFF4CF, 1, 0.8), L(0, fell - 0.006), L(tail, fell - 0.006));

            // Warp width is taken at u=0.2 and rounded to 0.1 px: 760/2.72*0.0055 ≈ 1.54 becomes
            // 1.5.
            var warpPen = P(0xEADBBE, System.Math.Round(Sc(0.2) * 0.0055 * 10) / 10);
            // Odd columns pass over the weft; they are drawn only left of the tail, where weft
            // already exists.
            for (int k = 1; k < Nc; k += 2)
            {
                double u = Uw(k);
                if (u < tail)
                    dc.DrawLine(warpPen, L(u, fell - 0.01715), L(u, fell + 0.01715));
            }

            // Screen y grows downward, so the curve dips below the fell from the tail to just
            // short of the shuttle's centre.
            var trail = new StreamGeometry();
            using (var ctx = trail.Open())
            {
                ctx.BeginFigure(L(tail, fell), false, false);
                ctx.QuadraticBezierTo(L(p - 0.1 * 0.45, fell + 0.03), L(p - 0.03, fell + 0.035), true, false);
            }
            trail.Freeze();
            dc.DrawGeometry(null, P(0xE9C873, Wpx(p) * 0.8), trail);

            // The shuttle rides 0.05 below the fell; a halo and a flat shadow ellipse are drawn
            // under it first.
            double shuttleY = fell + 0.05;
            dc.DrawEllipse(Glow, null, L(p, shuttleY), Sc(p) * 0.62, Sc(p) * 0.34);
            dc.DrawEllipse(B(0x000000, 0.2), null, L(p, shuttleY + 0.06), Sc(p) * 0.1 * 3.1 * 0.95, Sc(p) * 0.008);

            Point top = L(p, shuttleY - 0.048);
            Point bottom = L(p, shuttleY + 0.048);
            // Body outline with depth 0.048, shaded from its projected top to its bottom.
            dc.DrawGeometry(Vertical(top.Y, bottom.Y, (0, 0xFBE2B4), (0.3, 0xE0AE6E), (0.7, 0xA96D3A), (1, 0x5E3A1F)), null, Poly(Lens(0.048, 1)));

            // Highlight arc along the upper body at 0.72 of its depth, leaving out the ends (s
            // from 2/24 to 22/24).
            var gleam = new List<Point>();
            for (int i = 2; i <= 22; i++)
            {
                double s = i / 24.0;
                gleam.Add(L(p - 0.1 + 0.2 * s, shuttleY - 0.03456 * System.Math.Sin(System.Math.PI * s)));
            }
            dc.DrawGeometry(null, P(0xFFE9C6, 1.5, 0.8), Poly(gleam, false));

            // End caps in two tones cover the outer 16 % of each side.
            dc.DrawGeometry(B(0xD9B25C), null, Poly(Tip(-1)));
            dc.DrawGeometry(B(0xB88E3E), null, Poly(Tip(1)));

            // Dark slot, 0.1 wide and 0.38 of the body depth tall, with round-joined edges.
            Point[] slot =
            {
                L(p - 0.05, shuttleY - 0.01824), L(p + 0.05, shuttleY - 0.01824),
                L(p + 0.05, shuttleY + 0.01824), L(p - 0.05, shuttleY + 0.01824),
            };
            dc.DrawGeometry(B(0x2A170C), P(0x2A170C, 3, 1, true), Poly(slot));

            // Bobbin inside the slot, 0.084 wide and 0.27 of the body depth tall, shaded
            // vertically.
            Point[] bobbin =
            {
                L(p - 0.042, shuttleY - 0.01296), L(p + 0.042, shuttleY - 0.01296),
                L(p + 0.042, shuttleY + 0.01296), L(p - 0.042, shuttleY + 0.01296),
            };
            dc.DrawGeometry(Vertical(bobbin[0].Y, bobbin[3].Y, (0, 0xFBE3A0), (0.5, 0xD9B25C), (1, 0x8F6E28)), null, Poly(bobbin));

            var windPen = P(0x8F6E28, 0.8, 0.6);
            // Seventeen slightly slanted strokes suggest thread wound on the bobbin.
            for (int i = 0; i <= 16; i++)
            {
                double x = p - 0.042 + 0.084 * i / 16.0;
                dc.DrawLine(windPen, L(x, shuttleY - 0.01296), L(x + 0.002, shuttleY + 0.01296));
            }

            // Warp columns within 0.097 of p cross in front of the shuttle, with length following
            // an ellipse; at r=0, h = 0.048*1.25 + 0.006 = 0.066.
            var overPen = P(0xF1E4C8, System.Math.Max(1, Sc(p) * 0.0055), 0.95);
            for (int k = 1; k < Nc; k += 2)
            {
                double u = Uw(k);
                double r = (u - p) / 0.1;
                if (System.Math.Abs(r) < 0.97)
                {
                    double h = 0.048 * System.Math.Sqrt(1 - r * r) * 1.25 + 0.006;
                    dc.DrawLine(overPen, L(u, shuttleY - h), L(u, shuttleY + h));
                }
            }

            // Two small sparkles sit at 30 % and 62 % of the weft length.
            var sparkPen = P(0xFFFDF0, 1.8, 1, true);
            foreach (double f in new[] { 0.3, 0.62 })
            {
                double x = tail * f;
                dc.DrawLine(sparkPen, L(x - 0.008, fell - 0.004), L(x + 0.008, fell - 0.004));
            }

            // Thread width in pixels at u, never below 2.4; at u=0 it is about 6.9.
            double Wpx(double at) => System.Math.Max(2.4, Sc(at) * 0.02);

            // Quad from start to end; width and offset are multiples of the local thread width, so
            // the rib tapers with the projection.
            void Rib(double width, double offset, uint color, double opacity) =>
                dc.DrawGeometry(B(color, opacity), null, Poly(new[]
                {
                    new Point(start.X, start.Y + offset * w0 - w0 * width / 2),
                    new Point(end.X, end.Y + offset * w1 - w1 * width / 2),
                    new Point(end.X, end.Y + offset * w1 + w1 * width / 2),
                    new Point(start.X, start.Y + offset * w0 + w0 * width / 2),
                }));

            // Closed 50-point outline running along the top arc left to right and back along the
            // bottom; sin(0) pinches it to points at p ± 0.1*ext.
            List<Point> Lens(double depth, double ext)
            {
                var pts = new List<Point>(50);
                for (int i = 0; i <= 24; i++)
                {
                    double s = i / 24.0;
                    pts.Add(L(p - 0.1 * ext + 0.2 * ext * s, shuttleY - depth * System.Math.Sin(System.Math.PI * s)));
                }
                for (int i = 24; i >= 0; i--)
                {
                    double s = i / 24.0;
                    pts.Add(L(p - 0.1 * ext + 0.2 * ext * s, shuttleY + depth * System.Math.Sin(System.Math.PI * s)));
                }
                return pts;
            }

            // side<0 gives the left cap; t covers 0..0.16 of the body length as a closed 14-point
            // outline.
            List<Point> Tip(int side)
            {
                var pts = new List<Point>(14);
                for (int i = 0; i <= 6; i++)
                {
                    double t = i / 6.0 * 0.16;
                    double at = side < 0 ? p - 0.1 + 0.2 * t : p + 0.1 - 0.2 * t;
                    pts.Add(L(at, shuttleY - 0.048 * System.Math.Sin(System.Math.PI * t)));
                }
                for (int i = 6; i >= 0; i--)
                {
                    double t = i / 6.0 * 0.16;
                    double at = side < 0 ? p - 0.1 + 0.2 * t : p + 0.1 - 0.2 * t;
                    pts.Add(L(at, shuttleY + 0.048 * System.Math.Sin(System.Math.PI * t)));
                }
                return pts;
            }
        }
    }

    private readonly PickLayer _pick = new();
    /// <summary>
    /// _start is the time origin for PickAt, and _lastFrame drives the frame throttle.
    /// </summary>
    private System.DateTime _start, _lastFrame;
    private bool _running;

    /// <summary>
    /// Show runs before loading so the templates are set at once; StartPick returns early until
    /// IsLoaded, so Loaded starts the motion.
    /// </summary>
    public WritingIntroSceneView()
    {
        InitializeComponent();
        PickHost.Children.Add(_pick);
        Show();
        Loaded += (_, __) => StartPick();
        Unloaded += (_, __) => StopPick();
    }

    /// <summary>
    /// Any change of Unit re-runs Show.
    /// </summary>
    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit), typeof(IntroUnitItem), typeof(WritingIntroSceneView),
        new PropertyMetadata(null, (d, _) => ((WritingIntroSceneView)d).Show()));

    public IntroUnitItem Unit
    {
        get => (IntroUnitItem)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>
    /// In-progress units are capped at Steps-1 so they never look finished; for example, 9 done
    /// steps gives 5. Completed and Mastered give Steps, and every other state gives 0.
    /// </summary>
    public static int WovenOf(IntroUnitState state, int doneSteps) => state switch
    {
        IntroUnitState.InProgress => System.Math.Clamp(doneSteps, 0, Steps - 1),
        IntroUnitState.Completed or IntroUnitState.Mastered => Steps,
        _ => 0,
    };

    /// <summary>
    /// Clamps to 0..Steps and builds resource keys with that number; Finish and Parked are true
    /// only when all bands are done, and Weaving only when they are not.
    /// </summary>
    public static (string ShadowKey, string ShadeKey, int Bands, bool Finish, bool Parked, bool Weaving) Keys(int woven)
    {
        int n = System.Math.Clamp(woven, 0, Steps);
        bool full = n == Steps;
        return ($"WritingIntroShadow{n}", $"WritingIntroShade{n}", n, full, full, !full);
    }

    private void Show()
    {
        var unit = Unit;
        var keys = Keys(unit != null ? WovenOf(unit.State, unit.DoneSteps) : 0);

        // FindResource throws if no resource with that key is found.
        Shadow.Template = (ControlTemplate)FindResource(keys.ShadowKey);
        Shade.Template = (ControlTemplate)FindResource(keys.ShadeKey);

        Control[] bands = { Band1, Band2, Band3, Band4, Band5, Band6 };
        for (int i = 0; i < bands.Length; i++)
            bands[i].Visibility = i < keys.Bands ? Visibility.Visible : Visibility.Collapsed;

        Finish.Visibility = keys.Finish ? Visibility.Visible : Visibility.Collapsed;
        Parked.Visibility = keys.Parked ? Visibility.Visible : Visibility.Collapsed;

        // The overlay gets the band count only while weaving; -1 hides it.
        _pick.Woven = keys.Weaving ? keys.Bands : -1;
        // Resetting to StillPick gives a still frame its resting shuttle before any animation
        // starts.
        _pick.Pick = StillPick;
        _pick.InvalidateVisual();

        if (keys.Weaving) StartPick();
        else StopPick();
    }

    /// <summary>
    /// phase runs 0..2 over two passes: cosine easing from PickFrom to PickTo, then back. At 3.5 s,
    /// phase=0.5 and the result is 0.2+0.62*0.5 = 0.51.
    /// </summary>
    public static double PickAt(double seconds)
    {
        double phase = seconds / PassEvery.TotalSeconds % 2;
        double eased = phase < 1
            ? (1 - System.Math.Cos(System.Math.PI * phase)) / 2
            : (1 + System.Math.Cos(System.Math.PI * (phase - 1))) / 2;
        return PickFrom + (PickTo - PickFrom) * eased;
    }

    private void StartPick()
    {
        // Stops a second subscription, and does nothing while the overlay is hidden or the control
        // is not loaded.
        if (_running || _pick.Woven < 0 || !IsLoaded) return;
        _running = true;
        // Inverts the first-half easing so PickAt(offset) equals StillPick: (0.44-0.2)/0.62 ≈
        // 0.387 and acos(0.226)/π*7 ≈ 2.99 s.
        double offset = System.Math.Acos(1 - 2 * (StillPick - PickFrom) / (PickTo - PickFrom)) / System.Math.PI * PassEvery.TotalSeconds;
        _start = System.DateTime.UtcNow - System.TimeSpan.FromSeconds(offset);
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopPick()
    {
        // Unsubscribes only when actually subscribed, so it is safe to call repeatedly.
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, System.EventArgs e)
    {
        var now = System.DateTime.UtcNow;
        // Drops frames that arrive within 33 ms of the last drawn one.
        if (now - _lastFrame < FrameEvery) return;
        _lastFrame = now;
        _pick.Pick = PickAt((now - _start).TotalSeconds);
        _pick.InvalidateVisual();
    }
}

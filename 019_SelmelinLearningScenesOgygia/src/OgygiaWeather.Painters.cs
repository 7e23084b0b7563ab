/*
 * Paints a loaf and the parts of fish and shrimp figures as WPF geometry. DrawLoaf draws straight
 * into its context at a given centre and size. FishPainter methods instead trace figures into a
 * StreamGeometryContext in a unit frame, where y grows downward, the tail tips sit near x = -0.64
 * and the body spans -hT to hB vertically. A caller sets FishPainter's public fields before
 * tracing. FishStripe reads its Fish's wag, so a single wag value sways the tail, crease, filament
 * and stripes together.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Ogygia
{
    public sealed partial class OgygiaWeather
    {
        private sealed partial class LoafPainter
        {
            /// <summary>
            /// Paints in layers: shadow, crust, five score lines, then a highlight, so each later
            /// layer sits on top of the earlier ones.
            /// </summary>
            internal void DrawLoaf ( double x , double y , double r )
            {
                // The shadow is drawn first so the loaf covers its upper half. It is 2.4r wide and
                // 0.36r tall, centred just below y.
                g.DrawEllipse ( Fixed ( 120 , 80 , 50 , 0.25 ) , null , new System.Windows.Point ( x , y + r * 0.05 ) , r * 1.2 , r * 0.18 );
                var b = new System.Windows.Media.StreamGeometry ( );
                using ( var c = b.Open ( ) ) {
                    // The figure is filled and closed, so the closing edge runs from (x+1.2r, y)
                    // back to (x-r, y). This gives a flat base on y under a dome that rises to
                    // about y-0.95r.
                    c.BeginFigure ( new System.Windows.Point ( x - r , y ) , true , true );
                    c.QuadraticBezierTo ( new System.Windows.Point ( x - r * 0.9 , y - r * 0.8 ) , new System.Windows.Point ( x - r * 0.1 , y - r * 0.95 ) , true , false );
                    c.QuadraticBezierTo ( new System.Windows.Point ( x + r * 0.7 , y - r * 0.9 ) , new System.Windows.Point ( x + r * 1.1 , y - r * 0.2 ) , true , false );
                    c.LineTo ( new System.Windows.Point ( x + r * 1.2 , y ) , true , false );
                }
                b.Freeze ( );
                g.DrawGeometry ( HexBrush ( "#e8904a" ) , null , b );
                // The score pen is never thinner than 0.8: r = 10 gives 0.7, which is raised to
                // 0.8, while r = 20 gives 1.4.
                var a = Frozen ( new System.Windows.Media.Pen ( HexBrush ( "#b8642a" ) , System.Math.Max ( 0.8 , r * 0.07 ) ) );
                for (int i = 0 ; i < 5 ; i++) {
                    // off takes the values -0.7, -0.35, 0, 0.35 and 0.7, which spreads the five
                    // scores evenly across the base.
                    double off = -0.7 + i * 0.35;
                    var b2 = new System.Windows.Media.StreamGeometry ( );
                    using ( var c2 = b2.Open ( ) ) {
                        // Each score is open and unfilled. It rises from the base to 0.85r above
                        // it and bows rightward through a control point 0.12r past its start.
                        c2.BeginFigure ( new System.Windows.Point ( x + off * r , y ) , false , false );
                        c2.QuadraticBezierTo ( new System.Windows.Point ( x + ( off + 0.12 ) * r , y - r * 0.5 ) , new System.Windows.Point ( x + ( off + 0.02 ) * r , y - r * 0.85 ) , true , false );
                    }
                    b2.Freeze ( );
                    g.DrawGeometry ( null , a , b2 );
                }
                // The highlight goes last so it stays visible on the upper-left of the crust.
                RotEllipse ( g , Fixed ( 255 , 230 , 200 , 0.5 ) , x - r * 0.3 , y - r * 0.6 , r * 0.25 , r * 0.1 , -0.3 );
            }
        }

        // ----- fish ----------------------------------------------------------

        private struct Wave
        {
            public double Base, Amplitude, Phase, Frequency;
        }

        private sealed class FishPainter
        {
            /// <summary>
            /// dc and T start as null! and must be assigned before any method that reads them.
            /// </summary>
            public DrawingContext dc = null!;
            public double wag, hT, hB, nose, ny;
            public FishType T = null!;
            public Point c1, c2;

            /// <summary>
            /// The stroke straddles the outline, so clipping to the same geometry keeps only its
            /// inner half. The edge colour then stays inside the filled shape, and no edge is drawn
            /// when e is null.
            /// </summary>
            internal void FillEdged ( Geometry p, string c, string? e, double ew )
            {
                dc.DrawGeometry ( HexBrush ( c ), null, p );
                if ( e != null ) {
                    dc.PushClip ( p );
                    dc.DrawGeometry ( null, LPen ( e, ew ), p );
                    dc.Pop ();
                }
            }

            /// <summary>
            /// The root points at x = -0.33, y ±0.06 ignore wag, so the tail stays attached while
            /// its tips move. For example, wag = 0.05 puts the tips at (-0.64, -0.11) and (-0.64,
            /// 0.21).
            /// </summary>
            internal void Tail ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( -0.33, -0.06 ), true, true );
                c.BezierTo (
                    new Point ( -0.44, -0.12 ), new Point ( -0.60, -0.30 + wag ),
                    new Point ( -0.64, -0.16 + wag ), true, true );
                c.QuadraticBezierTo (
                    new Point ( -0.60, wag ),
                    new Point ( -0.64, 0.16 + wag ), true, true );
                c.BezierTo (
                    new Point ( -0.60, 0.30 + wag ), new Point ( -0.44, 0.12 ),
                    new Point ( -0.33, 0.06 ), true, true );
            }

            /// <summary>
            /// An open line down the middle of the tail. Its control point follows wag, so the
            /// crease bends with the tail.
            /// </summary>
            internal void TailCrease ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( -0.50, -0.30 ), false, false );
                c.QuadraticBezierTo (
                    new Point ( -0.54, wag ),
                    new Point ( -0.50, 0.30 ), true, true );
            }

            /// <summary>
            /// Starts on the back at 0.92 of hT, peaks T.Dh above -hT and lands at (-0.32, -0.08)
            /// near the tail root. The closing curve runs back to the start point.
            /// </summary>
            internal void DorsalFin ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( 0.2, -hT * 0.92 ), true, true );
                c.BezierTo ( new Point ( 0.10, -hT - T.Dh ),
                             new Point ( -0.22, -hT - T.Dh * 1.05 + 0.02 ),
                             new Point ( -0.32, -0.08 ), true, true );
                c.QuadraticBezierTo ( new Point ( -0.10, -hT * 0.60 ),
                                      new Point ( 0.20, -hT * 0.92 ), true, true );
            }

            /// <summary>
            /// Mirrors DorsalFin below the body, using hB and T.Ah.
            /// </summary>
            internal void AnalFin ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( 0.04, hB * 0.9 ), true, true );
                c.BezierTo ( new Point ( -0.05, hB + T.Ah ),
                             new Point ( -0.22, hB + T.Ah * 0.9 ),
                             new Point ( -0.32, 0.08 ), true, true );
                c.QuadraticBezierTo ( new Point ( -0.12, hB * 0.6 ),
                                      new Point ( 0.04, hB * 0.9 ), true, true );
            }

            /// <summary>
            /// Eight spines. Each one goes up to its tip and then down to a notch 0.05 above -hT,
            /// before the outline drops to the tail root and curves back.
            /// </summary>
            internal void SpinyDorsalFin ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( 0.22, -hT * 0.9 ), true, true );
                for ( int i = 0 ; i < 8 ; i++ ) {
                    // For i = 0 to 7, fx runs from 0.20 down to -0.276. The sine term moves tip
                    // heights between -hT-0.06 and -hT-0.14, giving uneven spines.
                    double fx = 0.20 - i * 0.068;
                    double ty = -hT - 0.10 - 0.04 * Math.Sin ( i * 1.3 );
                    c.LineTo ( new Point ( fx - 0.012, ty ), true, true );
                    c.LineTo ( new Point ( fx - 0.05, -hT - 0.05 ), true, true );
                }
                c.LineTo ( new Point ( -0.33, -0.10 ), true, true );
                c.QuadraticBezierTo ( new Point ( -0.10, -hT * 0.60 ),
                                      new Point ( 0.22, -hT * 0.9 ), true, true );
            }

            /// <summary>
            /// Nine teeth with a regular outline, unlike the jittered spines of SpinyDorsalFin.
            /// </summary>
            internal void CombDorsalFin ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( 0.22, -hT * 0.9 ), true, true );
                for ( int i = 0 ; i < 9 ; i++ ) {
                    double fx = 0.20 - i * 0.060;
                    // Teeth shorten toward the tail: tip y is -hT-0.16 at i = 0 and -hT-0.096 at i
                    // = 8, while notches stay at -hT-0.02.
                    c.LineTo ( new Point ( fx - 0.03, -hT - 0.16 + i * 0.008 ), true, true );
                    c.LineTo ( new Point ( fx - 0.05, -hT - 0.02 ), true, true );
                }
                c.LineTo ( new Point ( -0.33, -0.10 ), true, true );
                c.QuadraticBezierTo ( new Point ( -0.10, -hT * 0.60 ),
                                      new Point ( 0.22, -hT * 0.9 ), true, true );
            }

            /// <summary>
            /// An open trailing curve from above the back to x = -0.7. Only its end point follows
            /// wag.
            /// </summary>
            internal void DorsalFilament ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( -0.14, -hT - T.Dh * 0.8 ), false, false );
                c.BezierTo ( new Point ( -0.3, -hT - 0.2 ),
                             new Point ( -0.5, -hT - 0.14 ),
                             new Point ( -0.7, -hT - 0.04 + wag ), true, true );
            }

            /// <summary>
            /// c1 and c2 are the snout-side control points for the top and bottom curves, so they
            /// set the nose shape. The rest of the outline is fixed by hT and hB.
            /// </summary>
            internal void Body ( StreamGeometryContext c )
            {
                c.BeginFigure ( new Point ( nose, ny ), true, true );
                c.BezierTo ( c1, new Point ( 0.26, -hT ),
                             new Point ( 0.02, -hT ), true, true );
                c.BezierTo ( new Point ( -0.20, -hT ),
                             new Point ( -0.32, -hT * 0.45 ),
                             new Point ( -0.35, -0.06 ), true, true );
                // A straight 0.12-high edge at the tail root, which the tail figure from x = -0.33
                // overlaps.
                c.LineTo ( new Point ( -0.35, 0.06 ), true, true );
                c.BezierTo ( new Point ( -0.32, hB * 0.45 ),
                             new Point ( -0.20, hB ),
                             new Point ( 0.02, hB ), true, true );
                c.BezierTo ( new Point ( 0.26, hB ), c2,
                             new Point ( nose, ny ), true, true );
            }

            /// <summary>Contrasting curved band across the body.</summary>
            internal void Band ( double bx, double w, double cv, System.Windows.Media.Brush col )
            {
                dc.DrawGeometry ( col, null, Path ( c => {
                    // Both edges span y from -0.5 to 0.5 and bow toward -x by half of cv at
                    // mid-height. For example, bx = 0.1, w = 0.05 and cv = 0.08 put the left edge
                    // at 0.05 at the ends and 0.01 in the middle.
                    c.BeginFigure ( new Point ( bx - w, -0.5 ), true, true );
                    c.QuadraticBezierTo ( new Point ( bx - w - cv, 0 ), new Point ( bx - w, 0.5 ), true, true );
                    c.LineTo ( new Point ( bx + w, 0.5 ), true, true );
                    c.QuadraticBezierTo ( new Point ( bx + w - cv, 0 ), new Point ( bx + w, -0.5 ), true, true );
                } ) );
            }

            /// <summary>Shrimp tail fan with an optional rim line along its curved edge.</summary>
            internal void TailFan ( double x0, string col, string? rim )
            {
                // Filled from the curved edge at x0, which bulges to x0-0.04 at mid-height, out to
                // a straight side at x = 0.90.
                dc.DrawGeometry ( HexBrush ( col ), null, Path ( c => {
                    c.BeginFigure ( new Point ( x0, -0.5 ), true, true );
                    c.QuadraticBezierTo ( new Point ( x0 - 0.08, 0 ), new Point ( x0, 0.5 ), true, true );
                    c.LineTo ( new Point ( 0.90, 0.5 ), true, true );
                    c.LineTo ( new Point ( 0.90, -0.5 ), true, true );
                } ) );
                // The rim retraces only the curved edge, with a fixed width of 0.028.
                if ( rim != null )
                    dc.DrawGeometry ( null, LPen ( rim, 0.028 ), Path ( c => {
                        c.BeginFigure ( new Point ( x0, -0.5 ), false, false );
                        c.QuadraticBezierTo ( new Point ( x0 - 0.08, 0 ), new Point ( x0, 0.5 ), true, true );
                    } ) );
            }
        }

        /// <summary>
        /// Traces one open stripe at X. Fish must be set before Trace runs because the curve reads
        /// its wag.
        /// </summary>
        private sealed class FishStripe
        {
            public double X;
            public FishPainter Fish=null!;
            internal void Trace ( System.Windows.Media.StreamGeometryContext c )
            {
                c.BeginFigure ( new System.Windows.Point ( X , -0.35 ) , false , false );
                // The stripe's midpoint lands at (X-0.02, wag/2), so stripes lean with the tail.
                c.QuadraticBezierTo ( new System.Windows.Point ( X - 0.04 , Fish.wag ) , new System.Windows.Point ( X , 0.35 ) , true , true );
            }
        }
    }
}

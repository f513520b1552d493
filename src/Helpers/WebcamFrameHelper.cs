/*
 * Turns a WebcamFrameType and a pixel size into WPF frame visuals. CreateGeometry maps each type
 * to a Geometry that fills a w by h box with its origin at the top-left. Rectangles and ellipses
 * use built-in geometry types, and every other outline comes from a private PathGeometry builder
 * that works in fractions of w and h plus a few fixed pixel offsets. ApplyFrameStyle is the
 * styling entry point. It resolves the border colour from application resources or a custom hex
 * string. It then either draws the outline on a supplied Path, for the types IsPolygonShape
 * accepts, or styles the Border itself with a corner radius, a thickness and a drop-shadow glow.
 * IsPolygonShape and the switch in CreateGeometry must agree, because ApplyFrameStyle uses the
 * first to choose which route the second will serve.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PeltaTix.Models;

namespace PeltaTix.Helpers;

/// <summary>
/// Provides helper methods for generating different webcam frame shapes and styles
/// for WPF controls.
/// </summary>
public static class WebcamFrameHelper
{
    /// <summary>
    /// Returns a geometry for the frame type in a box from (0,0) to (w,h). Several types share a
    /// shape: NeonGlow and CosmicViolet draw the same ellipse as Circle, Cyberpunk reuses the
    /// chamfer outline, and SoftCloud uses the dream-cloud outline. Custom and any unlisted value
    /// fall through to a 4 px rounded rectangle.
    /// </summary>
    public static Geometry CreateGeometry(WebcamFrameType type, double w, double h)
    {
        // Zero or negative sizes become 250, so every builder gets a positive box.
        // ApplyFrameStyle's own radius math uses the raw values instead.
        if (w <= 0) w = 250;
        if (h <= 0) h = 250;

        switch (type)
        {
            case WebcamFrameType.Circle:
            case WebcamFrameType.NeonGlow:
                // The ellipse is centred in the box with radii w/2 and h/2, so it is a circle only
                // when w equals h.
                return new EllipseGeometry(new System.Windows.Point(w / 2, h / 2), w / 2, h / 2);

            case WebcamFrameType.RoundedRectangle:
                // The corner radius is 12% of the width with a 6 px floor. For example, w = 250
                // gives 125 * 0.24 = 30, while w = 40 gives 4.8, which is raised to 6.
                double radius = Math.Max(6, (w / 2) * 0.24);
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), radius, radius);

            case WebcamFrameType.Square:
                // Uses fixed 6 px corners at any size, matching the 6 px CornerRadius that
                // ApplyFrameStyle gives a Square border.
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), 6, 6);

            case WebcamFrameType.None:
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), 0, 0);

            case WebcamFrameType.Cinematic:
                // Letterbox shape: bars of 12% of the height are cut from the top and bottom, and
                // the remaining band keeps 8 px corners. For h = 250, barH = 30 and inner = 190,
                // so the band runs from y = 30 to y = 220.
                double barH = h * 0.12;
                // The 20 px floor takes over when 0.76 * h falls below 20, that is for h under
                // about 26.3. For h = 20 the band runs from y = 2.4 to y = 22.4.
                double inner = Math.Max(20, h - barH * 2);
                return new RectangleGeometry(new System.Windows.Rect(0, barH, w, inner), 8, 8);

            case WebcamFrameType.Diamond:
                return CreateDiamondGeometry(w, h);

            case WebcamFrameType.Heart:
                return CreateHeartGeometry(w, h);

            case WebcamFrameType.Shield:
                return CreateShieldGeometry(w, h);

            case WebcamFrameType.Octagon:
                return CreateOctagonGeometry(w, h);

            case WebcamFrameType.ChamferCorner:
                return CreateChamferGeometry(w, h);

            case WebcamFrameType.CatEars:
                return CreateCatEarsGeometry(w, h);

            case WebcamFrameType.ArchPortal:
                return CreateArchPortalGeometry(w, h);

            case WebcamFrameType.Starlight:
                return CreateStarlightGeometry(w, h);

            case WebcamFrameType.SlantedEsports:
                return CreateSlantedEsportsGeometry(w, h);

            case WebcamFrameType.OrnateMirror:
                return CreateOrnateMirrorGeometry(w, h);

            case WebcamFrameType.CyberVisor:
                return CreateCyberVisorGeometry(w, h);

            case WebcamFrameType.CyberShield:
                return CreateCyberShieldGeometry(w, h);

            case WebcamFrameType.StreamerCrest:
                return CreateStreamerCrestGeometry(w, h);

            case WebcamFrameType.DreamCloud:
            case WebcamFrameType.SoftCloud:
                return CreateDreamCloudGeometry(w, h);

            case WebcamFrameType.Cloverleaf:
                return CreateCloverleafGeometry(w, h);

            case WebcamFrameType.Hexagon:
                return CreateHexagonGeometry(w, h);

            case WebcamFrameType.DeltaTriangle:
                return CreateDeltaTriangleGeometry(w, h);

            case WebcamFrameType.Teardrop:
                return CreateTeardropGeometry(w, h);

            case WebcamFrameType.BadgeCrest:
                return CreateBadgeCrestGeometry(w, h);

            case WebcamFrameType.Cyberpunk:
                // Cyberpunk has no builder of its own and returns the same outline as
                // ChamferCorner.
                return CreateChamferGeometry(w, h);

            case WebcamFrameType.GoldFrame:
            case WebcamFrameType.EmeraldMatrix:
            case WebcamFrameType.SunsetAmber:
                // All three types share a rounded box whose radius is 12% of the width with an 8
                // px floor. At w = 250 that gives 30 on both axes.
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), Math.Max(8, w * 0.12), Math.Max(8, w * 0.12));

            case WebcamFrameType.CosmicViolet:
                // Draws the same centred ellipse as the Circle case.
                return new EllipseGeometry(new System.Windows.Point(w / 2, h / 2), w / 2, h / 2);

            case WebcamFrameType.StadiumPill:
                // Using half the shorter side as the radius makes the short ends fully round. A
                // 300 x 120 box gets radius 60, which gives a capsule with semicircular left and
                // right ends.
                double capsuleRadius = Math.Min(w, h) / 2;
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), capsuleRadius, capsuleRadius);

            case WebcamFrameType.RetroTV:
            case WebcamFrameType.GamingHolo:
                // Both types share a fixed 20 px corner radius.
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), 20, 20);

            case WebcamFrameType.Custom:
            default:
                // Custom and any enum value not listed above land here with a 4 px radius. The
                // custom image itself is handled in ApplyFrameStyle, not as geometry.
                return new RectangleGeometry(new System.Windows.Rect(0, 0, w, h), 4, 4);
        }
    }

    /// <summary>
    /// Builds a rhombus through the midpoints of the four box edges, starting at the top centre and
    /// going clockwise. IsClosed adds the final edge from the left midpoint back to the top.
    /// </summary>
    private static PathGeometry CreateDiamondGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.5, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.5), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.5, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.5), true));

        // Every builder ends this way: one closed, filled PathFigure wrapped in a new
        // PathGeometry, so each call returns a fresh object.
        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a heart from four cubic Béziers that mirror each other about x = w/2. It starts at
    /// the top notch (0.5w, 0.28h) and sweeps over the right lobe to its widest point at x = 0.98w.
    /// It then runs down to the tip at (0.5w, 0.98h) and mirrors up the left side back to the
    /// notch.
    /// </summary>
    private static PathGeometry CreateHeartGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.5, h * 0.28), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.72, h * 0.04), new System.Windows.Point(w * 0.98, h * 0.16), new System.Windows.Point(w * 0.98, h * 0.38), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.98, h * 0.62), new System.Windows.Point(w * 0.75, h * 0.82), new System.Windows.Point(w * 0.5, h * 0.98), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.25, h * 0.82), new System.Windows.Point(w * 0.02, h * 0.62), new System.Windows.Point(w * 0.02, h * 0.38), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.02, h * 0.16), new System.Windows.Point(w * 0.28, h * 0.04), new System.Windows.Point(w * 0.5, h * 0.28), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a shield whose top edge bows upward: the first Bézier runs from (0, 0.08h) to (w,
    /// 0.08h) with both control points on y = 0. The right side runs straight down to 0.55h, and
    /// two curves taper to the point at (0.5w, h). Closing the figure draws the straight left side
    /// back up to the start.
    /// </summary>
    private static PathGeometry CreateShieldGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(0, h * 0.08), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.25, 0), new System.Windows.Point(w * 0.75, 0), new System.Windows.Point(w, h * 0.08), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.55), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.95, h * 0.8), new System.Windows.Point(w * 0.7, h * 0.95), new System.Windows.Point(w * 0.5, h), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.3, h * 0.95), new System.Windows.Point(w * 0.05, h * 0.8), new System.Windows.Point(0, h * 0.55), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds an octagon by cutting a 45-degree corner of size cut from each box corner. Here cut
    /// is a quarter of the shorter side, so a 250 x 250 box loses 62.5 px per corner. Basing it on
    /// the shorter side keeps the cuts from overlapping on wide or tall boxes, because 2 * cut is
    /// at most half of either side.
    /// </summary>
    private static PathGeometry CreateOctagonGeometry(double w, double h)
    {
        double cut = Math.Min(w, h) * 0.25;
        var fig = new PathFigure { StartPoint = new System.Windows.Point(cut, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - cut, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h - cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - cut, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(cut, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h - cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, cut), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Uses the same eight-point outline as the octagon builder, but with a cut of 12% of the
    /// shorter side, which is 30 px for a 250 x 250 box. ChamferCorner and Cyberpunk both use it.
    /// </summary>
    private static PathGeometry CreateChamferGeometry(double w, double h)
    {
        double cut = Math.Min(w, h) * 0.12;
        var fig = new PathFigure { StartPoint = new System.Windows.Point(cut, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - cut, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h - cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - cut, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(cut, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h - cut), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, cut), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a head outline symmetric about x = w/2, traced clockwise from (0.1w, 0.28h). The
    /// first curves rise to the left ear tip at (0.22w, 0), dip to the brow between the ears at
    /// about 0.2h, and climb to the right ear tip at (0.78w, 0). Three more curves then round the
    /// cheeks and chin, whose lowest control points sit on y = h.
    /// </summary>
    private static PathGeometry CreateCatEarsGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.1, h * 0.28), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.12, h * 0.12), new System.Windows.Point(w * 0.16, 0), new System.Windows.Point(w * 0.22, 0), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.26, h * 0.08), new System.Windows.Point(w * 0.32, h * 0.18), new System.Windows.Point(w * 0.4, h * 0.2), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.45, h * 0.22), new System.Windows.Point(w * 0.55, h * 0.22), new System.Windows.Point(w * 0.6, h * 0.2), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.68, h * 0.18), new System.Windows.Point(w * 0.74, h * 0.08), new System.Windows.Point(w * 0.78, 0), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.84, 0), new System.Windows.Point(w * 0.88, h * 0.12), new System.Windows.Point(w * 0.9, h * 0.28), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.98, h * 0.45), new System.Windows.Point(w, h * 0.75), new System.Windows.Point(w * 0.85, h * 0.92), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.7, h), new System.Windows.Point(w * 0.3, h), new System.Windows.Point(w * 0.15, h * 0.92), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h * 0.75), new System.Windows.Point(w * 0.02, h * 0.45), new System.Windows.Point(w * 0.1, h * 0.28), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a doorway outline with straight sides, a semicircular top, and bottom corners rounded
    /// by a fixed 8 px.
    /// </summary>
    private static PathGeometry CreateArchPortalGeometry(double w, double h)
    {
        double midX = w / 2;
        // archY equals w/2, the arc radius, so the arc's centre lies at (w/2, w/2) and its top
        // touches y = 0. In a 250 x 250 box the sides run from y = 125 down to y = 242.
        double archY = midX;
        var fig = new PathFigure { StartPoint = new System.Windows.Point(0, h - 8), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, archY), true));
        // The radius is exactly half the chord from (0, archY) to (w, archY), so the arc is a half
        // circle. The Clockwise sweep, with y pointing down, takes it over the top rather than
        // under.
        fig.Segments.Add(new ArcSegment(new System.Windows.Point(w, archY), new System.Windows.Size(midX, midX), 0, false, System.Windows.Media.SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h - 8), true));
        // Approximates a rounded corner: the first control point is the sharp corner (w, h), and
        // the second coincides with the end point. The curve therefore bends around the corner
        // over 8 px on each axis.
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w, h), new System.Windows.Point(w - 8, h), new System.Windows.Point(w - 8, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(8, h), true));
        // Mirrors the right-hand corner. It ends on the start point, so closing the figure adds no
        // extra edge.
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h), new System.Windows.Point(0, h - 8), new System.Windows.Point(0, h - 8), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a four-pointed star with its tips at the midpoints of the four box edges.
    /// </summary>
    private static PathGeometry CreateStarlightGeometry(double w, double h)
    {
        double cx = w * 0.5;
        double cy = h * 0.5;
        // Both control points of every Bézier are the same point, offset by innerRatio of w and h
        // from the centre, which pulls each edge inward into a concave curve. For 250 x 250, the
        // top-right edge bends toward (175, 75) between the tips (125, 0) and (250, 125).
        double innerRatio = 0.2;
        var fig = new PathFigure { StartPoint = new System.Windows.Point(cx, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx + w * innerRatio, cy - h * innerRatio), new System.Windows.Point(cx + w * innerRatio, cy - h * innerRatio), new System.Windows.Point(w, cy), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx + w * innerRatio, cy + h * innerRatio), new System.Windows.Point(cx + w * innerRatio, cy + h * innerRatio), new System.Windows.Point(cx, h), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx - w * innerRatio, cy + h * innerRatio), new System.Windows.Point(cx - w * innerRatio, cy + h * innerRatio), new System.Windows.Point(0, cy), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx - w * innerRatio, cy - h * innerRatio), new System.Windows.Point(cx - w * innerRatio, cy - h * innerRatio), new System.Windows.Point(cx, 0), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a parallelogram leaning right: the top edge is shifted right and the bottom edge left
    /// by skew, which is 16% of the width. For w = 250, skew = 40, so the top runs from x = 40 to
    /// 250 and the bottom from 0 to 210.
    /// </summary>
    private static PathGeometry CreateSlantedEsportsGeometry(double w, double h)
    {
        double skew = w * 0.16;
        var fig = new PathFigure { StartPoint = new System.Windows.Point(skew, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - skew, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a mirror outline of ten Béziers, symmetric about x = w/2 and traced clockwise from
    /// the top centre. The upper and lower halves bulge out to the box edges. The third and eighth
    /// curves pinch the sides in to x = 0.92w and 0.08w, with control points at 0.88w and 0.12w,
    /// forming a waist between 0.44h and 0.58h.
    /// </summary>
    private static PathGeometry CreateOrnateMirrorGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.5, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.68, 0), new System.Windows.Point(w * 0.84, h * 0.04), new System.Windows.Point(w * 0.9, h * 0.12), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.98, h * 0.2), new System.Windows.Point(w, h * 0.32), new System.Windows.Point(w * 0.92, h * 0.44), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.88, h * 0.50), new System.Windows.Point(w * 0.88, h * 0.52), new System.Windows.Point(w * 0.92, h * 0.58), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w, h * 0.7), new System.Windows.Point(w * 0.98, h * 0.82), new System.Windows.Point(w * 0.9, h * 0.9), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.84, h * 0.97), new System.Windows.Point(w * 0.68, h), new System.Windows.Point(w * 0.5, h), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.32, h), new System.Windows.Point(w * 0.16, h * 0.97), new System.Windows.Point(w * 0.10, h * 0.9), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.02, h * 0.82), new System.Windows.Point(0, h * 0.7), new System.Windows.Point(w * 0.08, h * 0.58), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.12, h * 0.52), new System.Windows.Point(w * 0.12, h * 0.50), new System.Windows.Point(w * 0.08, h * 0.44), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h * 0.32), new System.Windows.Point(w * 0.02, h * 0.2), new System.Windows.Point(w * 0.1, h * 0.12), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.16, h * 0.04), new System.Windows.Point(w * 0.32, 0), new System.Windows.Point(w * 0.5, 0), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a twelve-point angular outline symmetric about x = w/2. It has a top edge from 0.22w
    /// to 0.78w and bevels out to the full width at 0.2h and 0.8h. Each side has a vertical inset
    /// at 0.94w and 0.06w between 0.26h and 0.74h. The bottom edge is wider than the top, running
    /// from 0.3w to 0.7w.
    /// </summary>
    private static PathGeometry CreateCyberVisorGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.22, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.78, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.2), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.94, h * 0.26), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.94, h * 0.74), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.8), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.7, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.3, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.8), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.06, h * 0.74), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.06, h * 0.26), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.2), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds an angular shield of ten vertices, symmetric about x = w/2. It starts at a notch in
    /// the middle of the top edge at (0.5w, 0.07h) and rises to the top corners at 0.82w and 0.18w.
    /// Straight sides run down to 0.55h, kink in to 0.92w and 0.08w at 0.65h, and meet at the
    /// bottom point (0.5w, h).
    /// </summary>
    private static PathGeometry CreateCyberShieldGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.5, h * 0.07), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.82, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.12), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.55), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.92, h * 0.65), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.5, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.08, h * 0.65), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.55), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.12), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.18, 0), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a thirteen-vertex crest with angled top corners, a top and bottom edge from 0.24w to
    /// 0.76w, and a small inward notch at mid-height on each side. The lower corners differ by
    /// side. The right runs from (w, 0.58h) straight to (0.76w, h), while the left drops to (0,
    /// 0.78h) before angling in.
    /// </summary>
    private static PathGeometry CreateStreamerCrestGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.24, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.76, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.22), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.42), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.94, h * 0.5), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.58), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.76, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.24, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.78), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.58), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.06, h * 0.5), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.42), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.22), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a cloud outline, shared by DreamCloud and SoftCloud, from seven Béziers. It is traced
    /// from the bottom left along a base that sags slightly toward 0.88h, then up a right puff
    /// reaching 0.98w. It continues over two top puffs that meet at a dip at (0.5w, 0.08h) and down
    /// a left puff reaching x = 0.
    /// </summary>
    private static PathGeometry CreateDreamCloudGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.25, h * 0.85), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.40, h * 0.88), new System.Windows.Point(w * 0.60, h * 0.88), new System.Windows.Point(w * 0.75, h * 0.85), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.88, h * 0.85), new System.Windows.Point(w * 0.98, h * 0.76), new System.Windows.Point(w * 0.98, h * 0.62), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.98, h * 0.48), new System.Windows.Point(w * 0.9, h * 0.36), new System.Windows.Point(w * 0.8, h * 0.36), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.8, h * 0.14), new System.Windows.Point(w * 0.66, h * 0.02), new System.Windows.Point(w * 0.5, h * 0.08), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.36, h * 0.02), new System.Windows.Point(w * 0.20, h * 0.12), new System.Windows.Point(w * 0.18, h * 0.32), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.08, h * 0.36), new System.Windows.Point(0, h * 0.48), new System.Windows.Point(0, h * 0.62), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h * 0.76), new System.Windows.Point(w * 0.1, h * 0.85), new System.Windows.Point(w * 0.25, h * 0.85), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    private static PathGeometry CreateCloverleafGeometry(double w, double h)
    {
        double cx = w * 0.5;
        double cy = h * 0.5;
        // r is 28% of the shorter side and sets both the lobe size and the pinch points 0.2r from
        // the centre. For 250 x 250, cx = cy = 125 and r = 70.
        double r = Math.Min(w, h) * 0.28;
        // With those numbers the figure starts at the top (125, 5) and curves in to the pinch
        // (139, 111). It then loops out through controls at x = 245 to (139, 139) and down through
        // controls at y = 245 to (111, 139). Finally it loops left through controls at x = 5 back
        // up to the start.
        var fig = new PathFigure { StartPoint = new System.Windows.Point(cx, cy - h * 0.48), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx + r, cy - h * 0.48), new System.Windows.Point(cx + r, cy - r * 0.2), new System.Windows.Point(cx + r * 0.2, cy - r * 0.2), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx + w * 0.48, cy - r), new System.Windows.Point(cx + w * 0.48, cy + r), new System.Windows.Point(cx + r * 0.2, cy + r * 0.2), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx + r, cy + h * 0.48), new System.Windows.Point(cx - r, cy + h * 0.48), new System.Windows.Point(cx - r * 0.2, cy + r * 0.2), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(cx - w * 0.48, cy + r), new System.Windows.Point(cx - w * 0.48, cy - r), new System.Windows.Point(cx, cy - h * 0.48), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a flat-topped hexagon: the top and bottom edges span the middle half of the width,
    /// and the side points sit at mid-height on the box edges.
    /// </summary>
    private static PathGeometry CreateHexagonGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.25, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.75, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.5), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.75, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.25, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.5), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds an upward triangle with rounded corners, using fixed pixel offsets of 8, 12 and 16
    /// rather than fractions, so the rounding keeps the same size in any box. The apex is a short
    /// curve from (0.45w, 8) to (0.55w, 8) whose control points touch y = 0.
    /// </summary>
    private static PathGeometry CreateDeltaTriangleGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.45, 8), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.48, 0), new System.Windows.Point(w * 0.52, 0), new System.Windows.Point(w * 0.55, 8), true));
        // The straight right side runs down to just inside the bottom-right corner. The next curve
        // rounds that corner using (w, h) as its first control point.
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - 8, h - 8), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w, h), new System.Windows.Point(w - 12, h), new System.Windows.Point(w - 16, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(16, h), true));
        // The bottom-left rounding ends at (8, h - 16). Closing the figure then draws the straight
        // left side from there back to the apex start.
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h), new System.Windows.Point(0, h - 12), new System.Windows.Point(8, h - 16), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a drop with its point at the top centre and a round bottom. Three Béziers, symmetric
    /// about x = w/2, run from the tip out to (0.85w, 0.88h), across a base whose controls lie on y
    /// = h, and back up to the tip.
    /// </summary>
    private static PathGeometry CreateTeardropGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(w * 0.5, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.75, h * 0.35), new System.Windows.Point(w, h * 0.65), new System.Windows.Point(w * 0.85, h * 0.88), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(w * 0.7, h), new System.Windows.Point(w * 0.3, h), new System.Windows.Point(w * 0.15, h * 0.88), true));
        fig.Segments.Add(new BezierSegment(new System.Windows.Point(0, h * 0.65), new System.Windows.Point(w * 0.25, h * 0.35), new System.Windows.Point(w * 0.5, 0), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Builds a badge with 10 px diagonal cuts on the two top corners, straight sides down to
    /// 0.65h, and a point at the bottom centre (0.5w, h). The cuts are fixed in pixels, so they
    /// take a larger share of a small box.
    /// </summary>
    private static PathGeometry CreateBadgeCrestGeometry(double w, double h)
    {
        var fig = new PathFigure { StartPoint = new System.Windows.Point(10, 0), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w - 10, 0), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, 10), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w, h * 0.65), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(w * 0.5, h), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, h * 0.65), true));
        fig.Segments.Add(new LineSegment(new System.Windows.Point(0, 10), true));

        var path = new PathGeometry();
        path.Figures.Add(fig);
        return path;
    }

    /// <summary>
    /// Returns true for exactly the 21 types whose CreateGeometry case returns a PathGeometry from
    /// one of the builders above. The rectangle and ellipse types, Custom and unknown values give
    /// false. An outline added to CreateGeometry needs an entry here too, or ApplyFrameStyle styles
    /// that type as a plain Border.
    /// </summary>
    public static bool IsPolygonShape(WebcamFrameType type)
    {
        return type == WebcamFrameType.Diamond ||
               type == WebcamFrameType.Heart ||
               type == WebcamFrameType.Shield ||
               type == WebcamFrameType.Octagon ||
               type == WebcamFrameType.ChamferCorner ||
               type == WebcamFrameType.CatEars ||
               type == WebcamFrameType.ArchPortal ||
               type == WebcamFrameType.Starlight ||
               type == WebcamFrameType.SlantedEsports ||
               type == WebcamFrameType.OrnateMirror ||
               type == WebcamFrameType.CyberVisor ||
               type == WebcamFrameType.CyberShield ||
               type == WebcamFrameType.StreamerCrest ||
               type == WebcamFrameType.DreamCloud ||
               type == WebcamFrameType.SoftCloud ||
               type == WebcamFrameType.Cloverleaf ||
               type == WebcamFrameType.Hexagon ||
               type == WebcamFrameType.DeltaTriangle ||
               type == WebcamFrameType.Teardrop ||
               type == WebcamFrameType.BadgeCrest ||
               type == WebcamFrameType.Cyberpunk;
    }

    /// <summary>
    /// Styles one frame on either vectorPath or border, never both. Polygon types go to the path
    /// with a cleared border, and every other type styles the border and hides the path.
    /// customBorderColorHex overrides the theme accent for both stroke and glow. borderThickness
    /// and glowIntensity are floored at zero. customOverlay is shown only for Custom with a
    /// loadable image file.
    /// </summary>
    public static void ApplyFrameStyle(WebcamFrameType type, Border border, System.Windows.Shapes.Path? vectorPath, Image? customOverlay, string? customPath, double w, double h, string? customBorderColorHex = null, double borderThickness = 3.5, double glowIntensity = 24)
    {
        // A null border ends the call before anything else, so vectorPath and customOverlay are
        // left as they were.
        if (border == null) return;

        var brushConverter = new BrushConverter();
        // Theme brushes come from application resources when an Application exists and holds them.
        // Otherwise fixed hex strings are parsed, so the method also runs without a theme
        // dictionary.
        var surfaceBrush = (System.Windows.Application.Current?.TryFindResource("SurfaceBrush") as System.Windows.Media.Brush) ?? (System.Windows.Media.Brush)brushConverter.ConvertFromString("#12161F")!;
        System.Windows.Media.Brush primaryBrush = (System.Windows.Application.Current?.TryFindResource("PrimaryAccentBrush") as System.Windows.Media.Brush) ?? (System.Windows.Media.Brush)brushConverter.ConvertFromString("#00D4FF")!;
        
        // The glow needs a Color rather than a Brush. It is read from the accent brush when that
        // is a SolidColorBrush, else from a PrimaryAccentColor resource, else from the fixed
        // fallback hex.
        var baseColor = primaryBrush is SolidColorBrush scb ? scb.Color : (System.Windows.Application.Current?.TryFindResource("PrimaryAccentColor") is Color accentColor ? accentColor : (Color)ColorConverter.ConvertFromString("#00D4FF"));
        var activeBorderBrush = primaryBrush;
        var effectiveBorderColor = baseColor;

        // A null, blank or "Theme" value in any casing keeps the theme accent.
        if (!string.IsNullOrWhiteSpace(customBorderColorHex) && !string.Equals(customBorderColorHex, "Theme", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string normalized = customBorderColorHex.Trim();
                // A missing '#' is added only for 6 or 8 characters, the RRGGBB and AARRGGBB
                // lengths, so "FF8800" becomes "#FF8800". Any other string goes to the converter
                // unchanged.
                if (!normalized.StartsWith("#"))
                {
                    if (normalized.Length == 6 || normalized.Length == 8)
                    {
                        normalized = "#" + normalized;
                    }
                }
                // ColorConverter throws on text it cannot parse; the catch below turns that into
                // the theme fallback.
                var obj = ColorConverter.ConvertFromString(normalized);
                if (obj is Color customColor)
                {
                    effectiveBorderColor = customColor;
                    var brush = new SolidColorBrush(customColor);
                    // Freezing makes the brush unmodifiable, so WPF does not track it for changes.
                    brush.Freeze();
                    activeBorderBrush = brush;
                }
            }
            catch
            {
                // Unparseable input falls back to the theme accent and colour without reporting
                // anything.
                activeBorderBrush = primaryBrush;
                effectiveBorderColor = baseColor;
            }
        }

        if (customOverlay != null)
        {
            // The overlay is hidden up front for every type, and only the Custom branch with a
            // loadable file shows it again, so switching away from Custom clears it.
            customOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Half the shorter side is the corner radius that makes a border round. Unlike in
        // CreateGeometry, w and h are not defaulted here, so a zero size gives radius 0.
        double radius = Math.Min(w, h) / 2.0;

        // A negative thickness or glow counts as zero. A zero in either makes CreateGlow return
        // null, so no shadow effect is set.
        double effectiveThickness = Math.Max(0, borderThickness);
        double effectiveGlow = Math.Max(0, glowIntensity);

        // Polygon route: the Border is made invisible, with a transparent background, no
        // thickness, square corners and no effect, so only the outline on vectorPath shows.
        if (IsPolygonShape(type) && vectorPath != null)
        {
            border.Background = System.Windows.Media.Brushes.Transparent;
            border.BorderThickness = new System.Windows.Thickness(0);
            border.CornerRadius = new System.Windows.CornerRadius(0);
            border.Effect = null;

            // A new geometry is built on each call from the w and h passed in.
            var geom = CreateGeometry(type, w, h);
            vectorPath.Data = geom;
            vectorPath.StrokeThickness = effectiveThickness;
            // Zero thickness gets a transparent stroke brush, and the fill stays transparent, so
            // at most the outline is painted.
            vectorPath.Stroke = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
            vectorPath.Fill = System.Windows.Media.Brushes.Transparent;
            vectorPath.Visibility = System.Windows.Visibility.Visible;
            
            // Glow opacity depends on the outline: Starlight gets 0.95; CatEars, the two cloud
            // types, Heart and OrnateMirror get 0.9; all others get 0.88.
            double opacity = 0.88;
            switch (type)
            {
                case WebcamFrameType.Starlight:
                    opacity = 0.95;
                    break;
                case WebcamFrameType.CatEars:
                case WebcamFrameType.DreamCloud:
                case WebcamFrameType.SoftCloud:
                    opacity = 0.9;
                    break;
                case WebcamFrameType.Heart:
                case WebcamFrameType.OrnateMirror:
                    opacity = 0.9;
                    break;
                default:
                    opacity = 0.88;
                    break;
            }
            vectorPath.Effect = CreateGlow(opacity);
            // Returning here skips the Border switch below, so polygon types never get a Border
            // background or corner radius.
            return;
        }
        else if (vectorPath != null)
        {
            // A non-polygon type hides the path. A polygon type with a null vectorPath also
            // reaches this point, and the default case of the switch below styles it.
            vectorPath.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Every Border-styled type, None included, gets the theme surface background.
        border.Background = surfaceBrush;

        switch (type)
        {
            // None removes the radius, border and glow. BorderBrush is left as it was, since the
            // thickness is zero.
            case WebcamFrameType.None:
                border.CornerRadius = new System.Windows.CornerRadius(0);
                border.BorderThickness = new System.Windows.Thickness(0);
                border.Effect = null;
                break;

            case WebcamFrameType.Circle:
                // A corner radius of half the shorter side rounds a square border into a circle,
                // for example 125 for 250 x 250. A non-square border becomes a capsule.
                border.CornerRadius = new System.Windows.CornerRadius(radius);
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                border.Effect = CreateGlow(0.65);
                break;

            case WebcamFrameType.Square:
                border.CornerRadius = new System.Windows.CornerRadius(6);
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                border.Effect = CreateGlow(0.6);
                break;

            case WebcamFrameType.RoundedRectangle:
                // The corners scale with size: 250 x 250 gives radius 125, and 125 * 0.24 = 30.
                // Shorter sides under about 67 px hit the 8 px floor.
                border.CornerRadius = new System.Windows.CornerRadius(Math.Max(8, radius * 0.24));
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                border.Effect = CreateGlow(0.65);
                break;

            case WebcamFrameType.NeonGlow:
                border.CornerRadius = new System.Windows.CornerRadius(radius);
                // NeonGlow always shows a border: zero thickness is replaced by 3.5, and the brush
                // is never made transparent. The glow still checks effectiveThickness, so at zero
                // thickness this branch gets the 3.5 border without a shadow.
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness > 0 ? effectiveThickness : 3.5);
                border.BorderBrush = activeBorderBrush;
                border.Effect = CreateGlow(0.95);
                break;

            case WebcamFrameType.Cinematic:
                // Cinematic's bars exist only in CreateGeometry. On the Border it is a 10 px
                // rounded box with a strong glow.
                border.CornerRadius = new System.Windows.CornerRadius(10);
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                border.Effect = CreateGlow(0.85);
                break;

            case WebcamFrameType.Custom:
                // The overlay route needs a non-empty path, an existing file and an Image to show
                // it in. Otherwise Custom is styled like the default case, with a 12 px rounded
                // border.
                if (!string.IsNullOrEmpty(customPath) && File.Exists(customPath) && customOverlay != null)
                {
                    try
                    {
                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the file is not kept
                        // open after loading.
                        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        // new Uri throws on a relative path. That failure, like a decode failure,
                        // lands in the catch and hides the overlay.
                        bi.UriSource = new Uri(customPath);
                        bi.EndInit();
                        bi.Freeze();
                        customOverlay.Source = bi;
                        customOverlay.Visibility = System.Windows.Visibility.Visible;
                    }
                    catch
                    {
                        customOverlay.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    // Whether or not the image loaded, the border loses its thickness and glow in
                    // this branch. The corner radius keeps its current value.
                    border.BorderThickness = new System.Windows.Thickness(0);
                    border.Effect = null;
                }
                else
                {
                    border.CornerRadius = new System.Windows.CornerRadius(12);
                    border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                    border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                    border.Effect = CreateGlow(0.6);
                }
                break;

            default:
                // All other non-polygon types get a 12 px rounded border with a 0.6 glow, whatever
                // shape CreateGeometry gives them. This covers GoldFrame, EmeraldMatrix,
                // SunsetAmber, CosmicViolet, StadiumPill, RetroTV and GamingHolo.
                border.CornerRadius = new System.Windows.CornerRadius(12);
                border.BorderThickness = new System.Windows.Thickness(effectiveThickness);
                border.BorderBrush = effectiveThickness > 0 ? activeBorderBrush : System.Windows.Media.Brushes.Transparent;
                border.Effect = CreateGlow(0.6);
                break;
        }

        // This local function serves both routes. It reads effectiveGlow, effectiveThickness and
        // effectiveBorderColor from the enclosing method, so the glow takes the custom colour when
        // one parsed and the theme accent colour otherwise.
        System.Windows.Media.Effects.DropShadowEffect? CreateGlow(double opacity)
        {
            // Zero glow or zero thickness gives no effect at all. Callers assign the null
            // directly, which clears any earlier effect.
            if (effectiveGlow <= 0 || effectiveThickness <= 0) return null;
            // ShadowDepth 0 centres the shadow so it spreads evenly as a halo, with BlurRadius set
            // by the glow intensity. Opacity is clamped to 0.2 to 0.98, a range every value passed
            // in this file already falls within.
            return new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = effectiveGlow,
                ShadowDepth = 0,
                Opacity = Math.Clamp(opacity, 0.2, 0.98),
                Color = effectiveBorderColor
            };
        }
    }
}

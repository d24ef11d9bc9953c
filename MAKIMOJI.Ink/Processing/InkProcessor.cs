/*
 * Turns the pen strokes recorded for one codepoint into filled outline contours on the 1000-unit
 * logical canvas. Process runs a fixed pipeline on each stroke segment that survives erasing:
 * duplicate removal, even resampling, corner-cutting smoothing, pressure averaging, and a
 * width-following outline polygon with round caps. The outlines of all segments are then measured
 * together and shifted and scaled toward a layout target chosen by the codepoint's character
 * class. They are then moved by the manual scale and offset and merged by a geometric union into
 * flattened polygons. Budgets from ProjectFormat are checked before, during and after this work,
 * and an overrun aborts with InkProcessingLimitException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Ink.Processing;

public static class InkProcessor
{
    /// <summary>
    /// Points closer than this to the last kept point are dropped, and the same value is the
    /// absolute tolerance used to flatten the merged outline.
    /// </summary>
    private const double DuplicateDistance = 0.35;
    /// <summary>
    /// Distance in logical units between consecutive resampled points.
    /// </summary>
    private const double ResampleSpacing = 2.0;
    private const double SimplifyTolerance = 0.35;

    /// <summary>
    /// Only active strokes whose Codepoint matches are used, in StrokeIndex order. If nothing is
    /// left after erasing, an empty contour list is returned.
    /// </summary>
    public static ProcessedGlyph Process(
        int codepoint,
        IReadOnlyList<InkStroke> strokes,
        IReadOnlyList<EraseEvent> eraseEvents,
        InkProcessingSettings settings)
    {
        if (strokes is null) throw new ArgumentNullException(nameof(strokes));
        if (eraseEvents is null) throw new ArgumentNullException(nameof(eraseEvents));
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        settings.Validate();

        // The raw point total is checked before any geometry is built, so an oversized glyph fails
        // before the costly steps run.
        long originalPointBudget = 0;
        foreach (InkStroke candidateStroke in strokes)
        {
            if (!candidateStroke.IsActive || candidateStroke.Codepoint != codepoint) continue;
            originalPointBudget += candidateStroke.OriginalPoints.Count;
            if (originalPointBudget > ProjectFormat.MaximumProcessingInputPointsPerGlyph)
                throw new InkProcessingLimitException("The glyph exceeds the safe processing point budget.");
        }

        if (eraseEvents.Count > ProjectFormat.MaximumEraseEventsPerGlyph)
            throw new InkProcessingLimitException("The glyph exceeds the safe erase-event budget.");

        List<IReadOnlyList<Point>> originalPolygons = [];
        long outlinePointBudget = 0;
        foreach (InkStroke stroke in strokes.Where(item => item.IsActive && item.Codepoint == codepoint).OrderBy(item => item.StrokeIndex))
        {
            // ApplySegments cuts each stroke into pieces using the erase events and the stroke's
            // EditSequence, and every piece becomes its own outline polygon.
            IReadOnlyList<IReadOnlyList<InkPoint>> segments = PointEraseProcessor.ApplySegments(
                stroke.OriginalPoints,
                eraseEvents,
                stroke.EditSequence);
            foreach (IReadOnlyList<InkPoint> segment in segments)
            {
                IReadOnlyList<InkPoint> unique = RemoveDuplicates(segment);
                if (unique.Count == 0) continue;
                IReadOnlyList<InkPoint> resampled = Resample(unique, ResampleSpacing);
                IReadOnlyList<InkPoint> smoothed = Smooth(resampled, settings.CorrectionStrength);
                IReadOnlyList<InkPoint> pressureAdjusted = SmoothPressure(smoothed, settings.CorrectionStrength);
                IReadOnlyList<Point> polygon = BuildOutline(pressureAdjusted, stroke, settings);
                // The check runs before Add, so at most MaximumDerivedContoursPerGlyph polygons
                // are ever collected.
                if (originalPolygons.Count >= ProjectFormat.MaximumDerivedContoursPerGlyph)
                    throw new InkProcessingLimitException("The glyph exceeds the safe contour budget.");
                outlinePointBudget += polygon.Count;
                if (outlinePointBudget > ProjectFormat.MaximumDerivedPointsPerGlyph)
                    throw new InkProcessingLimitException("The glyph exceeds the safe geometry point budget.");
                originalPolygons.Add(polygon);
            }
        }

        if (originalPolygons.Count == 0)
            return new ProcessedGlyph(codepoint, new List<OutlineContour>());

        // Bounds are measured on the uncorrected outlines of all segments together, so one shared
        // transform moves the whole glyph.
        Rect bounds = GetBounds(originalPolygons);
        TransformCorrection transform = GetCorrection(codepoint, bounds, settings.CorrectionStrength);
        List<IReadOnlyList<Point>> transformed = new(originalPolygons.Count);
        foreach (IReadOnlyList<Point> polygon in originalPolygons)
            transformed.Add(polygon.Select(point => ApplyTransform(point, transform, settings)).ToArray());

        // The union can change how many contours and points there are, so both budgets are checked
        // again on the final output.
        IReadOnlyList<OutlineContour> contours = UnionAndFlatten(transformed);
        if (contours.Count > ProjectFormat.MaximumDerivedContoursPerGlyph
            || contours.Sum(static contour => contour.Points.Count) > ProjectFormat.MaximumDerivedPointsPerGlyph)
            throw new InkProcessingLimitException("The processed glyph exceeds the safe output geometry budget.");
        return new ProcessedGlyph(codepoint, contours);
    }

    /// <summary>
    /// Each point is compared with the last kept point, not with the previous input, so a slow
    /// drift of tiny steps still keeps a point once it adds up to 0.35. For example, x values 0,
    /// 0.2 and 0.4 keep 0 and 0.4. Empty input gives an empty list.
    /// </summary>
    private static IReadOnlyList<InkPoint> RemoveDuplicates(IReadOnlyList<InkPoint> points)
    {
        List<InkPoint> result = new();
        for (int i = 0; i < points.Count; i++)
        {
            InkPoint point = points[i];
            if (result.Count == 0 || Distance(result[result.Count - 1], point) >= DuplicateDistance)
                result.Add(point);
        }
        return result;
    }

    /// <summary>
    /// Emits a point every spacing units of arc length, interpolating position, pressure and time.
    /// The carry value holds the distance already covered since the last emitted point. For
    /// example, with spacing 2 and inputs at x 0 and 3, a point is emitted at 2, carry becomes 1,
    /// and the end point 3 is appended, giving 0, 2, 3.
    /// </summary>
    private static IReadOnlyList<InkPoint> Resample(IReadOnlyList<InkPoint> points, double spacing)
    {
        // Process never passes an empty list here, so this branch means one point. It is widened
        // into a pair 0.01 units apart so that later steps see a line.
        if (points.Count < 2)
        {
            InkPoint point = points[0];
            return
            [
                point,
                new InkPoint(point.X + 0.01f, point.Y, point.Pressure, point.TimeMs)
            ];
        }

        List<InkPoint> result = [points[0]];
        double carry = 0;
        for (int i = 1; i < points.Count; i++)
        {
            InkPoint from = points[i - 1];
            InkPoint to = points[i];
            double segmentDistance = Distance(from, to);
            if (segmentDistance <= 0) continue;
            while (carry + segmentDistance >= spacing)
            {
                double amount = (spacing - carry) / segmentDistance;
                InkPoint interpolated = new(
                    (float)(from.X + ((to.X - from.X) * amount)),
                    (float)(from.Y + ((to.Y - from.Y) * amount)),
                    (float)(from.Pressure + ((to.Pressure - from.Pressure) * amount)),
                    (uint)Math.Min(uint.MaxValue, from.TimeMs + ((to.TimeMs - from.TimeMs) * amount)));
                result.Add(interpolated);
                from = interpolated;
                segmentDistance -= spacing - carry;
                carry = 0;
            }
            carry += segmentDistance;
        }

        // The true end point is appended unless an emitted point already lies on it.
        if (Distance(result[result.Count - 1], points[points.Count - 1]) > 0.001)
            result.Add(points[points.Count - 1]);
        // When the end lies within 0.001 of the start, only the start was kept, so the first and
        // last input points are returned as the pair.
        if (result.Count < 2)
            return [points[0], points[points.Count - 1]];
        return result;
    }

    /// <summary>
    /// Corner cutting in the Chaikin style: each pass keeps both ends and replaces every edge with
    /// points at one quarter and three quarters along it, so n points become 2n. Strength below 15
    /// gives no pass, 15 to 49 gives one, 50 to 79 gives two, and 80 or more gives three. With
    /// three passes, a 10-point segment grows to 80 points.
    /// </summary>
    private static IReadOnlyList<InkPoint> Smooth(IReadOnlyList<InkPoint> points, int strength)
    {
        int iterations = strength switch { < 15 => 0, < 50 => 1, < 80 => 2, _ => 3 };
        IReadOnlyList<InkPoint> current = points;
        for (int iteration = 0; iteration < iterations; iteration++)
        {
            List<InkPoint> smoothed = new(current.Count * 2) { current[0] };
            for (int i = 0; i < current.Count - 1; i++)
            {
                InkPoint a = current[i];
                InkPoint b = current[i + 1];
                smoothed.Add(Interpolate(a, b, 0.25));
                smoothed.Add(Interpolate(a, b, 0.75));
            }
            smoothed.Add(current[current.Count - 1]);
            current = smoothed;
        }
        return current;
    }

    /// <summary>
    /// Replaces each pressure with the mean over a window of radius neighbours on each side, cut
    /// short at the ends, and leaves position and time unchanged. Only the input list is read, so
    /// the averages don't feed into one another. For example, with radius 1, pressures 0.2, 0.8 and
    /// 0.5 become 0.5, 0.5 and 0.65.
    /// </summary>
    private static IReadOnlyList<InkPoint> SmoothPressure(IReadOnlyList<InkPoint> points, int strength)
    {
        int radius = strength switch { < 35 => 0, < 80 => 1, _ => 2 };
        if (radius == 0 || points.Count < 3) return points;
        List<InkPoint> result = new(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            int first = Math.Max(0, i - radius);
            int last = Math.Min(points.Count - 1, i + radius);
            double sum = 0;
            for (int j = first; j <= last; j++) sum += points[j].Pressure;
            float pressure = (float)(sum / (last - first + 1));
            InkPoint point = points[i];
            result.Add(new InkPoint(point.X, point.Y, pressure, point.TimeMs));
        }
        return result;
    }

    /// <summary>
    /// Shifts every point sideways by half its computed width, along the normal of the line from
    /// its previous neighbour to its next one (one-sided at the two ends), to build a left edge and
    /// a right edge. The ring is closed as: start cap from right to left, left edge forward, end
    /// cap from left to right, right edge backward. A single point becomes a 16-sided circle with
    /// half the stroke's base width as radius.
    /// </summary>
    private static IReadOnlyList<Point> BuildOutline(
        IReadOnlyList<InkPoint> points,
        InkStroke stroke,
        InkProcessingSettings settings)
    {
        if (points.Count == 1)
            return BuildCircle(new Point(points[0].X, points[0].Y), Math.Max(1, stroke.BaseWidth / 2.0));

        List<Point> left = new(points.Count);
        List<Point> right = new(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            InkPoint point = points[i];
            InkPoint previous = points[Math.Max(0, i - 1)];
            InkPoint next = points[Math.Min(points.Count - 1, i + 1)];
            double dx = next.X - previous.X;
            double dy = next.Y - previous.Y;
            double length = Math.Sqrt((dx * dx) + (dy * dy));
            // Neighbours that coincide would cause a division by zero. With length set to 1, the
            // normal shrinks to almost nothing and both edges meet at the point.
            if (length < 0.0001) length = 1;
            // The radius is at least 1, so even a zero width leaves an outline with area.
            double radius = Math.Max(1, StrokeWidthCalculator.Calculate(stroke, point, settings.PressureEnabled) / 2.0);
            double normalX = (-dy / length) * radius;
            double normalY = (dx / length) * radius;
            left.Add(new Point(point.X + normalX, point.Y + normalY));
            right.Add(new Point(point.X - normalX, point.Y - normalY));
        }

        List<Point> polygon = new(left.Count + right.Count + 12);
        AddRoundCap(polygon, new Point(points[0].X, points[0].Y), right[0], left[0], true);
        polygon.AddRange(left);
        AddRoundCap(polygon, new Point(points[points.Count - 1].X, points[points.Count - 1].Y), left[left.Count - 1], right[right.Count - 1], true);
        for (int i = right.Count - 1; i >= 0; i--)
            polygon.Add(right[i]);
        return polygon;
    }

    /// <summary>
    /// Returns 16 evenly spaced points starting at angle zero, with no point repeated to close the
    /// ring.
    /// </summary>
    private static IReadOnlyList<Point> BuildCircle(Point center, double radius)
    {
        const int segments = 16;
        List<Point> result = new(segments);
        for (int i = 0; i < segments; i++)
        {
            double angle = (i * Math.PI * 2) / segments;
            result.Add(new Point(center.X + (Math.Cos(angle) * radius), center.Y + (Math.Sin(angle) * radius)));
        }
        return result;
    }

    /// <summary>
    /// The radius is the distance from center to from. Five interior points are placed at sixths of
    /// delta, so a delta of minus pi steps by minus 30 degrees each time. Both callers pass reverse
    /// as true.
    /// </summary>
    private static void AddRoundCap(List<Point> target, Point center, Point from, Point to, bool reverse)
    {
        double radius = Distance(center, from);
        double fromAngle = Math.Atan2(from.Y - center.Y, from.X - center.X);
        double toAngle = Math.Atan2(to.Y - center.Y, to.X - center.X);
        // Delta is wrapped into (-pi, pi]. A cap joins two opposite side points, so its size is pi
        // and rounding alone would pick the sign; reverse sets it to negative, the way the outline
        // ring runs round both stroke ends. Only interior arc points are added, the endpoints come
        // from the side lists.
        double delta = toAngle - fromAngle;
        while (delta < 0) delta += Math.PI * 2;
        if (delta > Math.PI) delta -= Math.PI * 2;
        delta = reverse ? -Math.Abs(delta) : Math.Abs(delta);
        const int segments = 6;
        for (int i = 1; i < segments; i++)
        {
            double angle = fromAngle + (delta * i / segments);
            target.Add(new Point(center.X + (Math.Cos(angle) * radius), center.Y + (Math.Sin(angle) * radius)));
        }
    }

    /// <summary>
    /// Holds a shift applied first and a scale applied afterwards about the pivot.
    /// </summary>
    private readonly struct TransformCorrection
    {
        public TransformCorrection(double translateX, double translateY, double scale, double pivotX, double pivotY)
        {
            TranslateX = translateX;
            TranslateY = translateY;
            Scale = scale;
            PivotX = pivotX;
            PivotY = pivotY;
        }
        public double TranslateX { get; }
        public double TranslateY { get; }
        public double Scale { get; }
        public double PivotX { get; }
        public double PivotY { get; }
    }

    /// <summary>
    /// The amount (strength divided by 100) blends every correction from none at 0 to full at 100.
    /// Every shift is clamped to plus or minus 45 units after the blending.
    /// </summary>
    private static TransformCorrection GetCorrection(int codepoint, Rect bounds, int strength)
    {
        double amount = strength / 100.0;
        // Codepoints treated as symbols are only nudged into the 80 to 920 margin and are never
        // scaled.
        if (IsSymbol(codepoint))
        {
            double x = ClampTranslation(SafeMarginTranslation(bounds.Left, bounds.Right) * amount);
            double y = ClampTranslation(SafeMarginTranslation(bounds.Top, bounds.Bottom) * amount);
            return new TransformCorrection(x, y, 1.0, InkBootstrap.LogicalCanvasSize / 2.0, InkBootstrap.LogicalCanvasSize / 2.0);
        }

        // Other codepoints have their horizontal centre pulled toward 500.
        double centerX = bounds.X + (bounds.Width / 2.0);
        double translateX = ClampTranslation((500 - centerX) * amount);
        // Latin letters and digits have their bottom edge pulled to 820 and are scaled about that
        // line, while kana have their vertical centre pulled to 500.
        double targetBaseline = IsLatinOrDigit(codepoint) ? 820 : 500;
        double baselineY = IsLatinOrDigit(codepoint) ? bounds.Bottom : bounds.Y + (bounds.Height / 2.0);
        double translateY = ClampTranslation((targetBaseline - baselineY) * amount);
        // The target scale is 820 divided by the larger side, kept within 0.88 to 1.12. For
        // example, with bounds 600 wide and 400 tall at strength 50, 820/600 is about 1.37, which
        // is clamped to 1.12 and blended to 1.06.
        double boundsSize = Math.Max(bounds.Width, bounds.Height);
        double measuredScale = boundsSize <= 0 ? 1 : 820.0 / boundsSize;
        double scale = 1 + ((Math.Max(0.88, Math.Min(1.12, measuredScale)) - 1) * amount);
        return new TransformCorrection(translateX, translateY, scale, 500, IsLatinOrDigit(codepoint) ? 820 : 500);
    }

    /// <summary>
    /// The automatic correction comes first (shift, then scale about the pivot), followed by the
    /// manual scale about the origin and the manual offset. For example, x 600 with shift 10, scale
    /// 1.1 and pivot 500 gives 500 + 110 × 1.1 = 621, and then 626 with a manual offset of 5.
    /// </summary>
    private static Point ApplyTransform(
        Point point,
        TransformCorrection correction,
        InkProcessingSettings settings)
    {
        double x = correction.PivotX + ((point.X + correction.TranslateX - correction.PivotX) * correction.Scale);
        double y = correction.PivotY + ((point.Y + correction.TranslateY - correction.PivotY) * correction.Scale);
        return new Point((x * settings.ManualScale) + settings.ManualTranslateX, (y * settings.ManualScale) + settings.ManualTranslateY);
    }

    private static bool IsLatinOrDigit(int codepoint) =>
        codepoint is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Anything outside ASCII letters, ASCII digits and the Hiragana and Katakana blocks counts as
    /// a symbol, including CJK ideographs and punctuation.
    /// </summary>
    private static bool IsSymbol(int codepoint) =>
        !IsLatinOrDigit(codepoint) && codepoint is not (>= 0x3040 and <= 0x309F or >= 0x30A0 and <= 0x30FF);

    /// <summary>
    /// Only one side is corrected, and a left or top edge below 80 wins over a far edge past 920.
    /// For example, a minimum of 50 gives +30 and a maximum of 950 gives −30.
    /// </summary>
    private static double SafeMarginTranslation(double minimum, double maximum)
    {
        if (minimum < 80) return 80 - minimum;
        if (maximum > 920) return 920 - maximum;
        return 0;
    }

    private static double ClampTranslation(double value) => Math.Max(-45, Math.Min(45, value));

    /// <summary>
    /// Skips polygons with fewer than 3 points or almost no area, then unions the rest one at a
    /// time. The result is flattened into polylines and only closed figures with at least 3 points
    /// and area of at least 0.01 are kept. Only PolyLineSegment points are read from each figure,
    /// and winding direction is left as the union produced it.
    /// </summary>
    private static IReadOnlyList<OutlineContour> UnionAndFlatten(IReadOnlyList<IReadOnlyList<Point>> polygons)
    {
        Geometry? combined = null;
        foreach (IReadOnlyList<Point> polygon in polygons)
        {
            if (polygon.Count < 3 || Math.Abs(SignedArea(polygon)) < 0.01) continue;
            StreamGeometry geometry = ToGeometry(polygon);
            combined = combined is null ? geometry : Geometry.Combine(combined, geometry, GeometryCombineMode.Union, null);
        }
        if (combined is null) return new List<OutlineContour>();

        PathGeometry path = combined.GetFlattenedPathGeometry(DuplicateDistance, ToleranceType.Absolute);
        List<OutlineContour> contours = new();
        foreach (PathFigure figure in path.Figures)
        {
            List<OutlinePoint> points = new() { new OutlinePoint(figure.StartPoint.X, figure.StartPoint.Y) };
            foreach (PolyLineSegment segment in figure.Segments.OfType<PolyLineSegment>())
                foreach (Point point in segment.Points)
                    points.Add(new OutlinePoint(point.X, point.Y));
            if (figure.IsClosed && points.Count >= 3 && Math.Abs(SignedArea(points)) >= 0.01)
                contours.Add(new OutlineContour(points));
        }
        return contours;
    }

    private static StreamGeometry ToGeometry(IReadOnlyList<Point> polygon)
    {
        // Nonzero fill treats parts of the ring that overlap while wound the same way as filled
        // rather than as holes.
        StreamGeometry geometry = new() { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(polygon[0], true, true);
            context.PolyLineTo(polygon.Skip(1).ToArray(), true, true);
        }
        // Freezing makes the geometry unchangeable once it is built.
        geometry.Freeze();
        return geometry;
    }

    private static Rect GetBounds(IReadOnlyList<IReadOnlyList<Point>> polygons)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (IReadOnlyList<Point> polygon in polygons)
        {
            foreach (Point point in polygon)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
        }
        // Width and height are floored at 0.
        return new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
    }

    private static double Distance(InkPoint a, InkPoint b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
    /// <summary>
    /// Interpolates all four fields linearly, and the time is capped at uint.MaxValue before the
    /// cast.
    /// </summary>
    private static InkPoint Interpolate(InkPoint a, InkPoint b, double amount) =>
        new((float)(a.X + ((b.X - a.X) * amount)), (float)(a.Y + ((b.Y - a.Y) * amount)), (float)(a.Pressure + ((b.Pressure - a.Pressure) * amount)), (uint)Math.Min(uint.MaxValue, a.TimeMs + ((b.TimeMs - a.TimeMs) * amount)));
    /// <summary>
    /// This is the shoelace formula, whose sign depends on winding, so callers compare its absolute
    /// value. For example, the unit square (0,0), (1,0), (1,1), (0,1) gives 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i];
            Point b = points[(i + 1) % points.Count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }
        return area / 2;
    }
    private static double SignedArea(IReadOnlyList<OutlinePoint> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            OutlinePoint a = points[i];
            OutlinePoint b = points[(i + 1) % points.Count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }
        return area / 2;
    }
}

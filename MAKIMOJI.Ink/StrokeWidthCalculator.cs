/*
 * Turns ink data into drawing inputs: StrokeWidthCalculator gives the drawn width at a point from
 * the brush width and, for a pressure-enabled stylus, the pen pressure, while PointEraseProcessor
 * cuts a stroke's polyline against eraser paths. Erasing works on each pair of consecutive points.
 * Each eraser path is treated as circles at its points joined by rectangles along its sides. The
 * parameter ranges of the pair that fall inside those shapes are collected and merged, and the
 * remaining ranges are interpolated back into points. Visible parts that meet end to end are
 * joined, and each gap starts a new piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Ink;

public static class StrokeWidthCalculator
{
    /// <summary>
    /// Width is the brush width unchanged unless pressure is enabled, the device is a stylus and
    /// the stroke recorded pressure; a non-positive or non-finite width throws.
    /// </summary>
    public static double Calculate(float baseWidth, InkDeviceKind deviceKind, bool hasPressure, float pressure, bool pressureEnabled)
    {
        if (float.IsNaN(baseWidth) || float.IsInfinity(baseWidth) || baseWidth <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(baseWidth));
        }

        if (!pressureEnabled || deviceKind != InkDeviceKind.Stylus || !hasPressure)
        {
            return baseWidth;
        }

        // Non-finite pressure is treated as medium, 0.5, and other values are clamped to 0..1.
        var normalized = float.IsNaN(pressure) || float.IsInfinity(pressure)
            ? 0.5
            : Math.Max(0.0, Math.Min(1.0, pressure));
        // The curve maps pressure 0 to 0.45, pressure 1 to 1.25 and pressure 0.5 to about 0.94
        // (0.5^0.7 is about 0.616), so a 20-wide brush at half pressure draws about 18.85 wide.
        var factor = 0.45 + 0.8 * Math.Pow(normalized, 0.7);
        factor = Math.Max(0.35, Math.Min(1.35, factor));
        return baseWidth * factor;
    }

    /// <summary>
    /// Uses the stroke's own device, pressure flag and brush width with this point's pressure; the
    /// caller still decides whether pressure is enabled.
    /// </summary>
    public static double Calculate(InkStroke stroke, InkPoint point, bool pressureEnabled)
    {
        if (stroke is null) throw new ArgumentNullException(nameof(stroke));
        return Calculate(stroke.BaseWidth, stroke.DeviceKind, stroke.HasPressure, point.Pressure, pressureEnabled);
    }
}

/// <summary>
/// Removes from a stroke every part that lies within an erase event's EraserRadius of that event's
/// path.
/// </summary>
public static class PointEraseProcessor
{
    /// <summary>
    /// Tolerance for treating lengths as zero, for joining intervals whose ends nearly touch and
    /// for treating two points as the same.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Concatenates the visible pieces in order into one list, so gaps left by erasing are not
    /// marked; ApplySegments keeps the pieces apart.
    /// </summary>
    public static IReadOnlyList<InkPoint> Apply(
        IReadOnlyList<InkPoint> rawPoints,
        IReadOnlyList<EraseEvent> activeEraseEvents)
    {
        if (rawPoints is null)
        {
            throw new ArgumentNullException(nameof(rawPoints));
        }

        if (activeEraseEvents is null)
        {
            throw new ArgumentNullException(nameof(activeEraseEvents));
        }

        return ApplySegments(rawPoints, activeEraseEvents)
            .SelectMany(segment => segment)
            .ToList();
    }

    /// <summary>
    /// Same as the two-argument Apply but also filters events by edit sequence; its null checks
    /// happen inside ApplySegments.
    /// </summary>
    public static IReadOnlyList<InkPoint> Apply(
        IReadOnlyList<InkPoint> rawPoints,
        IReadOnlyList<EraseEvent> activeEraseEvents,
        long? strokeEditSequence)
    {
        return ApplySegments(rawPoints, activeEraseEvents, strokeEditSequence)
            .SelectMany(segment => segment)
            .ToList();
    }

    public static IReadOnlyList<IReadOnlyList<InkPoint>> ApplySegments(
        IReadOnlyList<InkPoint> rawPoints,
        IReadOnlyList<EraseEvent> activeEraseEvents)
    {
        return ApplySegments(rawPoints, activeEraseEvents, null);
    }

    /// <summary>
    /// Returns the visible pieces of the stroke in drawing order, each a run of points with nothing
    /// erased between consecutive points; an empty or fully erased stroke gives no pieces.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<InkPoint>> ApplySegments(
        IReadOnlyList<InkPoint> rawPoints,
        IReadOnlyList<EraseEvent> activeEraseEvents,
        long? strokeEditSequence)
    {
        if (rawPoints is null) throw new ArgumentNullException(nameof(rawPoints));
        if (activeEraseEvents is null) throw new ArgumentNullException(nameof(activeEraseEvents));
        if (rawPoints.Count == 0) return Array.Empty<IReadOnlyList<InkPoint>>();

        // Only active events with a non-empty path take part, and when both the stroke and the
        // event carry an edit sequence the event must be later: for a stroke at sequence 5, an
        // event at 5 is skipped and one at 6 applies. If either sequence is missing, the event
        // applies.
        var applicableEvents = activeEraseEvents
            .Where(eraseEvent => eraseEvent.IsActive && eraseEvent.Path.Count > 0)
            .Where(eraseEvent => !strokeEditSequence.HasValue ||
                                 !eraseEvent.EditSequence.HasValue ||
                                 strokeEditSequence.Value < eraseEvent.EditSequence.Value)
            .ToArray();

        if (applicableEvents.Length == 0)
        {
            // With nothing to apply, the caller's own list comes back as the single piece.
            return new[] { rawPoints };
        }

        // A single point has no segment to cut, so it is kept or dropped whole by the distance
        // test.
        if (rawPoints.Count == 1)
        {
            return IsPointErased(rawPoints[0], applicableEvents)
                ? Array.Empty<IReadOnlyList<InkPoint>>()
                : new[] { rawPoints };
        }

        var segments = new List<IReadOnlyList<InkPoint>>();
        List<InkPoint>? current = null;
        for (var index = 0; index < rawPoints.Count - 1; index++)
        {
            var start = rawPoints[index];
            var end = rawPoints[index + 1];
            // Intervals are in the segment's own parameter, 0 at start and 1 at end, already
            // merged and sorted. For [0.2, 0.4] and [0.7, 1.0] the loop keeps 0..0.2, ends the
            // piece, keeps 0.4..0.7 and ends it again, and the check after the loop adds nothing
            // because the cursor reached 1.
            var intervals = GetErasedIntervals(start, end, applicableEvents);
            var cursor = 0.0;
            foreach (var interval in intervals)
            {
                if (interval.Start > cursor + Epsilon)
                {
                    AppendVisibleInterval(segments, ref current, start, end, cursor, interval.Start);
                }

                if (interval.End > cursor + Epsilon)
                {
                    // An interval reaching past the cursor cuts the stroke, so the next visible
                    // part must start a new piece.
                    Flush(segments, ref current);
                }

                cursor = Math.Max(cursor, interval.End);
            }

            if (cursor < 1.0 - Epsilon)
            {
                AppendVisibleInterval(segments, ref current, start, end, cursor, 1.0);
            }
        }

        // Emits the piece still open after the last segment.
        Flush(segments, ref current);
        return segments;
    }

    /// <summary>
    /// Uses the same shapes as the segment tests: a point is erased when it is within the radius of
    /// any path point or any path side.
    /// </summary>
    private static bool IsPointErased(InkPoint point, IReadOnlyList<EraseEvent> eraseEvents)
    {
        foreach (var eraseEvent in eraseEvents)
        {
            for (var index = 0; index < eraseEvent.Path.Count; index++)
            {
                if (DistanceSquared(point, eraseEvent.Path[index]) <= eraseEvent.EraserRadius * eraseEvent.EraserRadius)
                {
                    return true;
                }

                if (index > 0 && DistanceSquaredToSegment(point, eraseEvent.Path[index - 1], eraseEvent.Path[index])
                    <= eraseEvent.EraserRadius * eraseEvent.EraserRadius)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Circles at every path point plus rectangles along every side together cover the whole swept
    /// eraser shape, rounded at its ends and corners.
    /// </summary>
    private static IReadOnlyList<Interval> GetErasedIntervals(
        InkPoint start, InkPoint end, IReadOnlyList<EraseEvent> eraseEvents)
    {
        var intervals = new List<Interval>();
        foreach (var eraseEvent in eraseEvents)
        {
            var radius = eraseEvent.EraserRadius;
            for (var index = 0; index < eraseEvent.Path.Count; index++)
            {
                AddCircleInterval(intervals, start, end, eraseEvent.Path[index], radius);
                if (index > 0)
                {
                    AddCapsuleMiddleInterval(
                        intervals, start, end, eraseEvent.Path[index - 1], eraseEvent.Path[index], radius);
                }
            }
        }

        return MergeIntervals(intervals);
    }

    private static void AddCircleInterval(
        List<Interval> intervals, InkPoint start, InkPoint end, InkPoint center, double radius)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        var a = dx * dx + dy * dy;
        double fx = start.X - center.X;
        double fy = start.Y - center.Y;
        var radiusSquared = radius * radius;

        // A zero-length segment is either wholly inside the circle or wholly outside it.
        if (a <= Epsilon)
        {
            if (fx * fx + fy * fy <= radiusSquared)
            {
                intervals.Add(new Interval(0.0, 1.0));
            }

            return;
        }

        // Solves |start + t*d - center|^2 = r^2 for t; the roots bound the part inside the circle,
        // and only the part of it that lies within 0..1 is kept.
        var b = 2.0 * (fx * dx + fy * dy);
        var c = fx * fx + fy * fy - radiusSquared;
        var discriminant = b * b - 4.0 * a * c;
        // A negative discriminant means the line never enters the circle.
        if (discriminant < 0.0) return;
        var root = Math.Sqrt(Math.Max(0.0, discriminant));
        AddClampedInterval(intervals, (-b - root) / (2.0 * a), (-b + root) / (2.0 * a));
    }

    /// <summary>
    /// Covers the flat middle of the capsule around one eraser side: positions whose projection
    /// falls within the side and whose perpendicular distance is at most the radius. The round ends
    /// are left to AddCircleInterval.
    /// </summary>
    private static void AddCapsuleMiddleInterval(
        List<Interval> intervals,
        InkPoint start,
        InkPoint end,
        InkPoint eraseStart,
        InkPoint eraseEnd,
        double radius)
    {
        double ex = eraseEnd.X - eraseStart.X;
        double ey = eraseEnd.Y - eraseStart.Y;
        var erasedLengthSquared = ex * ex + ey * ey;
        // A zero-length side has no middle; its circle alone covers it.
        if (erasedLengthSquared <= Epsilon) return;

        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // The projection onto the eraser side, as a fraction of its length, changes linearly with
        // t, so its 0..1 range maps to a single t range.
        var projectedStart = ((start.X - eraseStart.X) * ex + (start.Y - eraseStart.Y) * ey) / erasedLengthSquared;
        var projectedDelta = (dx * ex + dy * ey) / erasedLengthSquared;
        if (!TryGetLinearRange(projectedStart, projectedDelta, 0.0, 1.0, out var projectedFrom, out var projectedTo))
        {
            return;
        }

        // The cross product equals the perpendicular distance times the side length, so comparing
        // it with radius times length avoids a division.
        var crossStart = Cross(start.X - eraseStart.X, start.Y - eraseStart.Y, ex, ey);
        var crossDelta = Cross(dx, dy, ex, ey);
        var limit = radius * Math.Sqrt(erasedLengthSquared);
        if (!TryGetAbsoluteLinearRange(crossStart, crossDelta, limit, out var capsuleFrom, out var capsuleTo))
        {
            return;
        }

        // Both conditions must hold at once, so the two t ranges are intersected.
        var from = Math.Max(projectedFrom, capsuleFrom);
        var to = Math.Min(projectedTo, capsuleTo);
        if (from <= to + Epsilon)
        {
            AddClampedInterval(intervals, from, to);
        }
    }

    /// <summary>
    /// Finds the t in 0..1 for which start + delta*t lies within minimum..maximum: for start 2,
    /// delta -4 and bounds 0..1 that gives t from 0.25 to 0.5. A near-zero delta means the value
    /// never changes, so the answer is all of 0..1 or nothing.
    /// </summary>
    private static bool TryGetLinearRange(
        double start, double delta, double minimum, double maximum, out double rangeStart, out double rangeEnd)
    {
        if (Math.Abs(delta) <= Epsilon)
        {
            rangeStart = 0.0;
            rangeEnd = 1.0;
            return start >= minimum - Epsilon && start <= maximum + Epsilon;
        }

        var first = (minimum - start) / delta;
        var second = (maximum - start) / delta;
        rangeStart = Math.Max(0.0, Math.Min(first, second));
        rangeEnd = Math.Min(1.0, Math.Max(first, second));
        return rangeStart <= rangeEnd + Epsilon;
    }

    private static bool TryGetAbsoluteLinearRange(
        double start, double delta, double limit, out double rangeStart, out double rangeEnd)
    {
        return TryGetLinearRange(start, delta, -limit, limit, out rangeStart, out rangeEnd);
    }

    /// <summary>
    /// Sorts by start and folds each interval into the previous one when it overlaps or nearly
    /// touches: [0.1, 0.3], [0.25, 0.5], [0.7, 0.8] becomes [0.1, 0.5], [0.7, 0.8].
    /// </summary>
    private static IReadOnlyList<Interval> MergeIntervals(List<Interval> intervals)
    {
        if (intervals.Count == 0) return Array.Empty<Interval>();
        var merged = new List<Interval>();
        foreach (var interval in intervals.OrderBy(item => item.Start))
        {
            if (merged.Count == 0 || interval.Start > merged[merged.Count - 1].End + Epsilon)
            {
                merged.Add(interval);
            }
            else
            {
                var previous = merged[merged.Count - 1];
                merged[merged.Count - 1] = new Interval(previous.Start, Math.Max(previous.End, interval.End));
            }
        }

        return merged;
    }

    /// <summary>
    /// Adds the part of start..end that overlaps 0..1, as TryGetLinearRange does; a range wholly
    /// beyond either end of the segment adds nothing.
    /// </summary>
    private static void AddClampedInterval(List<Interval> intervals, double start, double end)
    {
        var from = Math.Max(0.0, Math.Min(start, end));
        var to = Math.Min(1.0, Math.Max(start, end));
        if (from <= to + Epsilon)
        {
            intervals.Add(new Interval(from, to));
        }
    }

    /// <summary>
    /// Continues the open piece when its last point equals the new start, which is how visible
    /// parts join across a shared stroke vertex; otherwise the open piece is emitted and a new one
    /// begins. An end point equal to the last point is not added again.
    /// </summary>
    private static void AppendVisibleInterval(
        List<IReadOnlyList<InkPoint>> segments,
        ref List<InkPoint>? current,
        InkPoint start,
        InkPoint end,
        double from,
        double to)
    {
        var startPoint = Interpolate(start, end, from);
        var endPoint = Interpolate(start, end, to);
        if (current is null)
        {
            current = new List<InkPoint> { startPoint };
        }
        else if (!SamePoint(current[current.Count - 1], startPoint))
        {
            Flush(segments, ref current);
            current = new List<InkPoint> { startPoint };
        }

        if (!SamePoint(current[current.Count - 1], endPoint))
        {
            current.Add(endPoint);
        }
    }

    /// <summary>
    /// Copies the open piece to an array and clears it, so the next visible part starts fresh.
    /// </summary>
    private static void Flush(List<IReadOnlyList<InkPoint>> segments, ref List<InkPoint>? current)
    {
        if (current is not null && current.Count > 0)
        {
            segments.Add(current.ToArray());
        }

        current = null;
    }

    /// <summary>
    /// Blends position, pressure and time linearly with progress clamped to 0..1; time is rounded
    /// to whole milliseconds.
    /// </summary>
    private static InkPoint Interpolate(InkPoint start, InkPoint end, double progress)
    {
        var p = Math.Max(0.0, Math.Min(1.0, progress));
        return new InkPoint(
            (float)(start.X + (end.X - start.X) * p),
            (float)(start.Y + (end.Y - start.Y) * p),
            (float)(start.Pressure + (end.Pressure - start.Pressure) * p),
            (uint)Math.Round(start.TimeMs + (end.TimeMs - start.TimeMs) * p));
    }

    private static bool SamePoint(InkPoint first, InkPoint second)
    {
        return Math.Abs(first.X - second.X) <= Epsilon && Math.Abs(first.Y - second.Y) <= Epsilon;
    }

    private static double DistanceSquared(InkPoint first, InkPoint second)
    {
        double dx = first.X - second.X;
        double dy = first.Y - second.Y;
        return dx * dx + dy * dy;
    }

    private static double DistanceSquaredToSegment(InkPoint point, InkPoint start, InkPoint end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A degenerate side is measured as a single point.
        if (lengthSquared <= Epsilon) return DistanceSquared(point, start);
        var p = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
        // Because Interpolate clamps the projection, this is the nearest point on the side itself,
        // not on its extended line.
        var projected = Interpolate(start, end, p);
        return DistanceSquared(point, projected);
    }

    private static double Cross(double firstX, double firstY, double secondX, double secondY)
    {
        return firstX * secondY - firstY * secondX;
    }

    /// <summary>
    /// A range of the segment parameter t, lying within 0..1.
    /// </summary>
    private readonly struct Interval
    {
        public Interval(double start, double end)
        {
            Start = start;
            End = end;
        }

        public double Start { get; }
        public double End { get; }
    }
}

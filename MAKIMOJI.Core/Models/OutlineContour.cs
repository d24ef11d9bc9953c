/*
 * Immutable outline geometry in which each contour keeps the point list it was given, with no copy
 * or checks.
 */
using System.Collections.Generic;

namespace MAKIMOJI.Core.Models;

public readonly struct OutlinePoint
{
    public OutlinePoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

public sealed class OutlineContour
{
    public OutlineContour(IReadOnlyList<OutlinePoint> points)
    {
        Points = points;
    }

    public IReadOnlyList<OutlinePoint> Points { get; }
}

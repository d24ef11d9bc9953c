/*
 * Checks stroke processing: how point erasers cut a stroke into visible runs, how the processed
 * glyph cache matches keys by codepoint, and the limits and settings the processor checks before
 * any work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Ink;
using MAKIMOJI.Ink.Processing;
using Xunit;

namespace MAKIMOJI.Tests;

public class PointEraseProcessorTests
{
    // Ten points 50 units apart, as mouse pixels 200..470 of an 800x600 canvas map them.
    private static readonly InkPoint[] Line = Enumerable.Range(0, 10)
        .Select(index => new InkPoint(166.7f + 50 * index, 500, 1, (uint)index)).ToArray();

    /// <summary>
    /// Builds a one-point eraser on the line's y at the given x, with radius 20 and an optional
    /// edit sequence.
    /// </summary>
    private static EraseEvent Eraser(float x, long? editSequence = null) => new EraseEvent
    {
        Codepoint = 0x3042, EraserRadius = 20, EditSequence = editSequence,
        Path = new[] { new InkPoint(x, 500, 1, 0) },
    };

    [Fact]
    public void OneErasedSpanGivesTwoRuns()
    {
        // The point at 316.7 lies 16.7 from 300, inside radius 20, and is dropped, while 266.7
        // lies 33.3 away and stays. Each run ends or starts at a cut point on the circle: 280 and
        // 320.
        var runs = PointEraseProcessor.ApplySegments(Line, new[] { Eraser(300) });
        Assert.Equal(2, runs.Count);
        Assert.Equal((166.7f, 280f), (runs[0][0].X, runs[0][runs[0].Count - 1].X));
        Assert.Equal((320f, 616.7f), (runs[1][0].X, runs[1][runs[1].Count - 1].X));
        // Apply returns the points as one list: 4 in the first run plus 7 in the second, so 11 =
        // 10 + 1.
        Assert.Equal(Line.Length + 1, PointEraseProcessor.Apply(Line, new[] { Eraser(300) }).Count);
    }

    [Fact]
    public void EarlierOrInactiveErasersLeaveTheStrokeWhole()
    {
        // An eraser with the stroke's own sequence 4 is skipped, while one with 5 cuts the stroke.
        // An inactive eraser is skipped too.
        Assert.Equal(new[] { Line }, PointEraseProcessor.ApplySegments(Line, new[] { Eraser(300, 4) }, 4));
        var inactive = Eraser(300);
        inactive.IsActive = false;
        Assert.Equal(new[] { Line }, PointEraseProcessor.ApplySegments(Line, new[] { inactive }));
        Assert.Equal(2, PointEraseProcessor.ApplySegments(Line, new[] { Eraser(300, 5) }, 4).Count);
    }

    [Fact]
    public void ALoneErasedPointDisappears()
    {
        // A lone point 5 from the eraser leaves no run, and at 95 away it stays as one run.
        var dot = new[] { new InkPoint(305, 500, 1, 0) };
        Assert.Empty(PointEraseProcessor.ApplySegments(dot, new[] { Eraser(300) }));
        Assert.Single(PointEraseProcessor.ApplySegments(dot, new[] { Eraser(400) }));
    }
}

public class ProcessedGlyphCacheTests
{
    [Fact]
    public void AHitSkipsTheFactoryAndInvalidationMatchesTheWholeCodepoint()
    {
        var cache = new ProcessedGlyphCache();
        var glyph = new ProcessedGlyph(12354, new List<OutlineContour>());
        cache.GetOrAdd("12354:35", () => glyph);
        cache.GetOrAdd("123540:35", () => glyph);
        Assert.Same(glyph, cache.GetOrAdd("12354:35", () => throw new InvalidOperationException("factory called")));

        // Only "12354:35" is removed. The codepoint is matched as a whole, not as a text prefix,
        // so "123540:35" survives.
        cache.InvalidateCodepoint(12354);
        Assert.Equal(1, cache.Count);
        Assert.Same(glyph, cache.GetOrAdd("123540:35", () => throw new InvalidOperationException("factory called")));
    }
}

public class InkProcessorTests
{
    /// <summary>
    /// x = 100 + index % 500 keeps every point within 100..599, however many points are asked for.
    /// </summary>
    private static InkStroke Stroke(int codepoint, int points, bool active = true) => new InkStroke
    {
        Codepoint = codepoint, IsActive = active, BaseWidth = 26f, DeviceKind = InkDeviceKind.Mouse,
        OriginalPoints = Enumerable.Range(0, points).Select(index => new InkPoint(100 + index % 500, 500, 1, 0)).ToArray(),
    };

    [Fact]
    public void NoActiveStrokeGivesNoContours()
    {
        var strokes = new[] { Stroke(0x3042, 5, active: false), Stroke(0x3044, 5) };
        var glyph = InkProcessor.Process(0x3042, strokes, Array.Empty<EraseEvent>(), new InkProcessingSettings());
        Assert.Equal(0x3042, glyph.Codepoint);
        Assert.Empty(glyph.Contours);
    }

    [Fact]
    public void LimitsAndSettingsAreChecked()
    {
        var settings = new InkProcessingSettings();
        // Each of these is refused even when there is nothing else to process: 2049 erase events,
        // two strokes of 100000 and 100001 points, and a CorrectionStrength of 101.
        var erasers = Enumerable.Range(0, 2049).Select(_ => new EraseEvent()).ToArray();
        Assert.Throws<InkProcessingLimitException>(() => InkProcessor.Process(0x3042, new InkStroke[0], erasers, settings));
        var many = new[] { Stroke(0x3042, 100000), Stroke(0x3042, 100001) };
        Assert.Throws<InkProcessingLimitException>(() => InkProcessor.Process(0x3042, many, Array.Empty<EraseEvent>(), settings));
        settings.CorrectionStrength = 101;
        Assert.Throws<ArgumentOutOfRangeException>(() => InkProcessor.Process(0x3042, new InkStroke[0], Array.Empty<EraseEvent>(), settings));
    }
}

/*
 * Checks the input side of drawing: how canvas pixels map to ink units, how a capture buffer sets
 * pressure and times and refuses misuse, and how stylus pressure scales brush width.
 */
using System;
using System.Windows;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Ink;
using Xunit;

namespace MAKIMOJI.Tests;

public class CanvasTransformTests
{
    [Fact]
    public void MouseInputMapsOntoTheCentredSquare()
    {
        var transform = CanvasTransform.Create(800, 600);
        // The square takes the shorter side, 600, and is centred, so origin x = (800 - 600) / 2 =
        // 100. The centre pixel (400, 300) then maps to ((400 - 100) / 0.6, 300 / 0.6) = (500,
        // 500), with pressure 1 and time 7 kept.
        Assert.Equal((0.6, 100d, 0d), (transform.Scale, transform.OriginX, transform.OriginY));
        var point = WpfInputNormalizer.FromMouse(new Point(400, 300), transform, 7);
        Assert.Equal(new InkPoint(500, 500, 1, 7), point);
    }

    [Fact]
    public void ZeroOrNaNSizesAreRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CanvasTransform.Create(0, 600));
        Assert.Throws<ArgumentOutOfRangeException>(() => CanvasTransform.Create(800, double.NaN));
    }
}

public class StrokeCaptureBufferTests
{
    private static InkStroke Capture(InkDeviceKind kind, bool pressureEnabled, bool pressureSupported, params InkPoint[] points)
    {
        var buffer = new StrokeCaptureBuffer();
        buffer.Begin(0x3042, kind, 26f, pressureEnabled, pressureSupported);
        foreach (var point in points) buffer.AddPoint(point);
        return buffer.Complete();
    }

    [Fact]
    public void CaptureSetsPressureAndOrdersTimes()
    {
        // Mouse pressure 0.2 becomes 1, and the second time, 5, is raised to 10 so times never go
        // back. A mouse stroke has no pressure even when pressure is enabled and supported.
        var mouse = Capture(InkDeviceKind.Mouse, true, true, new InkPoint(1, 1, 0.2f, 10), new InkPoint(2, 2, 0.2f, 5));
        Assert.Equal(new[] { new InkPoint(1, 1, 1, 10), new InkPoint(2, 2, 1, 10) }, mouse.OriginalPoints);
        Assert.False(mouse.HasPressure);

        // A stylus without pressure support gets a fixed 0.5. With pressure disabled in the
        // project, HasPressure is false too.
        var unsupported = Capture(InkDeviceKind.Stylus, true, false, new InkPoint(1, 1, 0.9f, 0));
        Assert.Equal(0.5f, unsupported.OriginalPoints[0].Pressure);
        Assert.False(unsupported.HasPressure);
        Assert.False(Capture(InkDeviceKind.Stylus, false, true, new InkPoint(1, 1, 0.9f, 0)).HasPressure);

        var pen = Capture(InkDeviceKind.Stylus, true, true, new InkPoint(1, 1, 0.9f, 0));
        Assert.True(pen.HasPressure);
        Assert.Equal(0.9f, pen.OriginalPoints[0].Pressure);
    }

    [Fact]
    public void MisuseIsRefused()
    {
        var buffer = new StrokeCaptureBuffer();
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Begin(0x3042, InkDeviceKind.Mouse, 7.9f, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Begin(0x3042, InkDeviceKind.Mouse, 60.1f, true));
        Assert.Throws<InvalidOperationException>(() => buffer.AddPoint(new InkPoint(1, 1, 1, 0)));
        buffer.Begin(0x3042, InkDeviceKind.Mouse, 26f, true);
        Assert.Throws<InvalidOperationException>(() => buffer.Complete());
    }
}

public class StrokeWidthCalculatorTests
{
    [Fact]
    public void PressureScalesOnlyStylusWidth()
    {
        // Full pressure gives 1.25 times the base, 25, and zero pressure gives 0.45 times, 9.
        // Mouse input or unsupported pressure keeps the base of 20.
        Assert.Equal(20d, StrokeWidthCalculator.Calculate(20f, InkDeviceKind.Mouse, true, 0f, true));
        Assert.Equal(20d, StrokeWidthCalculator.Calculate(20f, InkDeviceKind.Stylus, true, 0f, false));
        Assert.Equal(25d, StrokeWidthCalculator.Calculate(20f, InkDeviceKind.Stylus, true, 1f, true), 6);
        Assert.Equal(9d, StrokeWidthCalculator.Calculate(20f, InkDeviceKind.Stylus, true, 0f, true), 6);
    }
}

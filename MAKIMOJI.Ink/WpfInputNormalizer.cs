/*
 * Converts WPF mouse and stylus positions into logical-canvas InkPoints through a CanvasTransform,
 * stamping them with the given time; mouse points always get pressure 1.
 */
using System;
using System.Windows.Input;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Ink;

public static class WpfInputNormalizer
{
    public static InkPoint FromMouse(
        System.Windows.Point pixelPosition,
        CanvasTransform transform,
        uint timeMs)
    {
        var logical = transform.PixelToLogical(pixelPosition);
        return new InkPoint((float)logical.X, (float)logical.Y, 1f, timeMs);
    }

    public static InkPoint FromStylus(
        StylusPoint stylusPoint,
        CanvasTransform transform,
        uint timeMs,
        bool pressureEnabled,
        bool pressureSupported)
    {
        var logical = transform.PixelToLogical(new System.Windows.Point(stylusPoint.X, stylusPoint.Y));
        // Pressure falls back to 0.5 when disabled, unsupported or non-finite, and is then clamped
        // to 0..1, as StrokeCaptureBuffer also does for stylus points.
        var pressure = pressureEnabled && pressureSupported ? stylusPoint.PressureFactor : 0.5f;
        if (float.IsNaN(pressure) || float.IsInfinity(pressure))
        {
            pressure = 0.5f;
        }

        pressure = Math.Max(0f, Math.Min(1f, pressure));
        return new InkPoint((float)logical.X, (float)logical.Y, pressure, timeMs);
    }
}

/*
 * Collects the points of a single stroke for one codepoint and turns them into an InkStroke. Begin
 * resets the buffer and fixes the device, width and pressure settings, and AddPoint then appends
 * normalized points while the buffer is active. Complete hands back an array copy of the points
 * and deactivates the buffer, while Cancel discards them. Calling AddPoint or Complete outside
 * that window throws, and Begin may be called again at any time to restart.
 */
using System;
using System.Collections.Generic;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Ink;

public sealed class StrokeCaptureBuffer
{
    private readonly List<InkPoint> _points = new();
    private int _codepoint;
    private InkDeviceKind _deviceKind;
    private float _baseWidth;
    private bool _hasPressure;
    private uint _lastTimeMs;
    private bool _isActive;

    public bool IsActive => _isActive;
    /// <summary>
    /// Lets a caller stop feeding points before AddPoint would throw at the per-blob maximum.
    /// </summary>
    public bool IsAtPointLimit => _isActive && _points.Count >= ProjectFormat.MaximumPointsPerBlob;

    public void Begin(
        int codepoint,
        InkDeviceKind deviceKind,
        float baseWidth,
        bool pressureEnabled,
        bool pressureSupported = true)
    {
        if (baseWidth < InkDefaults.MinimumBrushWidth || baseWidth > InkDefaults.MaximumBrushWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(baseWidth), "Brush width must be within 8..60.");
        }

        _points.Clear();
        _codepoint = codepoint;
        _deviceKind = deviceKind;
        _baseWidth = baseWidth;
        // Pressure counts only for a stylus, and only when the caller both enables it and reports
        // it as supported.
        _hasPressure = deviceKind == InkDeviceKind.Stylus && pressureEnabled && pressureSupported;
        _lastTimeMs = 0;
        _isActive = true;
    }

    public void AddPoint(InkPoint point)
    {
        if (!_isActive)
        {
            throw new InvalidOperationException("A stroke has not been started.");
        }

        if (_points.Count >= ProjectFormat.MaximumPointsPerBlob)
        {
            throw new InvalidOperationException("The stroke reached the maximum point count.");
        }

        if (float.IsNaN(point.X) || float.IsInfinity(point.X) ||
            float.IsNaN(point.Y) || float.IsInfinity(point.Y))
        {
            throw new ArgumentOutOfRangeException(nameof(point), "Stroke coordinates must be finite.");
        }

        // Mouse points always get pressure 1, and points without recorded pressure or with a
        // non-finite reading get 0.5. The result is then clamped, so a reading of 1.3 is stored as
        // 1.
        var pressure = _deviceKind == InkDeviceKind.Mouse
            ? 1f
            : (!_hasPressure ? 0.5f : (float.IsNaN(point.Pressure) || float.IsInfinity(point.Pressure) ? 0.5f : point.Pressure));
        pressure = Math.Max(0f, Math.Min(1f, pressure));
        // Timestamps never go backward: after a point at 120 ms, a point stamped 100 ms is stored
        // as 120 ms. The reset to 0 in Begin lets a new stroke start from any time.
        var timeMs = Math.Max(_lastTimeMs, point.TimeMs);
        _points.Add(new InkPoint(point.X, point.Y, pressure, timeMs));
        _lastTimeMs = timeMs;
    }

    public InkStroke Complete()
    {
        if (!_isActive)
        {
            throw new InvalidOperationException("A stroke has not been started.");
        }

        // An empty stroke throws here but leaves the buffer active, so the caller can still add
        // points or Cancel.
        if (_points.Count == 0)
        {
            throw new InvalidOperationException("A stroke must contain at least one point.");
        }

        _isActive = false;
        return new InkStroke
        {
            Codepoint = _codepoint,
            DeviceKind = _deviceKind,
            BaseWidth = _baseWidth,
            HasPressure = _hasPressure,
            OriginalPoints = _points.ToArray(),
        };
    }

    public void Cancel()
    {
        _points.Clear();
        _isActive = false;
    }
}

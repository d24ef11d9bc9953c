/*
 * Plain data record of one captured stroke on a glyph: its raw points, device kind, base width,
 * whether pressure was sampled, and an active flag that starts true.
 */
using System.Collections.Generic;

namespace MAKIMOJI.Core.Models;

/// <summary>Raw pen/mouse capture item.</summary>
public sealed class InkStroke
{
    public long Id { get; set; }
    public int Codepoint { get; set; }
    public int StrokeIndex { get; set; }
    public IReadOnlyList<InkPoint> OriginalPoints { get; set; } = new List<InkPoint>();
    public InkDeviceKind DeviceKind { get; set; }
    public float BaseWidth { get; set; }
    public bool HasPressure { get; set; }
    public bool IsActive { get; set; } = true;
    public long? EditSequence { get; set; }
}

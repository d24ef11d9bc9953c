/*
 * Plain data record of one eraser pass on a glyph: the eraser's sampled path and radius, an index,
 * and an active flag that starts true.
 */
using System.Collections.Generic;

namespace MAKIMOJI.Core.Models;

/// <summary>Persisted eraser operation.</summary>
public sealed class EraseEvent
{
    public long Id { get; set; }
    public int Codepoint { get; set; }
    public int EventIndex { get; set; }
    public IReadOnlyList<InkPoint> Path { get; set; } = new List<InkPoint>();
    public float EraserRadius { get; set; }
    public bool IsActive { get; set; } = true;
    public long? EditSequence { get; set; }
}

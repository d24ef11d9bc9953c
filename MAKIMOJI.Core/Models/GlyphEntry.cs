/*
 * Mutable per-codepoint record: status starts as Missing and the manual transform as scale 1.0
 * with no offset, while the correction override and both timestamps stay null until set.
 */
using System;

namespace MAKIMOJI.Core.Models;

/// <summary>Current authored state for one supported codepoint.</summary>
public sealed class GlyphEntry
{
    public int Codepoint { get; set; }
    public GlyphStatus Status { get; set; } = GlyphStatus.Missing;
    public int? CorrectionOverride { get; set; }
    public double ManualScale { get; set; } = 1.0;
    public double ManualTranslateX { get; set; }
    public double ManualTranslateY { get; set; }
    public DateTime? CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}

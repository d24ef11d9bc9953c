/*
 * Carries a codepoint together with its outline contours as a read-only result, and defines
 * InkProcessingLimitException, an InvalidOperationException subtype that carries only a message.
 */
using System;
using System.Collections.Generic;

namespace MAKIMOJI.Ink.Processing;

public sealed class ProcessedGlyph
{
    public ProcessedGlyph(int codepoint, IReadOnlyList<Core.Models.OutlineContour> contours)
    {
        Codepoint = codepoint;
        Contours = contours;
    }

    public int Codepoint { get; }
    public IReadOnlyList<Core.Models.OutlineContour> Contours { get; }
}

public sealed class InkProcessingLimitException : InvalidOperationException
{
    public InkProcessingLimitException(string message) : base(message)
    {
    }
}

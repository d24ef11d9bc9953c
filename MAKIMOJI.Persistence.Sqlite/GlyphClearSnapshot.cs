/*
 * Carries the record of one glyph clear: the codepoint, the status it had before the clear, and
 * the ids of the strokes and erase events still active at that moment. The lists are kept as
 * passed, with no copy made.
 */
using System.Collections.Generic;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Persistence.Sqlite
{
    /// <summary>
    /// What ClearGlyph deactivated, so that RestoreClearedGlyph can undo exactly that clear.
    /// </summary>
    public sealed class GlyphClearSnapshot
    {
        public GlyphClearSnapshot(
            int codepoint,
            GlyphStatus previousStatus,
            IReadOnlyList<long> activeStrokeIds,
            IReadOnlyList<long> activeEraseIds)
        {
            Codepoint = codepoint;
            PreviousStatus = previousStatus;
            ActiveStrokeIds = activeStrokeIds;
            ActiveEraseIds = activeEraseIds;
        }

        public int Codepoint { get; }
        public GlyphStatus PreviousStatus { get; }
        public IReadOnlyList<long> ActiveStrokeIds { get; }
        public IReadOnlyList<long> ActiveEraseIds { get; }
    }
}

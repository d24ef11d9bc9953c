/*
 * Memoizes processed glyphs under caller-built string keys compared ordinally, so each glyph is
 * built at most once until its entry is removed or the cache is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Ink.Processing;

public sealed class ProcessedGlyphCache
{
    private readonly Dictionary<string, ProcessedGlyph> _entries = new(StringComparer.Ordinal);

    public int Count => _entries.Count;

    /// <summary>
    /// If the factory throws, nothing is stored and the next call runs it again.
    /// </summary>
    public ProcessedGlyph GetOrAdd(string key, Func<ProcessedGlyph> factory)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A cache key is required.", nameof(key));
        if (factory is null) throw new ArgumentNullException(nameof(factory));
        if (_entries.TryGetValue(key, out ProcessedGlyph? existing)) return existing;
        ProcessedGlyph result = factory();
        _entries[key] = result;
        return result;
    }

    /// <summary>
    /// Removes keys that begin with the codepoint and a colon, and the colon stops 12 from matching
    /// keys for 123. The keys are copied first because the dictionary can't be changed while it is
    /// being enumerated.
    /// </summary>
    public void InvalidateCodepoint(int codepoint)
    {
        string prefix = $"{codepoint.ToString(CultureInfo.InvariantCulture)}:";
        foreach (string key in _entries.Keys.ToList())
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal)) _entries.Remove(key);
        }
    }

    public void Clear() => _entries.Clear();
}

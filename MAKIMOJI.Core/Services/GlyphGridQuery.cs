/*
 * Narrows a charset's codepoint order to the codepoints a grid should show, keeping that order.
 * ParseSearch turns the search text into a set of codepoints. Filter keeps a codepoint only if it
 * is in that set, when the set is non-empty, and has the requested status, when one is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Core.Services;

public static class GlyphGridQuery
{
    public static IReadOnlyList<int> Filter(
        IReadOnlyList<int> charsetOrder,
        IReadOnlyDictionary<int, GlyphStatus> statuses,
        string? search,
        GlyphStatus? statusFilter)
    {
        if (charsetOrder is null) throw new ArgumentNullException(nameof(charsetOrder));
        if (statuses is null) throw new ArgumentNullException(nameof(statuses));

        var searchedCodepoints = ParseSearch(search);
        var filtered = new List<int>();
        foreach (var codepoint in charsetOrder)
        {
            if (searchedCodepoints.Count > 0 && !searchedCodepoints.Contains(codepoint))
            {
                continue;
            }
            // With a status filter, a codepoint missing from statuses is dropped.
            if (statusFilter is not null && (!statuses.TryGetValue(codepoint, out var status)
                || status != statusFilter.Value))
            {
                continue;
            }
            filtered.Add(codepoint);
        }
        return filtered;
    }

    public static HashSet<int> ParseSearch(string? search)
    {
        var codepoints = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(search)) return codepoints;

        string value = search ?? string.Empty;
        for (int index = 0; index < value.Length; index++)
        {
            if (char.IsWhiteSpace(value[index])) continue;
            // Only an uppercase "U+" followed by exactly four hex digits is read as a code, so
            // "U+1F600" yields 0x1F60 and then the literal '0'; anything else is taken character
            // by character.
            if (value[index] == 'U'
                && index + 5 < value.Length
                && value[index + 1] == '+'
                && int.TryParse(value.Substring(index + 2, 4),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex))
            {
                codepoints.Add(hex);
                index += 5;
                continue;
            }
            int codepoint = char.IsSurrogatePair(value[index],
                    index + 1 < value.Length ? value[index + 1] : '\0')
                ? char.ConvertToUtf32(value, index) : value[index];
            codepoints.Add(codepoint);
            // A surrogate pair counts as one codepoint, so its low half is skipped.
            if (codepoint > 0xFFFF) index++;
        }
        return codepoints;
    }
}

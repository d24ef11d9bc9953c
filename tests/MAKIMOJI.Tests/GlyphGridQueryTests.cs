/*
 * Checks grid filtering by search text and status over a fixed charset order.
 */
using System.Collections.Generic;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Core.Services;
using Xunit;

namespace MAKIMOJI.Tests;

public class GlyphGridQueryTests
{
    private static readonly int[] Order = { 0x3042, 0x41, 0x4E9C, 0x20B9F, 0x3044 };

    [Fact]
    public void SearchSelectsCodepointsInCharsetOrder()
    {
        // The text mixes a literal supplementary character, U+ notation and a kana, yet the
        // results follow Order. A null status filter keeps every match.
        var result = GlyphGridQuery.Filter(Order, new Dictionary<int, GlyphStatus>(), "\U00020B9F U+4E9C あ", null);
        Assert.Equal(new[] { 0x3042, 0x4E9C, 0x20B9F }, result);
    }

    [Fact]
    public void StatusFilterDropsCodepointsWithoutStatus()
    {
        var statuses = new Dictionary<int, GlyphStatus>
        {
            [0x3042] = GlyphStatus.Completed,
            [0x41] = GlyphStatus.Missing,
        };
        // Empty or null text matches everything, and codepoints without a status entry are
        // dropped.
        var result = GlyphGridQuery.Filter(Order, statuses, "", GlyphStatus.Completed);
        Assert.Equal(new[] { 0x3042 }, result);
        Assert.Equal(new[] { 0x41 }, GlyphGridQuery.Filter(Order, statuses, null, GlyphStatus.Missing));
    }
}

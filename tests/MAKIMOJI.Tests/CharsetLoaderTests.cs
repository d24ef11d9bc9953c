/*
 * Checks the built-in charsets. Version 1 is 271 distinct characters starting at U+3041, the
 * default version 2 keeps them as its prefix and appends 2965 distinct kanji, and other versions
 * are refused.
 */
using System.IO;
using System.Linq;
using MAKIMOJI.Core.Services;
using Xunit;

namespace MAKIMOJI.Tests;

public class CharsetLoaderTests
{
    [Fact]
    public void Version1HoldsTheManualSet()
    {
        var charset = CharsetLoader.Load(1);
        Assert.Equal(271, charset.ManualOrder.Distinct().Count());
        Assert.Equal(271, charset.ManualCharacterCount);
        Assert.Equal("U+3041", charset.ManualOrder[0]);
    }

    [Fact]
    public void Version2AppendsJisLevel1AfterVersion1()
    {
        var manual = CharsetLoader.Load(1).ManualOrder;
        var charset = CharsetLoader.LoadDefault();
        Assert.Equal(2, charset.CharsetVersion);
        Assert.Equal(manual, charset.ManualOrder.Take(271));
        var kanji = charset.ManualOrder.Skip(271).ToList();
        // 271 + 2965 = 3236, the glyph count a new project starts with.
        Assert.Equal(2965, kanji.Distinct().Count());
        Assert.Equal("U+4E9C", kanji[0]);
        Assert.Equal("U+8155", kanji[kanji.Count - 1]);
    }

    [Fact]
    public void OtherVersionsAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => CharsetLoader.Load(3));
    }
}

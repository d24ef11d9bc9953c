/*
 * Checks preview text validation: empty text and whole surrogate pairs pass, while a lone high or
 * low surrogate fails, and so does a 4097-unit string.
 */
using MAKIMOJI.Core.Models;
using Xunit;

namespace MAKIMOJI.Tests;

public class ProjectFormatTests
{
    [Fact]
    public void PreviewTextRejectsUnpairedSurrogatesAndTooManyUnits()
    {
        Assert.True(ProjectFormat.IsValidPreviewText(""));
        Assert.True(ProjectFormat.IsValidPreviewText("あ\U00020B9F"));
        Assert.False(ProjectFormat.IsValidPreviewText("a\uD842"));
        Assert.False(ProjectFormat.IsValidPreviewText("\uDF9Fa"));
        Assert.False(ProjectFormat.IsValidPreviewText(new string('a', 4097)));
    }
}

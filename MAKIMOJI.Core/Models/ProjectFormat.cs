/*
 * Enums for glyph status and input device, plus the fixed constants of the version-1 project
 * format: sizes, brush width bounds, and the point, stroke and text limits used across the core.
 */
namespace MAKIMOJI.Core.Models;

public enum GlyphStatus
{
    Missing = 0,
    Completed = 1,
    Review = 2
}

public enum InkDeviceKind
{
    Mouse = 0,
    Stylus = 1
}

/// <summary>Immutable constants that define the version-1 .mkmj contract.</summary>
public static class ProjectFormat
{
    public const int CurrentVersion = 1;
    public const int CurrentCharsetVersion = 2;
    public const int CanvasLogicalSize = 1000;
    public const int FontUnitsPerEm = 2048;
    public const string ProjectExtension = ".mkmj";
    public const string AppVersion = "1.0.0";

    public const float MinimumBrushWidth = 8f;
    public const float MaximumBrushWidth = 60f;
    public const float DefaultBrushWidth = 26f;

    public const int MaximumPointsPerBlob = 100000;
    public const int MaximumTotalPointsPerProject = 2000000;
    public const int MaximumStrokesPerGlyph = 2048;
    public const int MaximumEraseEventsPerGlyph = 2048;
    public const int MaximumPreviewTextLength = 4096;
    public const int MaximumProcessingInputPointsPerGlyph = 200000;
    public const int MaximumDerivedContoursPerGlyph = 4096;
    public const int MaximumDerivedPointsPerGlyph = 250000;


    /// <summary>
    /// Accepts only text of at most 4096 UTF-16 units in which every high surrogate is followed by
    /// a low one and no low surrogate stands alone. Null fails and empty passes. Example: a high
    /// unit followed by a low unit passes, while a lone low unit or a high unit at the end fails.
    /// </summary>
    public static bool IsValidPreviewText(string? text)
    {
        if (text is null || text.Length > MaximumPreviewTextLength) return false;
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (char.IsHighSurrogate(ch))
            {
                if (index + 1 >= text.Length || !char.IsLowSurrogate(text[index + 1])) return false;
                index++;
            }
            else if (char.IsLowSurrogate(ch)) return false;
        }
        return true;
    }
}

/*
 * Data classes that JavaScriptSerializer fills from the bundled character-set JSON in
 * CharsetLoader. A CharsetDefinition lists codepoints in ManualOrder and characters in Groups. A
 * version-2 overlay supplies AdditionalGroups, which the loader expands into new Groups entries
 * and extra ManualOrder codepoints on top of version 1.
 */
using System.Collections.Generic;

namespace MAKIMOJI.Core.Models;

public sealed class CharsetDefinition
{
    public int FormatVersion { get; set; }
    public int CharsetVersion { get; set; }
    public int BaseCharsetVersion { get; set; }
    /// <summary>
    /// Must be positive and, once loading ends, must equal ManualOrder.Count.
    /// </summary>
    public int ManualCharacterCount { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Holds codepoint strings, compared for duplicates ignoring case; the loader appends entries
    /// in the form "U+4E00".
    /// </summary>
    public List<string> ManualOrder { get; set; } = new List<string>();
    public List<CharsetGroup> Groups { get; set; } = new List<CharsetGroup>();
    public List<CharsetGroup> AdditionalGroups { get; set; } = new List<CharsetGroup>();
    public List<AutomaticGlyphDefinition> AutomaticGlyphs { get; set; }
        = new List<AutomaticGlyphDefinition>();
    public List<DerivedGlyphMapping> DerivedMappings { get; set; }
        = new List<DerivedGlyphMapping>();
}

public sealed class CharsetGroup
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// When this is non-blank, these characters form the group and the EUC-JP row range is ignored.
    /// </summary>
    public string CharactersText { get; set; } = string.Empty;
    /// <summary>
    /// Rows must satisfy 1 &lt;= start &lt;= end &lt;= 94, and all 94 cells of each row are tried.
    /// </summary>
    public int EucJpRowStart { get; set; }
    public int EucJpRowEnd { get; set; }
    public List<CharacterDefinition> Characters { get; set; } = new List<CharacterDefinition>();
}

public sealed class CharacterDefinition
{
    public string Codepoint { get; set; } = string.Empty;
    public string Char { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

public sealed class AutomaticGlyphDefinition
{
    public string Codepoint { get; set; } = string.Empty;
    public string Char { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Rule { get; set; } = string.Empty;
}

public sealed class DerivedGlyphMapping
{
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string FromChar { get; set; } = string.Empty;
    public string ToChar { get; set; } = string.Empty;
    public string Rule { get; set; } = string.Empty;
}

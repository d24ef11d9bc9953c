/*
 * Builds the character set from JSON resources embedded in this assembly. Version 1 is read and
 * validated as is. Version 2 reads version 1 again, expands each overlay group into characters,
 * appends them to Groups and ManualOrder, takes the overlay's name and count, and validates the
 * merged result. Each load deserializes afresh, so callers get their own instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Core.Services;

public static class CharsetLoader
{
    private const string V1ResourceName = "MAKIMOJI.Core.Resources.charset-v1.json";
    private const string V2ResourceName = "MAKIMOJI.Core.Resources.charset-v2.json";
    private const string JisLevel1Label = "JIS X 0208 第一水準";

    public static CharsetDefinition LoadDefault() => Load(ProjectFormat.CurrentCharsetVersion);
    /// <summary>
    /// Only versions 1 and 2 load, matching IsSupportedVersion; any other value throws
    /// InvalidDataException.
    /// </summary>
    public static CharsetDefinition Load(int charsetVersion)
        => charsetVersion == 1 ? LoadResource(V1ResourceName, 1)
            : charsetVersion == 2 ? LoadV2()
            : throw new InvalidDataException("Unsupported MAKIMOJI character set version.");
    public static bool IsSupportedVersion(int charsetVersion) => charsetVersion is 1 or 2;

    private static CharsetDefinition LoadV2()
    {
        // This is a fresh version-1 instance, so the appends below change nothing another caller
        // holds.
        var manual = Load(1);
        var overlay = LoadResource(V2ResourceName, 2);
        if (overlay.BaseCharsetVersion != 1 || overlay.AdditionalGroups.Count == 0)
        {
            throw new InvalidDataException("The bundled v2 character set overlay is invalid.");
        }
        foreach (var group in overlay.AdditionalGroups)
        {
            // Non-blank CharactersText takes precedence; only a blank value falls back to decoding
            // the EUC-JP row range.
            var characters = group.CharactersText;
            if (string.IsNullOrWhiteSpace(characters))
            {
                characters = DecodeEucJpRows(group);
            }
            if (string.IsNullOrWhiteSpace(characters))
            {
                throw new InvalidDataException("The bundled v2 character set group is empty.");
            }
            var expanded = new CharsetGroup
            {
                Id = group.Id, Label = group.Label, Source = group.Source,
                Characters = new List<CharacterDefinition>()
            };
            // Each UTF-16 char becomes one entry whose codepoint has at least four uppercase hex
            // digits: the value 0x4E00 gives "U+4E00".
            foreach (var ch in characters)
            {
                int value = ch;
                expanded.Characters.Add(new CharacterDefinition
                {
                    Codepoint = "U+" + value.ToString("X4", System.Globalization.CultureInfo.InvariantCulture),
                    Char = ch.ToString(),
                    Name = JisLevel1Label,
                    Source = JisLevel1Label
                });
                // Appending in group order puts the overlay characters after the version-1 order.
                manual.ManualOrder.Add(expanded.Characters[expanded.Characters.Count - 1].Codepoint);
            }
            manual.Groups.Add(expanded);
        }
        // Name and count come from the overlay, which must count the whole merged order: N
        // version-1 entries plus M added characters need a ManualCharacterCount of N + M.
        manual.CharsetVersion = 2;
        manual.Name = overlay.Name;
        manual.ManualCharacterCount = overlay.ManualCharacterCount;
        if (manual.ManualOrder.Count != manual.ManualCharacterCount)
        {
            throw new InvalidDataException(
                "The v2 character set manual count does not match its order.");
        }
        // The merged set keeps version 1's base version and additional groups, so the overlay
        // check is skipped. The duplicate scan still runs over the combined order and catches any
        // added character already in version 1.
        Validate(manual, 2, requireOverlayMetadata: false);
        return manual;
    }

    private static string DecodeEucJpRows(CharsetGroup group)
    {
        // Rows must satisfy 1 <= start <= end <= 94.
        if (group.EucJpRowStart < 1 || group.EucJpRowStart > group.EucJpRowEnd
            || group.EucJpRowEnd > 94)
        {
            throw new InvalidDataException("The bundled v2 JIS row range is invalid.");
        }
        Encoding eucJp;
        try
        {
            // Code page 51932 with exception fallbacks makes an unmapped byte pair throw instead
            // of decoding to a substitute character.
            eucJp = Encoding.GetEncoding(51932, new EncoderExceptionFallback(),
                new DecoderExceptionFallback());
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException(
                "The EUC-JP decoder required by the bundled v2 character set is unavailable.",
                exception);
        }
        var characters = new StringBuilder();
        for (var row = group.EucJpRowStart; row <= group.EucJpRowEnd; row++)
        for (var cell = 1; cell <= 94; cell++)
        {
            try
            {
                // Row and cell each add 0xA0 to form the two-byte code, so row 16, cell 1 becomes
                // 0xB0 0xA1; only results of exactly one char are kept.
                var decoded = eucJp.GetString(new[] { (byte)(0xA0 + row), (byte)(0xA0 + cell) });
                if (decoded.Length == 1) characters.Append(decoded[0]);
            }
            catch (DecoderFallbackException)
            {
                // JIS X 0208 contains holes in the 1..94 square and must not be guessed.
            }
        }
        return characters.ToString();
    }

    private static CharsetDefinition LoadResource(string resourceName, int expectedCharsetVersion)
    {
        var assembly = typeof(CharsetLoader).Assembly;
        using (var stream = assembly.GetManifestResourceStream(resourceName))
        {
            // A missing resource throws InvalidOperationException, unlike the InvalidDataException
            // used for bad content.
            if (stream is null)
            {
                throw new InvalidOperationException(
                    "The bundled MAKIMOJI character set resource is missing.");
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string json = reader.ReadToEnd();
                var serializer = new JavaScriptSerializer();
                var definition = serializer.Deserialize<CharsetDefinition>(json);
                if (definition is null)
                {
                    throw new InvalidDataException("The bundled MAKIMOJI character set is empty.");
                }
                Validate(definition, expectedCharsetVersion);
                return definition;
            }
        }
    }

    private static void Validate(CharsetDefinition definition,
        int expectedCharsetVersion,
        bool requireOverlayMetadata = true)
    {
        if (definition.FormatVersion != 1 || definition.CharsetVersion != expectedCharsetVersion)
        {
            throw new InvalidDataException("Unsupported MAKIMOJI character set version.");
        }
        // The count must be positive. Only version 1 must match its order here, because the
        // version-2 count is checked against the merged order in LoadV2.
        if (definition.ManualCharacterCount <= 0
            || (expectedCharsetVersion == 1 && definition.ManualOrder.Count != definition.ManualCharacterCount))
        {
            throw new InvalidDataException(
                "The character set manual count does not match its order.");
        }
        if (expectedCharsetVersion == 1 || (expectedCharsetVersion == 2 && !requireOverlayMetadata))
        {
            // The comparison is ordinal and case-insensitive, so "U+4e00" and "U+4E00" count as
            // the same codepoint.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var codepoint in definition.ManualOrder)
            {
                if (string.IsNullOrWhiteSpace(codepoint) || !seen.Add(codepoint))
                {
                    throw new InvalidDataException(
                        "The character set contains an empty or duplicate codepoint.");
                }
            }
        }
        // Only a raw version-2 overlay must name base version 1 and carry additional groups.
        if (expectedCharsetVersion == 2 && requireOverlayMetadata
            && (definition.BaseCharsetVersion != 1 || definition.AdditionalGroups.Count == 0))
        {
            throw new InvalidDataException("The character set overlay metadata is invalid.");
        }
    }
}

using System.Text.Json;

namespace Talletix.Semantics.Extractors;

/// <summary>
/// An extractor's declared input: its schema, required fields and aliases, and the defaults the
/// runtime supplies when a caller gives none (DefaultUrl only when Defaults names no "url").
/// </summary>
public sealed record ExtractorInputContract(
    string SchemaPath,
    string Type,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> Aliases,
    bool HasInlineSchema,
    string DefaultUrl,
    IReadOnlyDictionary<string, JsonElement>? Defaults = null);

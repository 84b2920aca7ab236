using System.Collections.Generic;
using System;
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// Describes the input contract expected by an extractor runtime.
/// </summary>
public sealed record ExtractorInputContract(
    string SchemaPath,
    string Type,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> Aliases,
    bool HasInlineSchema,
    string DefaultUrl,
    string DefaultCompanyName,
    string DefaultSlug);

/// <summary>
/// Describes the output contract expected by an extractor runtime.
/// </summary>
public sealed record ExtractorOutputContract(
    string SchemaPath,
    string Type,
    string ItemType,
    string CollectionType,
    IReadOnlyList<string> Aliases,
    bool HasInlineSchema);

/// <summary>
/// Describes the canonical result envelope emitted by extractor runtimes.
/// </summary>
public sealed record ExtractorResultEnvelopeContract(
    string Envelope,
    bool IsCanonical,
    IReadOnlyList<string> Statuses);

/// <summary>
/// Describes a single extractor output artifact as surfaced in the canonical
/// result envelope.
/// </summary>
public sealed record ExtractorResultArtifact(
    string Kind,
    string Name,
    string Path,
    string ContentType,
    IReadOnlyDictionary<string, JsonElement> Metadata);

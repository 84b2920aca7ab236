/*
 * Describes an extractor's source; only Kind is non-nullable.
 */
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// The nullable fields have no defaults, so every caller must pass each one, even as null.
/// </summary>
public sealed record ExtractorSourceMetadata(
    string Kind,
    string? Url,
    string? Label,
    string? Description,
    IReadOnlyList<string>? Tags);

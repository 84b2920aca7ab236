namespace Talletix.Semantics.Extractors;

/// <summary>Where an extractor's data comes from, as its descriptor declares it.</summary>
public sealed record ExtractorSourceMetadata(
    string Kind,
    string? Url,
    string? Label,
    string? Description,
    IReadOnlyList<string>? Tags);

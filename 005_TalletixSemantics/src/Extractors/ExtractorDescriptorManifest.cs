namespace Talletix.Semantics.Extractors;

/// <summary>The workspace's extractors.json: its format version and the named profiles extractors may build on.</summary>
public sealed record ExtractorDescriptorManifest(int Version, Dictionary<string, ExtractorDescriptorDefinition>? Profiles = null);

/// <summary>One extractor or profile definition as authored, before it is resolved into a catalogue entry.</summary>
public sealed record ExtractorDescriptorDefinition(string? Id = null, string? Name = null, string? Profile = null);

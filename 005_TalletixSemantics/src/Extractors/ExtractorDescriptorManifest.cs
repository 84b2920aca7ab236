namespace Talletix.Semantics.Extractors;

/// <summary>The workspace's extractors.json: its format version and the named profiles extractors may build on.</summary>
public sealed record ExtractorDescriptorManifest(int Version, Dictionary<string, ExtractorDescriptorDefinition>? Profiles = null);

/// <summary>
/// One extractor or profile definition as authored, before it is resolved into a catalogue entry.
/// A member an extractor leaves out is taken from its profile; DocumentTargets names the document
/// extractors a discovery extractor launches for the items it finds.
/// </summary>
public sealed record ExtractorDescriptorDefinition(
    string? Id = null,
    string? Name = null,
    string? Profile = null,
    bool? Enabled = null,
    bool? Certifiable = null,
    string? SourceKind = null,
    string? ImplementationKind = null,
    string? Language = null,
    string? ImplementationPath = null,
    string? ImplementationExport = null,
    string? InputSchemaPath = null,
    string? OutputSchemaPath = null,
    string? ResultEnvelope = null,
    IReadOnlyList<string>? TargetDomains = null,
    IReadOnlyList<string>? SideEffects = null,
    IReadOnlyList<string>? Tags = null,
    IReadOnlyList<string>? LinkedCertificationRoles = null,
    IReadOnlyList<ExtractorDescriptorDocumentTarget>? DocumentTargets = null,
    string? Description = null,
    string? WorkflowName = null,
    string? WorkerQueueName = null,
    string? Maturity = null);

/// <summary>A document extractor a discovery extractor launches, and the role its items play ("detail").</summary>
public sealed record ExtractorDescriptorDocumentTarget(string? Role = null, string? ExtractorId = null);

namespace Talletix.Data;

/// <summary>
/// One extractor as declared in the workspace's extractors.json, after its profile is applied.
/// The implementation path flags tell whether the path stays inside the workspace and whether the
/// file is there; both are false when no path is declared.
/// </summary>
public sealed record ExtractorDescriptorRecord
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string SourcePath { get; init; } = string.Empty;
    public string? Profile { get; init; }
    public string? Domain { get; init; }
    public string? Description { get; init; }
    public bool Enabled { get; init; } = true;
    public ExtractorSourceMetadata Source { get; init; } = new(string.Empty, null, null, null, null);
    /// <summary>Named references to other extractors (role to extractor id).</summary>
    public IReadOnlyDictionary<string, string> ExtractorRefs { get; init; } = new Dictionary<string, string>();
    /// <summary>Linked certification roles to the extractor id each role certifies.</summary>
    public IReadOnlyDictionary<string, string> LinkedCertificationRefs { get; init; } = new Dictionary<string, string>();
    public string? WorkflowName { get; init; }
    public string? WorkerQueueName { get; init; }
    public string? ImplementationKind { get; init; }
    public string? ImplementationPath { get; init; }
    public string? ImplementationExport { get; init; }
    public string? Language { get; init; }
    /// <summary>Workspace-relative JSON schemas of the extractor's input and output, when declared.</summary>
    public string? InputSchemaPath { get; init; }
    public string? OutputSchemaPath { get; init; }
    public bool ImplementationPathIsSafe { get; init; }
    public bool ImplementationPathExists { get; init; }
    public IReadOnlyList<string> TargetDomains { get; init; } = [];
    public IReadOnlyList<string> SideEffects { get; init; } = [];
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string Maturity { get; init; } = string.Empty;
    public bool Certifiable { get; init; }
    public string? DefaultCertificationMode { get; init; }
    public int? DefaultTimeoutMs { get; init; }
    public int? DefaultMaxResults { get; init; }
    public ExtractorCertificationModeOptions QuickCertification { get; init; } = new(null, null, null, null, null, false);
    public ExtractorCertificationModeOptions CoverageCertification { get; init; } = new(null, null, null, null, null, false);
    /// <summary>Null when the extractor declares no history policy; callers fall back to ExtractorHistoryPolicy.BuiltIn.</summary>
    public ExtractorHistoryPolicy? HistoryPolicy { get; init; }
}

using Talletix.Semantics.Extractors;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>A document extractor's frozen definition: its entry, execution files and the signed result schema and contract.</summary>
public sealed record WorkspaceDocumentQualificationDefinition(
    ExtractorCatalogEntry CatalogEntry,
    IReadOnlyList<WorkspaceDependencyFile> ExecutionFiles,
    string ResultSchemaSha256,
    long ResultSchemaLength,
    string ResultContract);

/// <summary>Whether one document extractor qualifies as a discovery handoff target, and why not when it does not.</summary>
public sealed record WorkspaceDocumentQualificationPlan(
    string ExtractorId,
    bool ReadyForCandidate,
    string? BlockerCode,
    WorkspaceDocumentQualificationDefinition? Definition);

/// <summary>A document job a discovery stage launches: its role, extractor, source closure and definition.</summary>
public sealed record WorkspaceDiscoveryDocumentTarget(
    string Role,
    string ExtractorId,
    string SourceClosureSha256,
    WorkspaceDocumentQualificationDefinition Definition);

/// <summary>An extractor found in extractors.json and the files its definition may live in.</summary>
public sealed record WorkspaceExtractorDependencyRoot(string ExtractorId, IReadOnlyList<string> DefinitionPaths);

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Extractors;

namespace Talletix.Data;

/// <summary>Describes how an extractor should be certified.</summary>
public sealed record ExtractorCertificationPlanItem(
    string ExtractorId,
    string Label,
    string SourcePath,
    string Profile,
    string SourceKind,
    string SourceUrl,
    string SourceLabel,
    string Description,
    string WorkflowName,
    string WorkerQueueName,
    string DefaultUrl,
    string DefaultCompanyName,
    string DefaultSlug,
    string Maturity,
    bool Certifiable,
    bool Runnable,
    string ExecutionFamily,
    string ImplementationKind,
    string ImplementationPath,
    string ImplementationExport,
    string Language,
    IReadOnlyList<string> TargetDomains,
    IReadOnlyList<string> SideEffects,
    string Mode,
    IReadOnlyList<string> AvailableModes,
    bool CoverageConfigured,
    int TimeoutMs,
    int MaxItems,
    int MaxSamples,
    int MaxSampleBytes,
    int MaxEvidenceBytes,
    int MaxPages,
    int MaxSections,
    bool RequireTraversalComplete,
    ExtractorContractEndpointSummary InputEndpoint,
    ExtractorContractEndpointSummary OutputEndpoint,
    bool ContractReady,
    bool CanonicalResultEnvelope,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics,
    IReadOnlyList<ExtractorCertificationLinkedPlanStage>? LinkedStages = null,
    IReadOnlyDictionary<string, JsonElement>? InputDefaults = null);

/*
 * Defines immutable records that carry one extractor's inventory details and a per-severity count
 * of its diagnostics.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.RemoteOps;

/// <summary>
/// HasErrors is set by the caller on its own, so nothing here keeps it in step with ErrorCount.
/// </summary>
public sealed record RemoteOpsExtractorDiagnosticsSummary(
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    bool HasErrors);

/// <summary>
/// The last three parameters have defaults, so callers may leave out linked-certification data;
/// omitted roles stay null rather than empty. Record equality compares the dictionary and list
/// members by reference.
/// </summary>
public sealed record RemoteOpsExtractorInventoryItem(
    string Id,
    string Label,
    string SourcePath,
    string? Profile,
    string? Domain,
    ExtractorSourceMetadata Source,
    IReadOnlyDictionary<string, string> ExtractorRefs,
    string? WorkflowName,
    string? WorkerQueueName,
    string? ImplementationKind,
    string? ImplementationPath,
    string? ImplementationExport,
    string? Language,
    bool ImplementationPathIsSafe,
    bool ImplementationPathExists,
    IReadOnlyList<string> SideEffects,
    IReadOnlyList<string> Tags,
    string Maturity,
    bool Certifiable,
    string? DefaultCertificationMode,
    string ValidationState,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<RemoteOpsExtractorDiagnostic> Issues,
    bool LinkedCertificationTarget = false,
    ExtractorLinkedCertificationReadiness? LinkedCertificationReadiness = null,
    IReadOnlyList<string>? LinkedCertificationRoles = null);

/*
 * Records that hold the result of loading a destination manifest: its path, whether it exists, the
 * parsed manifest, one record per destination, and diagnostics. The severity counts are computed
 * from the Issues list each time they are read, not stored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Talletix.Semantics.Destinations;

namespace Talletix.Data;

public sealed record DestinationManifestLoadResult(
    string ManifestPath,
    bool Exists,
    DestinationManifest Manifest,
    IReadOnlyList<DestinationRecord> Destinations,
    IReadOnlyList<DestinationDiagnostic> Issues)
{
    /// <summary>
    /// Each count scans Issues again on every read. For example, issues of Error, Warning and Error
    /// give ErrorCount 2 and WarningCount 1.
    /// </summary>
    public int ErrorCount => Issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Error);

    public int WarningCount => Issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Warning);

    public int InfoCount => Issues.Count(issue => issue.Severity == DestinationDiagnosticSeverity.Info);

    /// <summary>
    /// True when at least one issue has Error severity. Warnings and info alone leave it false.
    /// </summary>
    public bool HasErrors => ErrorCount > 0;
}

/// <summary>
/// Input and Mutation are nullable. Each record also carries its own Issues list.
/// </summary>
public sealed record DestinationRecord(
    string Id,
    string Kind,
    string Label,
    string? Description,
    string WorkflowName,
    string Status,
    IReadOnlyList<string> Tags,
    string? Target,
    DestinationInputContract? Input,
    DestinationMutationContract? Mutation,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    IReadOnlyList<DestinationSecretRequirement> RequiredSecrets,
    IReadOnlyList<DestinationDiagnostic> Issues);

public sealed record DestinationInputContract(
    string? SchemaPath,
    string? Type,
    string? ItemType,
    string? CollectionType,
    IReadOnlyList<string> RequiredFields,
    IReadOnlyList<string> Aliases,
    bool HasInlineSchema);

/*
 * Declares immutable records for extractor certification: one linked plan stage, with its target
 * extractor, input bindings, navigation retry limits, readiness, schema paths and diagnostics, and
 * the result of starting a run.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LiteDB;
using Microsoft.Data.Sqlite;

namespace Talletix.Data;

/// <summary>
/// Record equality compares the dictionary and list members by reference, so stages built with
/// equal but separate collections are unequal.
/// </summary>
public sealed record ExtractorCertificationLinkedPlanStage(
    string StageId,
    string ParentExtractorId,
    string Role,
    string TargetExtractorId,
    string TargetLabel,
    string TargetSourcePath,
    bool Runnable,
    int MaxSamples,
    string TargetUrlBinding,
    IReadOnlyDictionary<string, JsonElement> InputBindings,
    IReadOnlyList<string> RequiredInputFields,
    int NavigationTimeoutMs,
    int NavigationMaxAttempts,
    int NavigationInitialBackoffMs,
    ExtractorLinkedCertificationReadiness Readiness,
    int MaxRenderedDomBytes,
    string ImplementationPath,
    string ImplementationExport,
    string Language,
    string InputSchemaPath,
    string OutputSchemaPath,
    IReadOnlyList<string> RequiredOutputFields,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<ExtractorCertificationDiagnostic> Diagnostics);

/// <summary>
/// Pairs the start outcome and message with the applied limits and a status snapshot.
/// </summary>
public sealed record ExtractorCertificationStartResult(
    string RunId,
    bool Started,
    string State,
    string Message,
    DateTimeOffset StartedAt,
    string Mode,
    ExtractorCertificationRunLimits Limits,
    ExtractorCertificationRunStatusResult Status);

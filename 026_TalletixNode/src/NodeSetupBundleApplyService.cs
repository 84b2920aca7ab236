/*
 * Immutable records hold the preview of an imported setup bundle (each field's current and
 * imported values, errors, warnings, normalized JSON, an optional save request) and the outcome of
 * applying it.
 */
using System.Text.Json;

namespace Talletix.Node;

/// <summary>
/// Note is optional and defaults to null, so callers can leave it out.
/// </summary>
public sealed record NodeSetupBundlePreviewChange(string Field, string CurrentValue, string ImportedValue, bool WillApply, string? Note = null);
public sealed record NodeSetupBundlePreview(
    bool Success,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<NodeSetupBundlePreviewChange> Changes,
    string NormalizedJson,
    NodeSettingsSaveRequest? SaveRequest);
public sealed record NodeSetupBundleApplyResult(
    bool Success,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    bool RestartRequired,
    string Summary,
    string? RestartReason);

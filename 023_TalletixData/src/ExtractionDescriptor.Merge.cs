/*
 * Carries one issue found in an extractor descriptor; only severity and message are required, the
 * location details default to null.
 */
using System.Text.Json;

namespace Talletix.Data;

public sealed record ExtractorDescriptorIssue(
    ExtractorDescriptorIssueSeverity Severity,
    string Message,
    string? ExtractorId = null,
    int? ExtractorIndex = null,
    string? Field = null,
    string? SourcePath = null);

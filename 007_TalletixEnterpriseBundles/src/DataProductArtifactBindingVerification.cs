/*
 * Checks that a lease's data-product binding pins two files of a signed revision's exact closure,
 * and that the pinned pipeline plan reads back as a usable plan. VerifyExactClosure first
 * validates the binding, then matches each pinned path, digest and length against a closure entry
 * and against the bytes the caller passes in, then caps the plan size, and only after that parses
 * the JSON. Each failure it checks for returns a rejection with the single mismatch code instead
 * of throwing, and only an accepted verdict carries the plan.
 */
using System.Text.Json;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Bundles;

/// <summary>The verdict on a lease's data-product binding; an accepted one carries the pipeline plan it pins.</summary>
public sealed record DataProductArtifactBindingVerification(
    bool Accepted,
    string? FailureCode,
    string Message,
    DataProductPipelinePlan? PipelinePlan)
{
    /// <summary>
    /// A rejection never carries a plan, so a caller cannot pick up a plan from a failed check.
    /// </summary>
    public static DataProductArtifactBindingVerification Reject(string code, string message) => new(false, code, message, null);
}

public static class DataProductArtifactBindingVerifier
{
    private const string Mismatch = "data-product-artifact-mismatch";

    /// <summary>
    /// Both pinned files must be closure files with the pinned digest and length, the bytes read
    /// must be those files, and the plan must read back as a valid data-product pipeline plan.
    /// </summary>
    public static DataProductArtifactBindingVerification VerifyExactClosure(WorkspaceRevisionExactClosure closure, EnterpriseArtifactBinding binding,
        byte[] planBytes, byte[] schemaBytes)
    {
        // Any validation issue at all rejects the binding before the supplied bytes are looked at.
        if (binding.Validate().Count > 0)
            return DataProductArtifactBindingVerification.Reject(Mismatch, "The data-product binding is invalid.");
        // Pairing each pinned descriptor with the caller's bytes lets the plan and the schema go
        // through one identical check.
        foreach (var (path, sha256, length, bytes) in new[]
        {
            (binding.PipelineArtifact.Path, binding.PipelineArtifact.Sha256, binding.PipelineArtifact.Length, planBytes),
            (binding.RecordSchemaArtifact.Path, binding.RecordSchemaArtifact.Sha256, binding.RecordSchemaArtifact.Length, schemaBytes)
        })
        {
            // The closure must list an entry with exactly this path, digest and length, and the
            // supplied bytes must then match that length and hash; plan bytes of 10 against a
            // pinned length of 12 fail on length before any hashing.
            if (!closure.Entries.Any(entry => entry.Path == path && entry.ContentSha256 == sha256 && entry.ContentLength == length)
                || bytes.LongLength != length || WorkspaceRevisionHash.Sha256(bytes) != sha256)
                return DataProductArtifactBindingVerification.Reject(Mismatch, "A data-product artifact is not the closure file it pins: " + path);
        }
        // The size cap runs after the digest check, so the plan is already known to be the pinned
        // file; the cap keeps the JSON parse bounded.
        if (planBytes.Length > DataProductPipelinePlanLimits.MaximumArtifactBytes)
            return DataProductArtifactBindingVerification.Reject(Mismatch, "The pipeline plan exceeds its size limit.");
        try
        {
            using var document = JsonDocument.Parse(planBytes);
            var root = document.RootElement;
            // A missing pipelineId throws KeyNotFoundException, which is caught below; a JSON null
            // becomes an empty id, which the acceptance test rejects.
            var pipelineId = root.GetProperty("pipelineId").GetString() ?? "";
            List<PipelineDiagnostic> issues = [];
            // Both normalizers add their diagnostics to issues, and any Error-severity entry
            // rejects the plan even when the normalized rules pass their own checks.
            var validation = PipelineRuleNormalizer.NormalizeValidationRules(root.TryGetProperty("validation", out var rules) ? rules : null, pipelineId, 0, "validation", 0, issues);
            var mapper = PipelineRuleNormalizer.NormalizeMapper(root.TryGetProperty("mapper", out var map) ? map : null, pipelineId, 0, "mapper", 1, issues);
            // A missing schemaVersion throws KeyNotFoundException, and a value that is not a JSON
            // number throws InvalidOperationException; both are caught below.
            var plan = new DataProductPipelinePlan(root.GetProperty("schemaVersion").GetInt32(), pipelineId, validation!, mapper);
            // Acceptance needs all of these: the expected schema version, a non-empty id, valid
            // validation rules, a mapper that is absent or valid, and no error diagnostics.
            return plan.SchemaVersion == DataProductPipelinePlanConstants.SchemaVersion && pipelineId.Length > 0
                && DataProductPipelinePlan.IsValidValidation(validation) && (mapper is null || DataProductPipelinePlan.IsValidMapper(mapper))
                && !issues.Any(static issue => issue.Severity == PipelineDiagnosticSeverity.Error)
                ? new(true, null, "The data-product artifacts match the exact closure.", plan)
                : DataProductArtifactBindingVerification.Reject(Mismatch, "The pipeline plan is not a valid data-product plan.");
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only these four exception types turn into a rejection; any other exception
            // propagates to the caller.
            return DataProductArtifactBindingVerification.Reject(Mismatch, "The pipeline plan cannot be read.");
        }
    }
}

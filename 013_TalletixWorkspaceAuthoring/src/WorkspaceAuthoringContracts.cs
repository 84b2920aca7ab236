/*
 * Holds the shared constant vocabulary for workspace authoring: failure codes, numeric payload
 * limits and validation diagnostic codes, with no behaviour of its own. Every member is a `const`,
 * so its value is copied into each consuming assembly at compile time. Changing a value therefore
 * takes effect only in code that is recompiled against the new one.
 */
namespace Talletix.Workspace.Authoring;

/// <summary>Adapter failure codes.</summary>
public static class WorkspaceAuthoringFailureCodes
{
    /// <summary>
    /// Each failure code is a kebab-case string sharing the `workspace-authoring-` prefix. Code
    /// that matches these strings compares exact text, so renaming a value changes that matching
    /// even when the constant name stays the same.
    /// </summary>
    public const string Contract = "workspace-authoring-contract";
    public const string Scope = "workspace-authoring-scope";
    public const string Identity = "workspace-authoring-identity";
    public const string Name = "workspace-authoring-name";
    public const string Version = "workspace-authoring-version";
    public const string Cursor = "workspace-authoring-cursor";
    public const string Page = "workspace-authoring-page";
    public const string Time = "workspace-authoring-time";
    public const string Draft = "workspace-authoring-draft";
    public const string File = "workspace-authoring-file";
    public const string FileLength = "workspace-authoring-file-length";
    public const string Mutation = "workspace-authoring-mutation";
    public const string Conflict = "workspace-authoring-conflict";
    public const string Idempotency = "workspace-authoring-idempotency";
    public const string Diagnostic = "workspace-authoring-diagnostic";
    public const string Validation = "workspace-authoring-validation";
    public const string Candidate = "workspace-authoring-candidate";
    public const string Confirmation = "workspace-authoring-confirmation";
    public const string Interchange = "workspace-authoring-interchange";
}

/// <summary>Intrinsic core and adapter maximums for authoring payload values.</summary>
public static class WorkspaceAuthoringLimits
{
    /// <summary>
    /// The default page size of 50 lies within the maximum of 200. Any change should keep the
    /// default at or below the maximum.
    /// </summary>
    public const int DefaultPageSize = 50;
    public const int MaximumPageSize = 200;
    public const int MaximumDraftNameUtf8Bytes = 128;
    public const int MaximumOpaqueIdUtf8Bytes = 256;
    public const int MaximumCursorUtf8Bytes = 1024;
    public const int MaximumSearchUtf8Bytes = 256;
    public const int MaximumIdempotencyKeyUtf8Bytes = 128;
    /// <summary>
    /// 4194304 is 4 × 1024 × 1024 bytes, or 4 MiB, for one text file.
    /// </summary>
    public const int MaximumTextFileBytes = 4194304;
    /// <summary>
    /// The file count and the byte total below are two separate caps on a mutation.
    /// </summary>
    public const int MaximumMutationFiles = 100000;
    /// <summary>
    /// 2147483648 is 2^31, one more than `int.MaxValue` (2147483647), so this limit must be a
    /// `long`. Comparisons against it should use `long` arithmetic, because an `int` running total
    /// would overflow before it reached the limit.
    /// </summary>
    public const long MaximumMutationBytes = 2147483648;
    public const int MaximumDiagnosticsPerPage = 200;
    public const int MaximumDiagnosticMessageUtf8Bytes = 1024;
    public const int MaximumDiagnosticCodeUtf8Bytes = 128;
    public const int MaximumConfirmationTokenUtf8Bytes = 4096;
}

/// <summary>Deterministic validation diagnostic code constants.</summary>
public static class WorkspaceDraftValidationCodes
{
    /// <summary>
    /// Unlike the failure codes, these diagnostic codes carry a `workspace-` prefix without
    /// `-authoring`. A consumer that filters on a prefix must therefore tell the two families
    /// apart.
    /// </summary>
    public const string InvalidJson = "workspace-json-invalid";
    public const string InvalidModule = "workspace-module-invalid";
    public const string UnresolvedDependency = "workspace-dependency-unresolved";
    public const string UnsupportedGeneratedBinding = "workspace-generated-binding-missing";
    public const string ClassificationMismatch = "workspace-classification-mismatch";
    public const string SafetyLimit = "workspace-validation-safety-limit";
    public const string ExtractorContract = "workspace-extractor-contract-invalid";
    public const string PipelineContract = "workspace-pipeline-contract-invalid";
    public const string SchemaContract = "workspace-schema-contract-invalid";
    public const string TargetDomain = "workspace-target-domain-invalid";
    public const string IncludeCycle = "workspace-include-cycle";
    public const string ProductContract = "workspace-product-contract-invalid";
}

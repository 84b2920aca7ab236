/*
 * Decides from a canonical workspace-relative path and a byte length whether an authored file is
 * blocked, excluded or included, and as which deployable kind. Infer checks in a fixed order:
 * secret-bearing names block first, then development folders, mutable stores, logs and reports are
 * excluded, and only then is the kind picked from the top folder and the lower-cased file name.
 * Unknown kinds are excluded, while oversized known kinds are blocked. Classify rechecks a kind
 * already chosen and throws rather than returning a decision.
 */
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>
/// Decides from its path alone whether an authored file enters a workspace, and as which kind.
/// </summary>
public static class WorkspaceAuthoredFileIntakePolicy
{
    /// <summary>Every deployable kind is UTF-8 text (JSON or JavaScript), at most 4 MiB.</summary>
    public const int MaximumTextFileBytes = 4 * 1024 * 1024;
    public const string FileLengthFailure = "workspace-authoring-file-length";
    /// <summary>
    /// Compared with every path segment, file name included, ignoring case, so "src/BIN/a.js" is
    /// excluded.
    /// </summary>
    private static readonly string[] DevelopmentFolders = [".git", ".vs", ".vscode", ".idea", ".talletix", "node_modules", "bin", "obj"];

    public static WorkspaceAuthoredFileIntakeDecision Infer(string relativePath, long length)
    {
        WorkspaceRevisionPortablePath.RequireCanonical(relativePath);
        var segments = relativePath.Split('/');
        var name = segments[^1].ToLowerInvariant();
        // Empty for files at the root, so "extractors.json" matches the root catalog case while
        // "extractors/a.json" becomes an extractor descriptor.
        var top = segments.Length > 1 ? segments[0].ToLowerInvariant() : "";
        // Runs before the exclusions, so a secret-bearing name inside node_modules still blocks
        // instead of being quietly left out.
        if (WorkspacePrivateKeyMaterial.HasBlockedFileName(relativePath))
            return new(WorkspaceAuthoredFileClassificationCodes.SecretBearingName, WorkspaceAuthoredFileDisposition.Block, null, false,
                Failure: WorkspaceAuthoredFileClassificationCodes.SecretBearingName);
        if (segments.Any(segment => DevelopmentFolders.Contains(segment, StringComparer.OrdinalIgnoreCase)))
            return Excluded(WorkspaceAuthoredFileClassificationCodes.DevelopmentState);
        if (name.EndsWith(".db") || name.EndsWith(".sqlite") || name.EndsWith(".litedb") || name.EndsWith("-journal") || name.EndsWith(".lock"))
            return Excluded(WorkspaceAuthoredFileClassificationCodes.MutableState);
        // Only the first segment counts, so "reports/a.json" is excluded but "x/reports/a.json" is
        // not.
        if (name.EndsWith(".log") || top is "reports" or "evidence")
            return Excluded(WorkspaceAuthoredFileClassificationCodes.EvidenceOrReport);
        // Arms are tried in order: ".js" matches in any folder, while ".json" elsewhere, such as
        // "docs/a.json", reaches Unknown and is excluded.
        var (code, kind) = (top, name) switch
        {
            ("", "extractors.json") => (WorkspaceAuthoredFileClassificationCodes.RootCatalog, "extractor-manifest"),
            ("", "pipelines.json") => (WorkspaceAuthoredFileClassificationCodes.RootCatalog, "pipeline-catalog"),
            ("", "destinations.json") => (WorkspaceAuthoredFileClassificationCodes.Destination, "destination-catalog"),
            ("", "tools.json") => (WorkspaceAuthoredFileClassificationCodes.Tool, "tool-catalog"),
            ("extractors", _) when name.EndsWith(".json") => (WorkspaceAuthoredFileClassificationCodes.Descriptor, "extractor-descriptor"),
            ("schemas", _) when name.EndsWith(".json") => (WorkspaceAuthoredFileClassificationCodes.Schema, "schema"),
            ("pipelines", _) when name.EndsWith(".json") => (WorkspaceAuthoredFileClassificationCodes.Pipeline, "pipeline-plan"),
            (_, _) when name.EndsWith(".js") => (WorkspaceAuthoredFileClassificationCodes.ScriptModule, "script-module"),
            _ => (WorkspaceAuthoredFileClassificationCodes.Unknown, null)
        };
        if (kind is null) return Excluded(code);
        // The kind is kept on a block, so 4,194,305 bytes still reports its kind with
        // FileLengthFailure.
        if (length > MaximumTextFileBytes)
            return new(code, WorkspaceAuthoredFileDisposition.Block, kind, false, Failure: FileLengthFailure);
        return new(code, WorkspaceAuthoredFileDisposition.Include, kind, true);
    }

    public static bool IsKnownDeployableKind(string? kind) => WorkspaceRevisionDeployableKindCatalog.IsAllowed(kind);

    public static WorkspaceAuthoredFileClassification Classify(string deployableKind, long length)
    {
        WorkspaceRevisionDeployableKindCatalog.RequireAllowed(deployableKind);
        // Accepted lengths run from 0 to 4,194,304 bytes inclusive.
        if (length is < 0 or > MaximumTextFileBytes)
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Length, "An authored text file exceeds its length bound.");
        return new(deployableKind, RequiresUtf8Text: true);
    }

    /// <summary>
    /// The exclusion code repeats the classification code, and Failure stays null, so an excluded
    /// file never blocks intake.
    /// </summary>
    private static WorkspaceAuthoredFileIntakeDecision Excluded(string code) =>
        new(code, WorkspaceAuthoredFileDisposition.Exclude, null, false, code);
}

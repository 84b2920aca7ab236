using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// What to run: one extractor of the draft in Mode "quick" or "coverage" against TargetDomain,
/// with an optional JSON input.
/// </summary>
public sealed record WorkspaceDraftTestRequest(string ExtractorId, string Mode, string TargetDomain, JsonElement? Input = null)
{
    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(ExtractorId);
        if (Mode is not ("quick" or "coverage") || !CampaignTargetDomain.TryNormalize(TargetDomain, out var domain) || domain != TargetDomain ||
            Input is { ValueKind: JsonValueKind.Undefined })
            throw Invalid("Choose quick or coverage mode and one canonical target domain.");
    }

    internal static WorkspaceAuthoringContractException Invalid(string message) => new(WorkspaceAuthoringFailureCodes.Contract, message);
}

/// <summary>The tested source: ExecutionFamily "api" or "browser" and the script module that implements it.</summary>
public sealed record WorkspaceDraftTestSource(string ExecutionFamily, string ImplementationPath);

/// <summary>One workspace file of the snapshot: a '/'-separated workspace-relative path, its deployable kind and text.</summary>
public sealed record WorkspaceDraftTestFile(string Path, string Kind, string Content);

/// <summary>
/// An immutable checked copy of a saved draft sent for one test run. SnapshotSha256 is computed
/// over every other member (see ComputeSha256), so a changed byte gives a different snapshot.
/// </summary>
public sealed record WorkspaceDraftTestSnapshot(
    WorkspaceAuthoringScope Scope,
    WorkspaceDraftTestRequest Request,
    WorkspaceDraftTestSource Source,
    IReadOnlyList<WorkspaceDraftTestFile> Files,
    string SnapshotSha256)
{
    public const int MaximumFiles = 2048;
    public const long MaximumTotalBytes = 24L * 1024 * 1024;

    public void Validate()
    {
        if (Scope is null || Request is null || Source is null || Files is null || Files.Count is < 1 or > MaximumFiles || Files.Any(file => file is null))
            throw WorkspaceDraftTestRequest.Invalid("A draft test needs its scope, request, source and files.");
        Scope.Validate();
        Request.Validate();
        long total = 0;
        try
        {
            WorkspaceRevisionPortablePath.RequireCanonicalOrder(Files.Select(file => file.Path));
            foreach (var file in Files)
            {
                WorkspaceRevisionDeployableKindCatalog.RequireAllowed(file.Kind);
                total += WorkspaceRevisionText.GetUtf8ByteCount(file.Content ?? throw WorkspaceDraftTestRequest.Invalid("A draft file has no content."),
                    WorkspaceAuthoringLimits.MaximumTextFileBytes, WorkspaceAuthoringFailureCodes.FileLength);
            }
        }
        catch (WorkspaceRevisionContractException exception)
        {
            throw new WorkspaceAuthoringContractException(WorkspaceAuthoringFailureCodes.File, "A draft test file is invalid.", exception);
        }
        if (total > MaximumTotalBytes || Source.ExecutionFamily is not ("api" or "browser") ||
            !Files.Any(file => file.Kind == "script-module" && file.Path == Source.ImplementationPath))
            throw WorkspaceDraftTestRequest.Invalid("The tested source must be an API or browser script module of this snapshot.");
        if (WorkspaceRevisionHash.RequireSha256(SnapshotSha256) != ComputeSha256(Scope, Request, Source, Files))
            throw WorkspaceDraftTestRequest.Invalid("The snapshot hash does not match its content.");
    }

    /// <summary>Lower-case SHA-256 over the length-prefixed UTF-8 fields, in order.</summary>
    public static string ComputeSha256(WorkspaceAuthoringScope scope, WorkspaceDraftTestRequest request, WorkspaceDraftTestSource source,
        IReadOnlyList<WorkspaceDraftTestFile> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        IEnumerable<string> fields = ["talletix.draft-test-snapshot.v1", scope.TenantId, scope.WorkspaceId, request.ExtractorId, request.Mode,
            request.TargetDomain, request.Input?.GetRawText() ?? "", source.ExecutionFamily, source.ImplementationPath];
        foreach (var field in fields.Concat(files.SelectMany(file => new[] { file.Path, file.Kind, file.Content })))
        {
            var bytes = Encoding.UTF8.GetBytes(field);
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}

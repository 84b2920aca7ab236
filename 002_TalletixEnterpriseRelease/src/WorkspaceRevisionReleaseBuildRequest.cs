namespace Talletix.Enterprise.Release;

/// <summary>
/// One release build: the reviewed request file (its shards sit beside it), the workspace the
/// reviewed files are read from, and the output directory, which must not exist yet.
/// </summary>
public sealed record WorkspaceRevisionReleaseBuildRequest(string ReviewRequestPath, string WorkspaceRoot, string OutputDirectory);

/// <summary>
/// Holds the P-256 root-signing key outside the builder (a file, a vault or an HSM). It signs a
/// SHA-256 hash in IEEE P1363 form (64 bytes) and exports its SubjectPublicKeyInfo so the builder
/// can verify what it published.
/// </summary>
public interface IWorkspaceRevisionRootSigningProvider
{
    string KeyId { get; }

    ValueTask<byte[]> SignSha256HashAsync(byte[] hash, CancellationToken cancellationToken = default);

    ValueTask<byte[]> ExportSubjectPublicKeyInfoAsync(CancellationToken cancellationToken = default);
}

/// <summary>Where the builder stores one verified artifact.</summary>
public interface IWorkspaceRevisionReleaseArtifactWriter
{
    void Write(Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionArtifactDescriptor descriptor, ReadOnlySpan<byte> bytes);
}

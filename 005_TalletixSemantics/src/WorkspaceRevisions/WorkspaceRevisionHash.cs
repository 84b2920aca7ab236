/*
 * Computes SHA-256 digests as 64 lower-case hex characters and rejects any digest string in
 * another form, so digests can be compared with plain string equality.
 */
using System.Security.Cryptography;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Lower-case hexadecimal SHA-256 digests, the only digest form revisions carry.</summary>
public static class WorkspaceRevisionHash
{
    public static string Sha256(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string Sha256(byte[] bytes) => Sha256(bytes.AsSpan());

    public static string RequireSha256(string? value)
    {
        // Upper-case hex, null, or any length other than 64 fails with the digest code.
        if (value is not { Length: 64 } || !value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Digest, "A SHA-256 digest must be 64 lower-case hexadecimal characters.");
        return value;
    }
}

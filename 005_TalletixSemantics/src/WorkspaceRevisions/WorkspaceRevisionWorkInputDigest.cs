using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Digest of an ordered list of text parts; each part is length-prefixed (null as -1), so no two
/// different lists share the framed bytes.
/// </summary>
public static class WorkspaceRevisionWorkInputDigest
{
    public static string Compute(params string?[] values)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[4];
        foreach (string? value in values)
        {
            byte[]? bytes = value is null ? null : Encoding.UTF8.GetBytes(value);
            BinaryPrimitives.WriteInt32BigEndian(length, bytes?.Length ?? -1);
            hash.AppendData(length);
            if (bytes is not null) hash.AppendData(bytes);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}

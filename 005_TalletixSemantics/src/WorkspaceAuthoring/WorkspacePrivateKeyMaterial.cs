using System.Text;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Recognizes private-key files by name and PEM/PuTTY private-key markers in content.</summary>
public static class WorkspacePrivateKeyMaterial
{
    private static readonly string[] BlockedNames = ["id_rsa", "id_dsa", "id_ecdsa", "id_ed25519", ".env"];
    private static readonly string[] BlockedExtensions = [".pem", ".key", ".pfx", ".p12", ".ppk", ".jks", ".keystore"];
    private static readonly byte[][] Markers =
    [
        .. new[] { "", "RSA ", "EC ", "DSA ", "OPENSSH ", "ENCRYPTED " }.Select(kind => Encoding.ASCII.GetBytes($"-----BEGIN {kind}PRIVATE KEY-----")),
        Encoding.ASCII.GetBytes("PuTTY-User-Key-File-")
    ];
    private static readonly int Overlap = Markers.Max(marker => marker.Length) - 1;

    public static bool HasBlockedFileName(string path)
    {
        var name = path[(path.LastIndexOf('/') + 1)..].ToLowerInvariant();
        return BlockedNames.Contains(name) || name.StartsWith(".env.") || BlockedExtensions.Any(name.EndsWith);
    }

    /// <summary>
    /// Fed consecutive chunks of one file; keeps the tail of the previous chunk so a marker split
    /// across chunks is still found. Disposing clears the kept bytes.
    /// </summary>
    public sealed class Scanner : IDisposable
    {
        private readonly byte[] _window = new byte[Overlap * 2];
        private int _carried;

        /// <summary>Returns true once private-key material is seen.</summary>
        public bool Append(ReadOnlySpan<byte> chunk)
        {
            // The seam: the previous tail followed by the start of this chunk.
            var head = Math.Min(chunk.Length, Overlap);
            chunk[..head].CopyTo(_window.AsSpan(_carried));
            if (Contains(_window.AsSpan(0, _carried + head)) || Contains(chunk)) return true;
            var tail = chunk.Length >= Overlap ? chunk[^Overlap..] : _window.AsSpan(0, _carried + head)[^Math.Min(Overlap, _carried + head)..];
            tail.CopyTo(_window);
            _carried = tail.Length;
            return false;
        }

        private static bool Contains(ReadOnlySpan<byte> bytes)
        {
            foreach (var marker in Markers)
                if (bytes.IndexOf(marker) >= 0) return true;
            return false;
        }

        public void Dispose()
        {
            Array.Clear(_window);
            _carried = 0;
        }
    }
}

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>One trusted root-signing key: its id, base64 P-256 SubjectPublicKeyInfo, whether it is enabled, and its validity window.</summary>
public sealed record WorkspaceRevisionTrustKey(
    string KeyId,
    string PublicKeySpki,
    bool Enabled,
    DateTimeOffset NotBefore,
    DateTimeOffset? NotAfter = null)
{
    /// <summary>Problems keyed by member name; empty when the key can be used.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> problems = new(StringComparer.Ordinal);
        try { WorkspaceRevisionText.RequireIdentity(KeyId?.Trim()); }
        catch (WorkspaceRevisionContractException) { problems[nameof(KeyId)] = ["KeyId is required and bounded."]; }
        if (PublicKeySpki is null || PublicKeySpki.Length > WorkspaceRevisionTrustContract.MaximumPublicKeyTextUtf8Bytes || !TryReadPublicKey(PublicKeySpki, out _))
            problems[nameof(PublicKeySpki)] = ["PublicKeySpki must be a base64 P-256 SubjectPublicKeyInfo."];
        if (NotAfter is { } end && end <= NotBefore) problems[nameof(NotAfter)] = ["NotAfter must follow NotBefore."];
        return problems;
    }

    public WorkspaceRevisionTrustKey Normalize() => this with { KeyId = KeyId.Trim(), PublicKeySpki = PublicKeySpki.Trim(), NotBefore = NotBefore.ToUniversalTime(), NotAfter = NotAfter?.ToUniversalTime() };

    /// <summary>Decodes the base64 key text and checks that it imports as exactly one P-256 public key.</summary>
    public static bool TryReadPublicKey(string? text, out byte[] spki)
    {
        spki = [];
        try
        {
            byte[] bytes = Convert.FromBase64String(text?.Trim() ?? "");
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(bytes, out int read);
            if (read != bytes.Length || ecdsa.KeySize != 256) return false;
            spki = bytes;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }
}

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// One trusted root-signing key: its id, base64 SubjectPublicKeyInfo, whether it is enabled and
/// the window in which it may sign.
/// </summary>
public sealed record WorkspaceRevisionTrustKey(
    string KeyId,
    string PublicKeySpki,
    bool Enabled,
    DateTimeOffset NotBefore,
    DateTimeOffset? NotAfter = null)
{
    /// <summary>Returns the problems found; an empty list means the key is usable.</summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        try { WorkspaceRevisionText.RequireIdentity(KeyId, WorkspaceRevisionSafetyLimits.MaximumKeyIdUtf8Bytes); }
        catch (WorkspaceRevisionContractException) { errors.Add("keyId"); }
        if (PublicKeySpki is null || PublicKeySpki.Length > WorkspaceRevisionTrustContract.MaximumPublicKeyTextUtf8Bytes || !TryReadPublicKey(PublicKeySpki, out _))
            errors.Add("publicKeySpki");
        if (NotBefore == default || NotAfter is { } end && end <= NotBefore) errors.Add("validity");
        return errors;
    }

    /// <summary>Times in UTC, so two spellings of one key compare equal.</summary>
    public WorkspaceRevisionTrustKey Normalize() => this with { NotBefore = NotBefore.ToUniversalTime(), NotAfter = NotAfter?.ToUniversalTime() };

    public static bool TryReadPublicKey(string? text, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrEmpty(text)) return false;
        Span<byte> buffer = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, buffer, out int written) || written == 0) return false;
        bytes = buffer[..written].ToArray();
        return true;
    }
}

/// <summary>The public trust document a node or author reads: the schema and the trusted keys.</summary>
public sealed record WorkspaceRevisionTrustDocument(string Schema, IReadOnlyList<WorkspaceRevisionTrustKey> Keys)
{
    public IReadOnlyList<string> Validate()
    {
        List<string> errors = [];
        if (Schema != WorkspaceRevisionTrustContract.SchemaDiscriminator) errors.Add("schema");
        if (Keys is not { Count: > 0 and <= WorkspaceRevisionTrustContract.MaximumKeys }) { errors.Add("keys"); return errors; }
        foreach (WorkspaceRevisionTrustKey key in Keys)
            if (key is null || key.Validate().Count != 0) errors.Add("keys");
        if (Keys.Where(static key => key is not null).Select(static key => key.KeyId).Distinct(StringComparer.Ordinal).Count() != Keys.Count) errors.Add("keys");
        return errors.Distinct().ToArray();
    }
}

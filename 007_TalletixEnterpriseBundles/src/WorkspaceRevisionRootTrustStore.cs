/*
 * Decides whether a signed workspace-revision root envelope is accepted, using a set of configured
 * ECDSA public keys built directly or from a JSON trust document. An empty, invalid or
 * duplicate-id key set leaves the store unconfigured with a stated reason instead of throwing.
 * Verification runs its checks in a fixed order: envelope shape, configuration, key lookup,
 * enabled flag, key validity window, revision times and then the signature. The first check that
 * fails is returned as a code plus message.
 */
using Talletix.Semantics.WorkspaceRevisions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Talletix.Enterprise.Bundles;

/// <summary>
/// Stable failure code strings for data-product artifact checks.
/// </summary>
public static class DataProductArtifactFailureCodes
{
    public const string ServiceUnavailable = "data-product-artifact-service-unavailable";
    public const string RevisionMissing = "workspace-revision-publication-missing";
    public const string RevisionContentMissing = "workspace-revision-content-missing";
    public const string ArtifactMissing = "data-product-artifact-missing";
    public const string ArtifactMismatch = "data-product-artifact-mismatch";
    public const string SchemaInvalid = "record-schema-invalid";
    public const string PipelinePlanInvalid = "pipeline-plan-invalid";
}

/// <summary>
/// Codes placed in WorkspaceRevisionRootTrustResult.FailureCode by VerifyRootEnvelope; each one
/// matches a single rejection step there.
/// </summary>
public static class WorkspaceRevisionRootTrustFailureCodes
{
    public const string InvalidEnvelope = "invalid-envelope";
    public const string TrustUnavailable = "trust-unavailable";
    public const string SigningKeyUnknown = "signing-key-unknown";
    public const string SigningKeyDisabled = "signing-key-disabled";
    public const string SigningKeyOutsideValidity = "signing-key-outside-validity";
    public const string RevisionExpired = "revision-expired";
    public const string RevisionCreatedInFuture = "revision-created-in-future";
    public const string SignatureInvalid = "signature-invalid";
}

public sealed record WorkspaceRevisionRootTrustResult(bool Accepted, string FailureCode, string Message)
{
    public static WorkspaceRevisionRootTrustResult Reject(string code, string message) => new(false, code, message);
}

public sealed class WorkspaceRevisionRootTrustStore
{
    /// <summary>
    /// Tolerance applied in both directions to every time comparison in VerifyRootEnvelope, so
    /// clocks up to five minutes apart still agree.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);
    private readonly IReadOnlyDictionary<string, WorkspaceRevisionTrustKey> _keys;

    /// <summary>
    /// A failed setup records UnavailableReason and keeps an empty map rather than throwing, so
    /// callers must check IsConfigured. The duplicate-id check runs on normalized keys, and the map
    /// is keyed by normalized KeyId with ordinal comparison.
    /// </summary>
    public WorkspaceRevisionRootTrustStore(IEnumerable<WorkspaceRevisionTrustKey> keys)
    {
        var materialized = (keys ?? Array.Empty<WorkspaceRevisionTrustKey>()).ToArray();
        if (materialized.Length == 0) { UnavailableReason = "No workspace-revision root trust keys are configured."; _keys = new Dictionary<string, WorkspaceRevisionTrustKey>(StringComparer.Ordinal); return; }
        if (materialized.Any(key => key is null || key.Validate().Count > 0)) { UnavailableReason = "A workspace-revision root trust key is invalid."; _keys = new Dictionary<string, WorkspaceRevisionTrustKey>(StringComparer.Ordinal); return; }
        var canonical = materialized.Select(key => key.Normalize()).ToArray();
        if (canonical.Select(key => key.KeyId).Distinct(StringComparer.Ordinal).Count() != canonical.Length) { UnavailableReason = "Workspace-revision root trust key ids must be unique."; _keys = new Dictionary<string, WorkspaceRevisionTrustKey>(StringComparer.Ordinal); return; }
        _keys = canonical.ToDictionary(key => key.KeyId, key => key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads a public trust document (JSON, unknown members rejected). A document that fails its
    /// own validation throws InvalidDataException rather than yielding an unconfigured store.
    /// </summary>
    public static WorkspaceRevisionRootTrustStore Load(byte[] trustDocumentUtf8)
    {
        // Web defaults give camelCase, case-insensitive property matching, and Disallow makes any
        // unknown JSON member throw. A document that passes its own validation can still produce
        // an unconfigured store if its keys fail the constructor's checks.
        var document = System.Text.Json.JsonSerializer.Deserialize<WorkspaceRevisionTrustDocument>(trustDocumentUtf8,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow });
        if (document is null || document.Validate().Count > 0) throw new System.IO.InvalidDataException("The workspace-revision trust document is invalid.");
        return new WorkspaceRevisionRootTrustStore(document.Keys);
    }

    public int TrustedKeyCount => _keys.Count;
    public bool IsConfigured => UnavailableReason is null;
    public string? UnavailableReason { get; }

    public WorkspaceRevisionRootTrustResult VerifyRootEnvelope(WorkspaceRevisionRootEnvelope envelope, DateTimeOffset now)
    {
        // Validate reports problems by throwing WorkspaceRevisionContractException. The
        // null-conditional call lets a null envelope fall through to the explicit check below,
        // which gives the same result.
        try { envelope?.Validate(); } catch (WorkspaceRevisionContractException) { return Reject(WorkspaceRevisionRootTrustFailureCodes.InvalidEnvelope, "The workspace-revision root envelope is invalid."); }
        if (envelope is null) return Reject(WorkspaceRevisionRootTrustFailureCodes.InvalidEnvelope, "The workspace-revision root envelope is invalid.");
        // This runs after the envelope checks, so a malformed envelope reports InvalidEnvelope
        // even when no keys are configured.
        if (!IsConfigured) return Reject(WorkspaceRevisionRootTrustFailureCodes.TrustUnavailable, UnavailableReason!);
        if (!_keys.TryGetValue(envelope.Signature.KeyId, out var key)) return Reject(WorkspaceRevisionRootTrustFailureCodes.SigningKeyUnknown, "The workspace-revision signing key is not trusted.");
        if (!key.Enabled) return Reject(WorkspaceRevisionRootTrustFailureCodes.SigningKeyDisabled, "The workspace-revision signing key is disabled.");
        now = now.ToUniversalTime();
        var root = envelope.Root;
        // Both the current time and the revision's CreatedAt must fall inside the key's NotBefore
        // to NotAfter window, widened by the skew on each side. A null NotAfter leaves the window
        // open-ended. For example, with NotBefore at 12:00, a CreatedAt of 11:56 passes because
        // 11:56 plus 5 minutes reaches 12:00, while 11:54 fails.
        if (now + MaximumClockSkew < key.NotBefore || (key.NotAfter is { } notAfter && now - MaximumClockSkew > notAfter) || root.CreatedAt + MaximumClockSkew < key.NotBefore || (key.NotAfter is { } late && root.CreatedAt - MaximumClockSkew > late)) return Reject(WorkspaceRevisionRootTrustFailureCodes.SigningKeyOutsideValidity, "The signing key is outside its configured validity window.");
        // A CreatedAt more than five minutes past now is rejected. For example, at 10:00 a
        // CreatedAt of 10:05 is accepted but 10:05:01 is not.
        if (root.CreatedAt > now + MaximumClockSkew) return Reject(WorkspaceRevisionRootTrustFailureCodes.RevisionCreatedInFuture, "The workspace revision creation time is in the future.");
        // The revision's own expiry gets the same grace, so a revision expiring at 10:00 is still
        // accepted at 10:04.
        if (root.NotAfter is { } expires && now - MaximumClockSkew > expires) return Reject(WorkspaceRevisionRootTrustFailureCodes.RevisionExpired, "The workspace revision has expired.");
        WorkspaceRevisionTrustKey.TryReadPublicKey(key.PublicKeySpki, out var keyBytes);
        try
        {
            // A CryptographicException from the key import or from VerifyRootSignature, or a
            // contract exception from the latter, becomes SignatureInvalid. Acceptance depends on
            // VerifyRootSignature returning without throwing.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(keyBytes, out var consumed);
            // The SPKI blob must be consumed exactly, so extra bytes after the key are treated as
            // an invalid signature.
            if (consumed != keyBytes.Length) throw new CryptographicException("The public key has trailing bytes.");
            WorkspaceRevisionCanonical.VerifyRootSignature(envelope, ecdsa);
        }
        catch (Exception exception) when (exception is CryptographicException or WorkspaceRevisionContractException) { return Reject(WorkspaceRevisionRootTrustFailureCodes.SignatureInvalid, "The workspace-revision root signature is invalid."); }
        // An accepted result carries no failure code and no message.
        return new WorkspaceRevisionRootTrustResult(true, null, null);
    }

    private static WorkspaceRevisionRootTrustResult Reject(string code, string message) => WorkspaceRevisionRootTrustResult.Reject(code, message);
}

/*
 * Converts capture lease, consumer, outcome and submission messages to and from UTF-8 JSON. Each
 * public Write/TryRead pair passes a byte limit and a validity rule to the shared generic Write
 * and Read. Read checks the document's shape, deserializes it under strict options, applies the
 * rule, then demands that the input match the typed value re-serialized in canonical form. Write
 * serializes a value and sends its own output back through Read, so it throws on anything the
 * reader would refuse. The private status validators decide which statuses may or must carry a
 * lease, an input or a receipt.
 */
namespace Talletix.Semantics.Execution;

using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.WorkspaceRevisions;

public static class EnterpriseCaptureLeaseTransport
{
    /// <summary>
    /// Per-message byte ceilings passed to Read; claim requests and renewal responses are held to 2
    /// KiB, while revision resolutions and input results may reach 2 MiB.
    /// </summary>
    public const int MaximumClaimBytes = 2048, MaximumRequestBytes = 16 * 1024;
    public const int MaximumClaimResponseBytes = 16 * 1024, MaximumRenewalResponseBytes = 2048;
    public const int MaximumResolutionBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The web defaults give camelCase names, but case-insensitive matching and string-encoded
    /// numbers are switched off. Unknown members and missing required constructor parameters make
    /// deserialization fail, and nesting is limited to 16.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, NumberHandling = JsonNumberHandling.Strict, MaxDepth = 16
    };

    /// <summary>
    /// Consumer status documents use a 24 KiB limit given inline.
    /// </summary>
    public static byte[] WriteConsumerStatus(EnterpriseCaptureConsumerStatus value)
        => Write(value, 24 * 1024, v => v.IsValid);

    public static bool TryReadConsumerStatus(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureConsumerStatus value)
        => Read(bytes, 24 * 1024, v => v.IsValid, out value);

    /// <summary>
    /// Consumer results allow up to 8 MiB, the largest limit in this class.
    /// </summary>
    public static byte[] WriteConsumerResult(EnterpriseCaptureConsumerResult value)
        => Write(value, 8 * 1024 * 1024, v => v.IsValid);

    public static bool TryReadConsumerResult(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureConsumerResult value)
        => Read(bytes, 8 * 1024 * 1024, v => v.IsValid,
            out value);

    public static byte[] WriteClaim(EnterpriseCaptureClaimRequest value)
        => Write(value, MaximumClaimBytes, v => v.IsValid);
    public static bool TryReadClaim(ReadOnlyMemory<byte> bytes, out EnterpriseCaptureClaimRequest value)
        => Read(bytes, MaximumClaimBytes, v => v.IsValid, out value);
    public static byte[] WriteRequest(EnterpriseCaptureLeaseRequest value)
        => Write(value, MaximumRequestBytes, v => v.IsValid);
    public static bool TryReadRequest(ReadOnlyMemory<byte> bytes, out EnterpriseCaptureLeaseRequest value)
        => Read(bytes, MaximumRequestBytes, v => v.IsValid, out value);
    public static byte[] WriteArtifactRequest(EnterpriseCaptureArtifactRequest value)
        => Write(value, MaximumRequestBytes, v => v.IsValid);
    public static bool TryReadArtifactRequest(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureArtifactRequest value)
        => Read(bytes, MaximumRequestBytes, v => v.IsValid, out value);
    public static byte[] WriteClaimResult(EnterpriseCaptureClaimResult value)
        => Write(value, MaximumClaimResponseBytes, ValidClaim);
    public static bool TryReadClaimResult(ReadOnlyMemory<byte> bytes, out EnterpriseCaptureClaimResult value)
        => Read(bytes, MaximumClaimResponseBytes, ValidClaim, out value);
    public static byte[] WriteInputResult(EnterpriseCaptureLeaseInputResult value)
        => Write(value, MaximumResolutionBytes, ValidInput);
    public static bool TryReadInputResult(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureLeaseInputResult value)
        => Read(bytes, MaximumResolutionBytes, ValidInput, out value);
    public static byte[] WriteRenewalResult(EnterpriseLeaseMutationResult value)
        => Write(value, MaximumRenewalResponseBytes, ValidRenewal);
    public static bool TryReadRenewalResult(ReadOnlyMemory<byte> bytes,
        out EnterpriseLeaseMutationResult value)
        => Read(bytes, MaximumRenewalResponseBytes, ValidRenewal, out value);
    public static byte[] WriteResolution(EnterpriseLeaseWorkspaceRevisionResolution value)
        => Write(value, MaximumResolutionBytes, ValidResolution);
    public static bool TryReadResolution(ReadOnlyMemory<byte> bytes,
        out EnterpriseLeaseWorkspaceRevisionResolution value)
        => Read(bytes, MaximumResolutionBytes, ValidResolution, out value);

    /// <summary>
    /// A present ClaimId must have SHA-256 form, and a malformed one fails inside the helper rather
    /// than returning false.
    /// </summary>
    private static bool ValidClaim(EnterpriseCaptureClaimResult value)
    {
        if (value.ClaimId is not null)
            WorkspaceRevisionHash.RequireSha256(value.ClaimId);
        // "claimed" requires a lease with a capture that matches that capture's own tenant.
        // "empty", "capacity" and "unavailable" require no lease. "recovery-required" requires no
        // lease and a ClaimId, so it is false when ClaimId is null. Any other status is false.
        return value.Status == "claimed"
            ? value.Lease?.Capture is not null &&
              EnterpriseCaptureWorkContract.MatchesLease(value.Lease.Capture.Revision.TenantId,
                  value.Lease)
            : value.Status is "empty"
                    or "capacity"
                    or "unavailable" ||
              value.Status == "recovery-required" && value.ClaimId is not null
                ? value.Lease is null
                : false;
    }
    /// <summary>
    /// "available" must carry a valid input and "unavailable" must carry none; every other status
    /// fails.
    /// </summary>
    private static bool ValidInput(EnterpriseCaptureLeaseInputResult value)
        => value.Status == "available"
            ? value.Input?.IsValid == true
            : value.Status == "unavailable" &&
              value.Input is null;

    private static bool ValidRenewal(EnterpriseLeaseMutationResult value)
    {
        // The lease id is checked as an identity of at most 128 characters before the state is
        // examined.
        WorkspaceRevisionText.RequireIdentity(value.LeaseId, 128);
        // Replays and reasons are never accepted. A refusal must say "unavailable" with no expiry.
        // An acceptance must say "active" with an expiry set to something other than
        // default(DateTimeOffset).
        return !value.IdempotentReplay && value.Reason is null && (value.Accepted switch
        {
            false => value.State == "unavailable" && value.ExpiresAt is null,
            true => value.State == "active" && value.ExpiresAt is not null &&
                value.ExpiresAt != default(DateTimeOffset),
        });
    }
    /// <summary>
    /// Rejection can only come from Validate failing, because this method otherwise always returns
    /// true.
    /// </summary>
    private static bool ValidResolution(EnterpriseLeaseWorkspaceRevisionResolution value)
    {
        value.Validate();
        return true;
    }

    private static byte[] Write<T>(T value, int maximum, Func<T, bool> validate) where T : class
    {
        // A null value is refused before serialization.
        if (value is null) throw new ArgumentException("Invalid capture transport value.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // The freshly serialized bytes get the full reader checks, including the size limit,
        // validation and canonical round trip, before they are returned.
        return Read<T>(bytes, maximum, validate, out _) ? bytes :
            throw new ArgumentException("Invalid or oversized capture transport value.");
    }
    private static bool Read<T>(ReadOnlyMemory<byte> bytes, int maximum, Func<T, bool> validate,
        out T result) where T : class
    {
        // Every early return leaves result null, and the caller should read it only when the
        // method returns true.
        result = null!;
        // The structural check runs on the raw bytes with the same byte maximum, before any typed
        // deserialization, and its element is kept for the canonical comparison below.
        if (!EnterpriseDocumentJson.TryReadObject(bytes, maximum, 16, 1024, maximum, 128, 128,
                out var element)) return false;
        try
        {
            // Deserializes from the original bytes rather than from the pre-checked element.
            var value = JsonSerializer.Deserialize<T>(bytes.Span, Json);
            if (value is null || !validate(value)) return false;
            // Re-serializing the parsed value and comparing canonical bytes with the input rejects
            // any document that does not encode exactly the value the type produces.
            var canonical = JsonSerializer.SerializeToElement(value, Json);
            if (!EnterpriseDocumentJson.CanonicalBytes(element).AsSpan()
                    .SequenceEqual(EnterpriseDocumentJson.CanonicalBytes(canonical))) return false;
            result = value;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
            or InvalidOperationException or WorkspaceRevisionContractException) { return false; }
    }
    /// <summary>
    /// HTTP capture submissions allow up to 6 MiB.
    /// </summary>
    public static byte[] WriteHttpSubmission(EnterpriseHttpCaptureSubmission value)
        => Write(value, 6 * 1024 * 1024, v => v.IsValid);
    public static bool TryReadHttpSubmission(ReadOnlyMemory<byte> bytes,
        out EnterpriseHttpCaptureSubmission value)
        => Read(bytes, 6 * 1024 * 1024, v => v.IsValid, out value);
    public static byte[] WriteFailure(EnterpriseCaptureFailureRequest value)
        => Write(value, MaximumRequestBytes, v => v.IsValid);
    public static bool TryReadFailure(ReadOnlyMemory<byte> bytes, out EnterpriseCaptureFailureRequest value)
        => Read(bytes, MaximumRequestBytes, v => v.IsValid, out value);
    public static byte[] WriteOutcomeRead(EnterpriseCaptureOutcomeReadRequest value)
        => Write(value, MaximumRequestBytes, v => v.IsValid);
    public static bool TryReadOutcomeRead(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureOutcomeReadRequest value)
        => Read(bytes, MaximumRequestBytes, v => v.IsValid, out value);
    public static byte[] WriteOutcome(EnterpriseCaptureOutcomeAcceptance value)
        => Write(value, MaximumRequestBytes, ValidOutcome);
    public static bool TryReadOutcome(ReadOnlyMemory<byte> bytes,
        out EnterpriseCaptureOutcomeAcceptance value)
        => Read(bytes, MaximumRequestBytes, ValidOutcome, out value);
    /// <summary>
    /// An accepted outcome needs a valid receipt. A refused one must have one of the five listed
    /// statuses and no receipt; the &amp;&amp; applies to the whole status pattern.
    /// </summary>
    private static bool ValidOutcome(EnterpriseCaptureOutcomeAcceptance value)
        => value.Accepted ? value.Receipt?.IsValid == true :
            value.Status is "pending"
                or "lease-denied"
                or "conflict"
                or "quota-exceeded"
                or "unavailable" &&
            value.Receipt is null;
}

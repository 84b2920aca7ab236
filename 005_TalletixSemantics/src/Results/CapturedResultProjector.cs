namespace Talletix.Semantics.Results;

/// <summary>
/// Builds the browser-independent captured-result projection from one
/// completed, durable execution record and its optional authenticated artifact bytes.
/// </summary>
public interface ICapturedResultProjector
{
    /// <summary>
    /// An input that breaks the core facts is rejected with CoreFactsInvalid rather than partly
    /// projected.
    /// </summary>
    CapturedResultProjectionOutcome Project(CapturedResultProjectionInput input);
}

/// <summary>
/// Oversized and Invalid content are reported states, not absence. Absent means no artifact bytes
/// were supplied.
/// </summary>
public static class CapturedResultContentStates
{
    public const string Absent = "absent";
    public const string Available = "available";
    public const string Invalid = "invalid";
    public const string Oversized = "oversized";
}

public static class CapturedResultProjectionLimits
{
    public const int MaximumIdentifierLength = 256;
    public const int MaximumCorrelationLength = 512;
    public const int MaximumCorrelationSourceBytes = 16 * 1024;
    public const int MaximumScriptPathLength = 512;
    public const int MaximumIdempotencyKeyBytes = 16 * 1024;
    /// <summary>
    /// Inline payloads stop at 256 KiB, while a reported size may be up to 1 GiB (1024^3), which
    /// still fits in an int.
    /// </summary>
    public const int MaximumInlinePayloadBytes = 256 * 1024;
    public const int MaximumReportedPayloadBytes = 1024 * 1024 * 1024;
    public const int MaximumPayloadDepth = 32;
    public const int MaximumPayloadNodes = 16_384;
    public const int MaximumPayloadPropertyNameLength = 256;
    public const int MaximumPayloadStringLength = 64 * 1024;
    public const int MaximumErrorMessageLength = 8192;
    public const int MaximumErrorJsonBytes = 16 * 1024;
    public const int MaximumSourceMetadataJsonBytes = 32 * 1024;
    public const int MaximumSourceMetadataTextLength = 2048;
    public const int MaximumSourceMetadataTaskNameLength = 256;
}

public static class CapturedResultProjectionRejectionCodes
{
    public const string CoreFactsInvalid = "captured-result-core-facts-invalid";
}

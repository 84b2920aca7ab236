/*
 * Turns one stored captured result into a projection of id, status, content state and byte count,
 * or rejects it. Project first runs CoreFactsValid and returns only the CoreFactsInvalid code on
 * null or failing input. It then classifies the inline payload. Only a present payload that is not
 * flagged or over the inline byte bound reaches PayloadValid, which parses it and lets Walk count
 * nodes and check lengths. Text and Bytes are the shared field checks, and every bound comes from
 * CapturedResultProjectionLimits.
 */
using System.Text;
using System.Text.Json;

namespace Talletix.Semantics.Results;

/// <summary>
/// Builds the browser-independent captured-result projection from one
/// completed, durable execution record and its optional authenticated artifact bytes.
/// </summary>
public interface ICapturedResultProjector
{
    CapturedResultProjectionOutcome Project(CapturedResultProjectionInput input);
}

/// <summary>
/// Checks the core facts of one stored captured result within the projection limits and reports
/// whether its inline payload is absent, available, oversized or invalid JSON. A payload is never
/// decoded beyond the inline bound.
/// </summary>
public sealed class CapturedResultProjector : ICapturedResultProjector
{
    public const int MaximumInlinePayloadBytes = CapturedResultProjectionLimits.MaximumInlinePayloadBytes;

    public CapturedResultProjectionOutcome Project(CapturedResultProjectionInput input)
    {
        // A null input and a failed core check give the same rejection, with no projection and no
        // sign of which fact failed.
        if (input is null || !CoreFactsValid(input))
            return new(null, CapturedResultProjectionRejectionCodes.CoreFactsInvalid);
        // Size is counted in UTF-8 bytes, not characters. A 100-character string of two-byte
        // characters such as é counts as 200 bytes.
        long? inlineBytes = input.PayloadJson is null ? null : Encoding.UTF8.GetByteCount(input.PayloadJson);
        // The size check comes before parsing, so a flagged or oversized payload is never parsed.
        // A null inlineBytes makes the comparison false, so an unflagged null payload falls
        // through to Absent.
        string content = input.PayloadTooLarge || inlineBytes > MaximumInlinePayloadBytes ? CapturedResultContentStates.Oversized
            : input.PayloadJson is null ? CapturedResultContentStates.Absent
            : PayloadValid(input.PayloadJson) ? CapturedResultContentStates.Available
            : CapturedResultContentStates.Invalid;
        // A reported PayloadBytes takes precedence over the measured inline size; with neither,
        // the count is null.
        return new(new CapturedResultProjection(input.ResultId, input.Status, content, input.PayloadBytes ?? inlineBytes), null);
    }

    /// <summary>
    /// The three identifiers must pass Text, and UpdatedAt may equal but not precede CreatedAt.
    /// Optional correlation values and ScriptPath may be null but not empty. Attempt and
    /// PayloadBytes must be null or non-negative, with PayloadBytes at most 1 GiB. The key, error
    /// and metadata JSON are bounded only by UTF-8 size.
    /// </summary>
    private static bool CoreFactsValid(CapturedResultProjectionInput input) =>
        Text(input.ResultId, CapturedResultProjectionLimits.MaximumIdentifierLength) &&
        Text(input.Status, CapturedResultProjectionLimits.MaximumIdentifierLength) &&
        Text(input.SourceKind, CapturedResultProjectionLimits.MaximumIdentifierLength) &&
        input.UpdatedAt >= input.CreatedAt &&
        Bytes(input.IdempotencyKey, CapturedResultProjectionLimits.MaximumIdempotencyKeyBytes) &&
        (input.ScriptPath is null || Text(input.ScriptPath, CapturedResultProjectionLimits.MaximumScriptPathLength)) &&
        new[] { input.TaskId, input.ToolName, input.QueueName, input.QueueItemKey, input.WorkflowName, input.RunId, input.LedgerItemId, input.Stage, input.State, input.PayloadRef }
            .All(static value => value is null || Text(value, CapturedResultProjectionLimits.MaximumCorrelationLength)) &&
        input.Attempt is null or >= 0 &&
        input.PayloadBytes is null or >= 0 and <= CapturedResultProjectionLimits.MaximumReportedPayloadBytes &&
        Bytes(input.ErrorJson, CapturedResultProjectionLimits.MaximumErrorJsonBytes) &&
        Bytes(input.SourceMetadataJson, CapturedResultProjectionLimits.MaximumSourceMetadataJsonBytes);

    /// <summary>The payload must parse within the depth bound and stay within the node, name and string bounds.</summary>
    private static bool PayloadValid(string json)
    {
        try
        {
            // Nesting beyond 32 levels makes Parse throw JsonException, which the catch below
            // reports as invalid. The document is disposed after the walk.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = CapturedResultProjectionLimits.MaximumPayloadDepth });
            // One counter is passed by reference through the whole recursion, so the node limit
            // counts the entire document, not each branch.
            int nodes = 0;
            return Walk(document.RootElement, ref nodes);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool Walk(JsonElement element, ref int nodes)
    {
        // Every element, including the root and each container, counts once before its kind is
        // checked, so the 16385th node fails.
        if (++nodes > CapturedResultProjectionLimits.MaximumPayloadNodes) return false;
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString()!.Length <= CapturedResultProjectionLimits.MaximumPayloadStringLength;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    if (!Walk(item, ref nodes)) return false;
                return true;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    if (property.Name.Length > CapturedResultProjectionLimits.MaximumPayloadPropertyNameLength || !Walk(property.Value, ref nodes)) return false;
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// A valid value is non-blank, within the length bound, has no leading or trailing whitespace
    /// and no control characters; for example a value starting with a space fails the trim
    /// comparison.
    /// </summary>
    private static bool Text(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value.Trim().Length == value.Length && !value.Any(char.IsControl);

    private static bool Bytes(string? value, int maximum) => value is null || Encoding.UTF8.GetByteCount(value) <= maximum;
}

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

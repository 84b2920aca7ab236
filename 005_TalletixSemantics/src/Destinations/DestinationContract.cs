/*
 * Parses, checks and applies a contract that names which fields of a JSON payload are copied into
 * ledger metadata. TryParse builds a contract from a strict JSON object and passes it through
 * IsValid, the same check Project runs first. Project reads each contracted field, or the four
 * default fields when no contract is given, and keeps only non-empty strings, numbers and booleans
 * within the length limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Talletix.Semantics.Destinations;

public sealed record DestinationLedgerMetadataContract(
    int SchemaVersion,
    IReadOnlyList<string> Fields);

/// <summary>
/// Undeclared payload metadata never fails the workflow and never enters the
/// queue payload. Contracted fields take precedence over legacy defaults.
/// </summary>
public static class DestinationLedgerMetadataProjector
{
    private static readonly string[] DefaultFields = ["title", "linkText", "label", "url"];
    /// <summary>
    /// Matched case-insensitively, so "QueueName" is rejected as well as "queueName", although
    /// Project looks fields up case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ReservedFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "source",
        "pipelineRunId",
        "pipelineId",
        "extractorId",
        "certificationRunId",
        "destinationId",
        "queueName",
        "queuePayload",
        "queue",
        "workflow",
        "workflowName",
        "workflowRunId",
        "workflowItemId",
        "runId",
        "itemId",
    };

    public const int MaximumFields = 32;
    public const int MaximumScalarLength = 2048;

    /// <summary>
    /// A null contract is valid and selects the defaults. Because &amp;&amp; binds tighter than ||,
    /// a non-null contract must pass every check, and ordinal Distinct treats "title" and "Title"
    /// as different names.
    /// </summary>
    public static bool IsValid(DestinationLedgerMetadataContract? contract)
        => contract is null || contract.SchemaVersion == 1
            && contract.Fields is { Count: <= MaximumFields }
            && contract.Fields.All(IsValidField)
            && contract.Fields.Distinct(StringComparer.Ordinal).Count() == contract.Fields.Count;

    /// <summary>
    /// "_id2" passes, while "2id" and "item-id" fail.
    /// </summary>
    private static bool IsValidField(string? field)
        => field is { Length: > 0 and <= 128 }
            && (char.IsAsciiLetter(field[0]) || field[0] == '_')
            && field.All(character => char.IsAsciiLetterOrDigit(character) || character == '_')
            && !ReservedFields.Contains(field);

    public static bool TryParse(JsonElement element, out DestinationLedgerMetadataContract? contract)
    {
        contract = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Any other property, or either expected one appearing twice, rejects the whole
            // object.
            if (property.Name is not ("schemaVersion" or "fields") || !seen.Add(property.Name))
            {
                return false;
            }
        }

        // A version such as 1.5, or one beyond Int32, fails here, and the array length is capped
        // before any element is read.
        if (!element.TryGetProperty("schemaVersion", out var versionElement)
            || versionElement.ValueKind != JsonValueKind.Number
            || !versionElement.TryGetInt32(out var schemaVersion)
            || !element.TryGetProperty("fields", out var fieldsElement)
            || fieldsElement.ValueKind != JsonValueKind.Array
            || fieldsElement.GetArrayLength() > MaximumFields)
        {
            return false;
        }

        var fields = new List<string>();
        foreach (var field in fieldsElement.EnumerateArray())
        {
            if (field.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            fields.Add(field.GetString()!);
        }

        var parsed = new DestinationLedgerMetadataContract(schemaVersion, fields.ToArray());
        // A contract with version 2 or a repeated field is well-formed JSON but still fails here,
        // leaving contract null.
        if (!IsValid(parsed))
        {
            return false;
        }

        contract = parsed;
        return true;
    }

    public static IReadOnlyDictionary<string, JsonElement> Project(
        JsonElement payload,
        DestinationLedgerMetadataContract? contract = null)
    {
        if (!IsValid(contract))
        {
            throw new ArgumentException(
                $"Ledger metadata requires version 1 and bounded, unique, non-reserved field names.",
                nameof(contract));
        }

        var projected = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A payload that is not an object yields an empty result instead of an error.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return projected;
        }

        var fields = contract?.Fields ?? DefaultFields;
        foreach (var field in fields)
        {
            if (!payload.TryGetProperty(field, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                // After trimming, "  " is dropped and a 3000-character value keeps its first 2048
                // characters.
                var text = value.GetString()?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                projected[field] = JsonSerializer.SerializeToElement(
                    text.Length <= MaximumScalarLength ? text : text[..MaximumScalarLength]);
            }
            else if (value.ValueKind is JsonValueKind.Number
                or JsonValueKind.True
                or JsonValueKind.False
                && value.GetRawText().Length <= MaximumScalarLength)
            {
                // Numbers and booleans longer than the limit are dropped rather than cut, and
                // null, object and array values are skipped. Clone keeps the value usable after
                // the payload's document is disposed.
                projected[field] = value.Clone();
            }
        }

        return projected;
    }
}

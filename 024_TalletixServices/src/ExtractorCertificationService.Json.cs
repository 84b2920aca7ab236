using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The statuses that make an extractor healthy (ExtractorCertificationClassification.IsHealthy).</summary>
    private static readonly HashSet<string> HealthyStatuses = new(StringComparer.Ordinal)
    {
        ExtractorCertificationStatuses.Qualified,
        ExtractorCertificationStatuses.QualifiedEmpty
    };

    /// <summary>The statuses that prove the extractor or its source wrong; the rest leave health inconclusive.</summary>
    private static readonly HashSet<string> BrokenStatuses = new(StringComparer.Ordinal)
    {
        ExtractorCertificationStatuses.SourceDataBad,
        ExtractorCertificationStatuses.SiteChanged,
        ExtractorCertificationStatuses.Blocked,
        ExtractorCertificationStatuses.NavigationFailed,
        ExtractorCertificationStatuses.ScriptBug
    };

    private static string HealthFor(string status)
        => HealthyStatuses.Contains(status) ? ExtractorCertificationHealthStates.Healthy
            : BrokenStatuses.Contains(status) ? ExtractorCertificationHealthStates.Broken
            : status == ExtractorCertificationStatuses.NotCertifiable ? ExtractorCertificationHealthStates.NotCertifiable
            : ExtractorCertificationHealthStates.Inconclusive;

    /// <summary>The operator's next step for a result; null when the extractor qualified.</summary>
    private static string? CreateActionNeeded(CertificationResultMaterial material) => material.Status switch
    {
        "qualified" or "qualified_empty" => null,
        "script_bug" => "Fix the extractor script; it failed or returned no usable result.",
        "site_changed" => "Update the extractor's selectors; the page no longer matches them.",
        "blocked" => "Review access to the source; it refused the extractor.",
        "navigation_failed" => "Check the source URL and that the site is reachable.",
        "source_data_bad" => "Check the source data; the page or record is missing or invalid.",
        "timeout" => "Raise the timeout or reduce the certification scope, then certify again.",
        "not_certifiable" => "Make the extractor certifiable: enable it and give it an implementation.",
        "cancelled" => "Certify again; the run was cancelled.",
        _ => "Certify again with page or source evidence so the result can be judged."
    };

    private static string? TrimToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? TruncateOrNull(string? value, int maxLength)
        => value is null ? null : value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>Cuts to at most maxLength UTF-16 code units without splitting a surrogate pair.</summary>
    private static string TruncateUtf16(string value, int maxLength)
    {
        if (value.Length <= maxLength) return value;
        var length = Math.Max(0, maxLength);
        if (length > 0 && char.IsHighSurrogate(value[length - 1])) length--;
        return value[..length];
    }

    /// <summary>The first of the named properties that is present and not null.</summary>
    private static JsonElement? ReadElement(JsonElement? root, params string[] names)
    {
        if (root is not { ValueKind: JsonValueKind.Object } value) return null;
        foreach (var name in names)
        {
            if (value.TryGetProperty(name, out var property) && property.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                return property;
        }
        return null;
    }

    /// <summary>The first of the named properties that is a non-blank string, trimmed.</summary>
    private static string? ReadString(JsonElement? root, params string[] names)
    {
        if (root is not { ValueKind: JsonValueKind.Object } value) return null;
        foreach (var name in names)
        {
            if (value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String && TrimToNull(property.GetString()) is { } text)
                return text;
        }
        return null;
    }

    private static string? ReadStringAny(JsonElement? first, JsonElement? second, params string[] names)
        => ReadString(first, names) ?? ReadString(second, names);

    /// <summary>The first of the named properties that is a JSON boolean, looked up in root before evidence.</summary>
    private static bool? ReadBool(JsonElement root, JsonElement? evidence, params string[] names)
    {
        foreach (var element in new[] { (JsonElement?)root, evidence })
        {
            if (element is not { ValueKind: JsonValueKind.Object } value) continue;
            foreach (var name in names)
            {
                if (value.TryGetProperty(name, out var property) && property.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return property.GetBoolean();
            }
        }
        return null;
    }

    /// <summary>A script that returns one array value is read as that value.</summary>
    private static JsonElement UnwrapSingleReturnArray(JsonElement element)
        => element.ValueKind == JsonValueKind.Array && element.GetArrayLength() == 1 ? element[0] : element;

    private static JsonElement? SanitizeJsonValue(JsonElement? value)
        => value is { } element ? SanitizeJsonValue(element, 0) : null;

    /// <summary>"sha256:" and the hex digest of the extractor id and its effective input.</summary>
    private static string CreateInputSignature(string extractorId, JsonElement? input)
        => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(extractorId + "\n" + (input?.GetRawText() ?? "null"))));

    /// <summary>
    /// Turns a script return value (dictionaries, lists and primitives as the engines hand them out)
    /// into something JsonSerializer writes; any other object is written as its text.
    /// </summary>
    private static object? ToJsonSafeValue(object? value) => value switch
    {
        null or string or bool or JsonElement => value,
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => value,
        IDictionary dictionary => dictionary.Keys.Cast<object>().ToDictionary(key => key.ToString() ?? string.Empty, key => ToJsonSafeValue(dictionary[key])),
        IEnumerable sequence => sequence.Cast<object?>().Select(ToJsonSafeValue).ToList(),
        _ => value.ToString()
    };
}

using System.Text.Json;

namespace Talletix.Services;

/// <summary>
/// The text and string-list fields the workspace manifest readers take from a JSON object: blank
/// strings count as absent, and what is kept is trimmed.
/// </summary>
internal static class WorkspaceManifestJson
{
    public static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    public static IReadOnlyList<string> List(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                .Select(item => item.GetString()!.Trim())
                .ToList()
            : [];
}

/*
 * Loads destinations.json from a workspace through a replaceable file system and turns each array
 * entry into a destination record with diagnostics. Load handles the file as a whole, including
 * the version and duplicate ids, while Read builds one record and reports that record's missing id
 * or kind. Text and List pull trimmed strings and string arrays out of JSON elements. Only JSON
 * syntax errors are caught and turned into diagnostics. Records with errors are still returned, so
 * callers decide readiness from the issues.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Destinations;
using DestinationInputContract = Talletix.Data.DestinationInputContract;

namespace Talletix.Services;

/// <summary>
/// Reads the workspace's destinations.json (version 1, a "destinations" array) into destination
/// records; each entry needs an id and a kind, and a duplicate id is an error.
/// </summary>
public sealed class DestinationManifestRepository(IFileSystem? fileSystem = null)
{
    public const string RelativePath = "destinations.json";

    /// <summary>
    /// Without a file system the repository reads the real disk.
    /// </summary>
    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    public DestinationManifestLoadResult Load(Workspace? workspace)
    {
        // With no workspace the bare relative path is reported, and the early return below treats
        // the file as missing.
        var path = workspace?.GetAbsolutePath(RelativePath) ?? RelativePath;
        var empty = new DestinationManifest(0, []);
        // A missing file or a missing workspace is not an error: Exists is false and there are no
        // issues.
        if (workspace is null || !_fileSystem.FileExists(path)) return new(path, false, empty, [], []);

        var issues = new List<DestinationDiagnostic>();
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(_fileSystem.ReadAllText(path));
            // The root is cloned because the JsonDocument is disposed at the end of this block,
            // after which its elements could no longer be read.
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            // Only JSON syntax errors are caught here; an exception thrown while reading the file
            // reaches the caller.
            issues.Add(new(DestinationDiagnosticSeverity.Error, "destinations.json is not valid JSON: " + ex.Message, Field: "manifest"));
            return new(path, true, empty, [], issues);
        }

        // A non-object root, a missing version or a non-integer version all read as 0, which fails
        // the check below. Loading still goes on, so destinations are reported even when the
        // version is bad.
        var version = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("version", out var v) && v.TryGetInt32(out var number) ? number : 0;
        if (version != 1) issues.Add(new(DestinationDiagnosticSeverity.Error, "The destination manifest version must be 1.", Field: "version"));
        // If "destinations" is absent or is not an array, the manifest has no entries and no issue
        // is added for that.
        var entries = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("destinations", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToArray()
            : [];

        var records = new List<DestinationRecord>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            // Each record's own issues are added before the duplicate check, so a duplicate's
            // missing kind is still reported.
            var record = Read(entry);
            if (record.Issues.Count > 0) issues.AddRange(record.Issues);
            // The first entry with a given id wins, and later ones with the same id in any letter
            // case are left out of the records. Entries with no id are never counted as
            // duplicates, so several id-less entries all stay.
            if (record.Id.Length > 0 && !seen.Add(record.Id))
            {
                issues.Add(new(DestinationDiagnosticSeverity.Error, $"Destination id '{record.Id}' is declared more than once.", record.Id, "id"));
                continue;
            }

            records.Add(record);
        }

        // The manifest keeps every raw entry, duplicates included, while the record list holds
        // only the kept ones.
        return new(path, true, new DestinationManifest(version, entries), records, issues);
    }

    private static DestinationRecord Read(JsonElement entry)
    {
        var id = Text(entry, "id") ?? string.Empty;
        var kind = Text(entry, "kind") ?? string.Empty;
        var issues = new List<DestinationDiagnostic>();
        // A missing id or kind is an error on the record, but the record is still built with an
        // empty string in its place.
        if (id.Length == 0) issues.Add(new(DestinationDiagnosticSeverity.Error, "A destination has no id.", null, "id"));
        if (kind.Length == 0) issues.Add(new(DestinationDiagnosticSeverity.Error, $"Destination '{id}' has no kind.", id, "kind"));

        DestinationInputContract? input = null;
        if (entry.TryGetProperty("input", out var inputElement) && inputElement.ValueKind == JsonValueKind.Object)
        {
            // When schemaPath is absent, a string "schema" is used as the schema path, while an
            // object "schema" marks an inline schema instead.
            input = new DestinationInputContract(
                Text(inputElement, "schemaPath") ?? Text(inputElement, "schema"),
                Text(inputElement, "type"),
                Text(inputElement, "itemType"),
                Text(inputElement, "collectionType"),
                List(inputElement, "requiredFields"),
                List(inputElement, "aliases"),
                inputElement.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Object);
        }

        DestinationMutationContract? mutation = null;
        if (entry.TryGetProperty("mutation", out var m) && m.ValueKind == JsonValueKind.Object)
        {
            mutation = new DestinationMutationContract(Text(m, "kind") ?? string.Empty, Text(m, "description"), Text(m, "workflowStage"),
                Text(m, "key"), Text(m, "dedupeKey"), Text(m, "itemKey"), Text(m, "itemKeyTemplate"), Text(m, "queueGroup"));
        }

        // Secret entries that are not objects or have no name are dropped. A secret is required
        // unless "required" is the JSON literal false, so "required": "no" still counts as
        // required.
        var secrets = entry.TryGetProperty("requiredSecrets", out var s) && s.ValueKind == JsonValueKind.Array
            ? s.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object && Text(item, "name") is not null)
                .Select(item => new DestinationSecretRequirement(Text(item, "name")!, Text(item, "alias"), Text(item, "purpose"),
                    !item.TryGetProperty("required", out var required) || required.ValueKind != JsonValueKind.False))
                .ToArray()
            : [];

        // Label falls back to the id and status falls back to "active", so an entry with no status
        // is treated as active by the contract service.
        return new DestinationRecord(id, kind, Text(entry, "label") ?? id, Text(entry, "description"), Text(entry, "workflowName") ?? string.Empty,
            Text(entry, "status") ?? "active", List(entry, "tags"), Text(entry, "target"), input, mutation,
            List(entry, "requiredCapabilities"), List(entry, "requiredPolicyCategories"), secrets, issues);
    }

    /// <summary>
    /// Property names must match exactly as written. A blank or non-string value reads as null, and
    /// any other value is trimmed.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    /// <summary>
    /// Non-string items are skipped, and the strings that are kept are not trimmed and may be
    /// empty.
    /// </summary>
    private static IReadOnlyList<string> List(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : [];
}

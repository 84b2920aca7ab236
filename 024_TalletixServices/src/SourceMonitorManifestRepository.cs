using System.Text.Json;
using Talletix.Data;
using FamilyResolver = Talletix.Semantics.Extractors.ExtractorExecutionFamilyResolver;
using static Talletix.Services.WorkspaceManifestJson;

namespace Talletix.Services;

/// <summary>
/// Reads monitors.json at the workspace root: {"version": 1, "targets": [{"id", "label",
/// "profile", "description", "source": {"kind", "url", "label", "description", "tags"},
/// "implementationKind", "implementationPath", "implementationExport", "language", "timeoutMs",
/// "maxEvidenceBytes", "maxSignals", "signalKeys", "monitoring": {"enabled", "mode",
/// "intervalMinutes", "maxConsecutiveFailures"}, "tags", "sideEffects", "requiresBrowser"}]}.
/// Targets without an id, and repeated ids, are left out with an error issue; monitoring values
/// a target leaves out come from the built-in default policy.
/// </summary>
public sealed class SourceMonitorManifestRepository(IFileSystem? fileSystem = null)
{
    public const string ManifestFileName = "monitors.json";
    public const int DefaultTimeoutMs = 30_000;
    public const int DefaultMaxEvidenceBytes = 256 * 1024;
    public const int DefaultMaxSignals = 50;

    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    public SourceMonitorLoadResult Load(Workspace? workspace)
    {
        var path = workspace?.GetAbsolutePath(ManifestFileName) ?? ManifestFileName;
        if (workspace is null || !_fileSystem.FileExists(path)) return new(path, false, null, [], []);

        var issues = new List<SourceMonitorIssue>();
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(_fileSystem.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            issues.Add(new(SourceMonitorIssueSeverity.Error, "Invalid JSON: " + ex.Message, SourcePath: ManifestFileName));
            return new(path, true, null, [], issues);
        }

        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("targets", out var targetsElement) || targetsElement.ValueKind != JsonValueKind.Array)
        {
            issues.Add(new(SourceMonitorIssueSeverity.Error, "monitors.json needs a \"targets\" array.", Field: "targets", SourcePath: ManifestFileName));
            return new(path, true, null, [], issues);
        }
        var version = root.TryGetProperty("version", out var v) && v.TryGetInt32(out var n) ? n : 0;
        if (version != 1)
            issues.Add(new(SourceMonitorIssueSeverity.Warning, $"Unsupported monitors.json version {version}; version 1 is expected.", Field: "version", SourcePath: ManifestFileName));

        var rawTargets = targetsElement.EnumerateArray().ToList();
        var records = new List<SourceMonitorRecord>();
        for (var index = 0; index < rawTargets.Count; index++)
        {
            var target = rawTargets[index];
            var id = Text(target, "id");
            if (id is null)
            {
                issues.Add(new(SourceMonitorIssueSeverity.Error, "A target without an id was skipped.", TargetIndex: index, Field: "id", SourcePath: ManifestFileName));
                continue;
            }
            if (records.Any(record => string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                issues.Add(new(SourceMonitorIssueSeverity.Error, $"Target id '{id}' is declared twice; the later one was skipped.", id, index, "id", ManifestFileName));
                continue;
            }
            var record = ToRecord(workspace, target, id, index);
            issues.AddRange(record.Issues);
            records.Add(record);
        }
        return new(path, true, new SourceMonitorManifest(version, rawTargets), records, issues);
    }

    private SourceMonitorRecord ToRecord(Workspace workspace, JsonElement target, string id, int index)
    {
        var issues = new List<SourceMonitorIssue>();
        var implementationPath = Text(target, "implementationPath");
        string? resolved = null;
        var safe = false;
        if (implementationPath is not null)
        {
            var fullPath = Path.GetFullPath(Path.Combine(workspace.RootPath, implementationPath));
            safe = !Path.IsPathRooted(implementationPath) && workspace.ContainsPath(fullPath);
            if (!safe)
                issues.Add(new(SourceMonitorIssueSeverity.Error, $"Implementation path '{implementationPath}' leaves the workspace.", id, index, "implementationPath", ManifestFileName));
            else if (_fileSystem.FileExists(fullPath))
                resolved = fullPath;
            else
                issues.Add(new(SourceMonitorIssueSeverity.Warning, $"Implementation file '{implementationPath}' was not found.", id, index, "implementationPath", ManifestFileName));
        }

        var source = target.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Object
            ? new ExtractorSourceMetadata(Text(s, "kind") ?? "web", Text(s, "url"), Text(s, "label"), Text(s, "description"), List(s, "tags"))
            : new ExtractorSourceMetadata("web", null, null, null, []);
        var profile = Text(target, "profile") ?? "default";
        var requiresBrowser = target.TryGetProperty("requiresBrowser", out var browser) && browser.ValueKind == JsonValueKind.True;

        return new SourceMonitorRecord(
            id,
            Text(target, "label") ?? id,
            ManifestFileName,
            profile,
            Text(target, "description"),
            source,
            Text(target, "implementationKind") ?? "script",
            implementationPath,
            Text(target, "implementationExport"),
            Text(target, "language"),
            resolved,
            safe,
            resolved is not null,
            FamilyResolver.Resolve(profile, List(target, "sideEffects"), requiresBrowser),
            PositiveInt(target, "timeoutMs") ?? DefaultTimeoutMs,
            PositiveInt(target, "maxEvidenceBytes") ?? DefaultMaxEvidenceBytes,
            PositiveInt(target, "maxSignals") ?? DefaultMaxSignals,
            List(target, "signalKeys"),
            ReadPolicy(target, id),
            List(target, "tags"),
            issues);
    }

    /// <summary>Each value the target's "monitoring" object sets overrides the default policy.</summary>
    private static MonitoringPolicy ReadPolicy(JsonElement target, string id)
    {
        var policy = MonitoringPolicy.Default;
        if (!target.TryGetProperty("monitoring", out var m) || m.ValueKind != JsonValueKind.Object) return policy;
        return policy with
        {
            Enabled = m.TryGetProperty("enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False ? enabled.GetBoolean() : policy.Enabled,
            Mode = Text(m, "mode") ?? policy.Mode,
            IntervalMinutes = PositiveInt(m, "intervalMinutes") ?? policy.IntervalMinutes,
            MaxConsecutiveFailures = PositiveInt(m, "maxConsecutiveFailures") ?? policy.MaxConsecutiveFailures,
            Sources = [.. policy.Sources, new MonitoringPolicySource("manifest", id, ManifestFileName)]
        };
    }

    private static int? PositiveInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number > 0 ? number : null;
}

/*
 * Load gathers definitions from the manifest first, in array order, then from descriptor files
 * sorted case-insensitively by path. It merges each definition with its profile, drops definitions
 * without an id and later duplicates, and turns the rest into records. Because the manifest comes
 * first, a manifest extractor wins over a descriptor file with the same id. Among files, the one
 * earlier in path order wins. Problems become issues in the result instead of exceptions, except
 * for failures other than invalid JSON.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Semantics.Extractors;
using ExtractorDescriptorIssueSeverity = Talletix.Data.ExtractorDescriptorIssueSeverity;
using ExtractorSourceMetadata = Talletix.Data.ExtractorSourceMetadata;

namespace Talletix.Services;

/// <summary>
/// Reads a workspace's extractor descriptors: extractors.json at the root ({"version": 1,
/// "profiles": {name: definition}, "extractors": [definition, ...]}) and every *.extractor.json
/// file (one definition each). A definition takes the members it leaves out from its profile.
/// Implementation paths are resolved from the declaring file's folder and must stay inside the
/// workspace.
/// </summary>
public sealed class ExtractorDescriptorManifestRepository(IFileSystem? fileSystem = null)
{
    public const string ManifestFileName = "extractors.json";
    private const string DescriptorFilePattern = "*.extractor.json";
    /// <summary>
    /// Web defaults read property names case-insensitively in camelCase; JSON comments are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };

    /// <summary>
    /// Any IFileSystem can be given; without one the physical disk is used.
    /// </summary>
    private readonly IFileSystem _fileSystem = fileSystem ?? new PhysicalFileSystem();

    /// <summary>
    /// A manifest without a version member gets Version 0, which then raises the
    /// unsupported-version warning.
    /// </summary>
    private sealed record ManifestDocument(int Version, Dictionary<string, ExtractorDescriptorDefinition>? Profiles, List<ExtractorDescriptorDefinition>? Extractors);

    public ExtractorDescriptorLoadResult Load(Workspace? workspace)
    {
        var empty = new ExtractorDescriptorManifest(0);
        // With no workspace, the result carries the bare file name rather than an absolute path.
        if (workspace is null) return new(ManifestFileName, false, empty, [], []);

        var manifestPath = workspace.GetAbsolutePath(ManifestFileName);
        // Files are searched in all subfolders. The sort fixes their order, so the choice between
        // duplicate ids does not depend on how the file system enumerates them.
        var descriptorFiles = _fileSystem.GetFiles(workspace.RootPath, DescriptorFilePattern, SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var manifestExists = _fileSystem.FileExists(manifestPath);
        // Here the absolute manifest path is reported, unlike the null-workspace case above.
        if (!manifestExists && descriptorFiles.Count == 0) return new(manifestPath, false, empty, [], []);

        var issues = new List<ExtractorDescriptorIssue>();
        var manifest = empty;
        var definitions = new List<(ExtractorDescriptorDefinition Definition, string Path, int Index)>();
        if (manifestExists)
        {
            // If the manifest is invalid JSON, the manifest stays empty. Every descriptor file
            // that names a profile then gets an unknown-profile error.
            var document = Parse<ManifestDocument>(manifestPath, workspace, issues);
            if (document is not null)
            {
                manifest = new ExtractorDescriptorManifest(document.Version, document.Profiles);
                // Other versions are still loaded; they only produce a warning.
                if (document.Version != 1)
                    issues.Add(new(ExtractorDescriptorIssueSeverity.Warning, $"Unsupported extractors.json version {document.Version}; version 1 is expected.", Field: "version", SourcePath: ManifestFileName));
                // The index is the position in the extractors array. Definitions from descriptor
                // files always use index 0.
                definitions.AddRange((document.Extractors ?? []).Select((definition, index) => (definition, manifestPath, index)));
            }
        }
        foreach (var file in descriptorFiles)
        {
            // A file that holds JSON null deserializes to null and is skipped without an issue.
            if (Parse<ExtractorDescriptorDefinition>(file, workspace, issues) is { } definition)
                definitions.Add((definition, file, 0));
        }

        var records = new List<ExtractorDescriptorRecord>();
        foreach (var (authored, path, index) in definitions)
        {
            var sourcePath = workspace.GetRelativePath(path);
            // Merge copies neither Id nor Name from the profile, so the id check below always sees
            // the definition's own id.
            var definition = Merge(authored, manifest.Profiles, sourcePath, index, issues);
            if (string.IsNullOrWhiteSpace(definition.Id))
            {
                issues.Add(new(ExtractorDescriptorIssueSeverity.Error, "An extractor without an id was skipped.", ExtractorIndex: index, Field: "id", SourcePath: sourcePath));
                continue;
            }
            // The first declaration of an id is kept, compared case-insensitively.
            if (records.Any(record => string.Equals(record.Id, definition.Id, StringComparison.OrdinalIgnoreCase)))
            {
                issues.Add(new(ExtractorDescriptorIssueSeverity.Error, $"Extractor id '{definition.Id}' is declared twice; the later one was skipped.", definition.Id, index, "id", sourcePath));
                continue;
            }
            // Implementation paths resolve from the declaring file's folder: the root for the
            // manifest, the file's own folder for descriptor files.
            records.Add(ToRecord(definition, workspace, Path.GetDirectoryName(path)!, sourcePath, index, issues));
        }
        // Exists is true here even when only descriptor files were found and the manifest path
        // does not exist.
        return new(manifestPath, true, manifest, records, issues);
    }

    private T? Parse<T>(string path, Workspace workspace, List<ExtractorDescriptorIssue> issues) where T : class
    {
        try
        {
            // Only JsonException is caught, so read failures from the file system propagate to the
            // caller.
            return JsonSerializer.Deserialize<T>(_fileSystem.ReadAllText(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            issues.Add(new(ExtractorDescriptorIssueSeverity.Error, "Invalid JSON: " + ex.Message, SourcePath: workspace.GetRelativePath(path)));
            return null;
        }
    }

    /// <summary>Members the extractor leaves out come from its profile; an unknown profile is an error.</summary>
    private static ExtractorDescriptorDefinition Merge(
        ExtractorDescriptorDefinition definition,
        IReadOnlyDictionary<string, ExtractorDescriptorDefinition>? profiles,
        string sourcePath,
        int index,
        List<ExtractorDescriptorIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(definition.Profile)) return definition;
        if (profiles is null || !profiles.TryGetValue(definition.Profile, out var profile))
        {
            issues.Add(new(ExtractorDescriptorIssueSeverity.Error, $"Unknown profile '{definition.Profile}'.", definition.Id, index, "profile", sourcePath));
            return definition;
        }
        // Only null members inherit. A definition's own empty array or false value overrides the
        // profile: Tags [] with profile Tags ["x"] stays [].
        return definition with
        {
            Enabled = definition.Enabled ?? profile.Enabled,
            Certifiable = definition.Certifiable ?? profile.Certifiable,
            SourceKind = definition.SourceKind ?? profile.SourceKind,
            ImplementationKind = definition.ImplementationKind ?? profile.ImplementationKind,
            Language = definition.Language ?? profile.Language,
            ImplementationPath = definition.ImplementationPath ?? profile.ImplementationPath,
            ImplementationExport = definition.ImplementationExport ?? profile.ImplementationExport,
            InputSchemaPath = definition.InputSchemaPath ?? profile.InputSchemaPath,
            OutputSchemaPath = definition.OutputSchemaPath ?? profile.OutputSchemaPath,
            TargetDomains = definition.TargetDomains ?? profile.TargetDomains,
            SideEffects = definition.SideEffects ?? profile.SideEffects,
            Tags = definition.Tags ?? profile.Tags,
            DocumentTargets = definition.DocumentTargets ?? profile.DocumentTargets,
            Description = definition.Description ?? profile.Description,
            WorkflowName = definition.WorkflowName ?? profile.WorkflowName,
            WorkerQueueName = definition.WorkerQueueName ?? profile.WorkerQueueName,
            Maturity = definition.Maturity ?? profile.Maturity
        };
    }

    private ExtractorDescriptorRecord ToRecord(
        ExtractorDescriptorDefinition definition,
        Workspace workspace,
        string declaringFolder,
        string sourcePath,
        int index,
        List<ExtractorDescriptorIssue> issues)
    {
        var id = definition.Id!.Trim();
        var implementationPath = definition.ImplementationPath?.Trim();
        var safe = true;
        var exists = false;
        if (!string.IsNullOrEmpty(implementationPath))
        {
            // Relative segments such as ".." are allowed while the result stays inside. For
            // example, "../shared/x.js" declared in root/sites/a resolves to
            // root/sites/shared/x.js.
            var fullPath = Path.GetFullPath(Path.Combine(declaringFolder, implementationPath));
            // A rooted path is rejected even when it points inside the workspace.
            safe = !Path.IsPathRooted(implementationPath) && workspace.ContainsPath(fullPath);
            // Existence is checked only for a path that stays inside. A blank path leaves safe
            // true and exists false, and adds no issue.
            exists = safe && _fileSystem.FileExists(fullPath);
            if (!safe)
                issues.Add(new(ExtractorDescriptorIssueSeverity.Error, $"Implementation path '{implementationPath}' leaves the workspace.", id, index, "implementationPath", sourcePath));
            else if (!exists)
                issues.Add(new(ExtractorDescriptorIssueSeverity.Warning, $"Implementation file '{implementationPath}' was not found.", id, index, "implementationPath", sourcePath));
        }

        var targetDomains = definition.TargetDomains ?? [];
        // Absent members take these defaults: Enabled true, Certifiable false, source kind
        // "workspace", and Domain as the first target domain or null. In LinkedCertificationRefs,
        // targets missing a role or extractor id are skipped, and for a repeated role the first
        // target wins. Roles compare ordinally, so "detail" and "Detail" are kept apart.
        return new ExtractorDescriptorRecord
        {
            Id = id,
            Label = string.IsNullOrWhiteSpace(definition.Name) ? id : definition.Name.Trim(),
            SourcePath = sourcePath,
            Profile = definition.Profile,
            Domain = targetDomains.FirstOrDefault(),
            Description = definition.Description,
            WorkflowName = definition.WorkflowName,
            WorkerQueueName = definition.WorkerQueueName,
            Maturity = definition.Maturity ?? string.Empty,
            Enabled = definition.Enabled ?? true,
            Certifiable = definition.Certifiable ?? false,
            Source = new ExtractorSourceMetadata(definition.SourceKind ?? "workspace", null, null, null, null),
            LinkedCertificationRefs = (definition.DocumentTargets ?? [])
                .Where(target => !string.IsNullOrWhiteSpace(target.Role) && !string.IsNullOrWhiteSpace(target.ExtractorId))
                .GroupBy(target => target.Role!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().ExtractorId!, StringComparer.Ordinal),
            ImplementationKind = definition.ImplementationKind,
            ImplementationPath = implementationPath,
            ImplementationExport = definition.ImplementationExport,
            Language = definition.Language,
            InputSchemaPath = definition.InputSchemaPath?.Trim(),
            OutputSchemaPath = definition.OutputSchemaPath?.Trim(),
            ImplementationPathIsSafe = safe,
            ImplementationPathExists = exists,
            TargetDomains = targetDomains,
            SideEffects = definition.SideEffects ?? [],
            Tags = definition.Tags ?? []
        };
    }
}

/*
 * Render does the work behind every entry point. It loads pipelines.json, builds the candidate
 * pipeline, collects blockers and warnings, and serializes the whole manifest with the pipeline
 * either replacing its namesake or appended. Draft returns that result, and Diff adds a line diff
 * and a hash comparison. Upsert and Delete write through Write, which checks the caller's expected
 * hash against the file on disk, and then ask preflight to reload the workspace. Upsert and Delete
 * throw PipelineAuthoringException on a missing confirm, a blocker or a conflict, while Draft and
 * Diff only report blockers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Talletix.Data;
using Talletix.Semantics.Pipelines;

namespace Talletix.Services;

/// <summary>
/// Drafts, diffs, writes and deletes pipeline definitions in the workspace's pipelines.json. A
/// draft is an extractor stage, an optional validator and mapper copied from an existing pipeline,
/// and a destination stage (or a whole pipeline the caller gives). Writes are guarded by the file's
/// hash: a change to an existing pipelines.json needs the hash the caller last saw.
/// </summary>
public sealed class PipelineAuthoringService(
    WorkspaceServiceManager workspaceServices,
    PipelineManifestRepository repository,
    IPipelinePreflightService preflight,
    IPipelineExecutionPlanService plans,
    IExtractorContractService extractors,
    IDestinationContractService destinations) : IPipelineAuthoringService
{
    /// <summary>
    /// Scope name and client cache keys returned with every write so callers know what to refresh.
    /// </summary>
    private const string ReloadScope = "pipelines";
    private static readonly string[] ClientInvalidations = ["workspace.pipelines", "workspace.pipelines.preflight", "workspace.pipelines.execution"];
    /// <summary>
    /// Web defaults give camelCase names; null fields are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Holds the draft with the text read from disk, the new manifest text and whether an existing
    /// id is replaced, so Diff and Upsert need only one render.
    /// </summary>
    private sealed record Rendering(PipelineAuthoringDraftResult Draft, string OldText, string Content, bool Replaces);

    public PipelineAuthoringDraftResult Draft(PipelineAuthoringDraftRequest request) => Render(request).Draft;

    public PipelineAuthoringDiffResult Diff(PipelineAuthoringDiffRequest request)
    {
        var rendering = Render(request.Draft);
        var draft = rendering.Draft;
        var newHash = HashText(rendering.Content);
        // A conflict is flagged only when the caller gave an expected hash that differs, ignoring
        // case, from the file's current hash; with no hash there is no conflict check.
        var conflict = request.Draft.ExpectedHash is { } expected && !string.Equals(expected, draft.ExpectedHash, StringComparison.OrdinalIgnoreCase);
        // Changed compares the file's current hash with the new one; when no file exists the
        // current hash is empty, so it is always true.
        return new PipelineAuthoringDiffResult(draft.WorkspaceName, draft.WorkspacePath, draft.WorkspaceOpen, draft.GeneratedAt, draft.Path, draft.ManifestExists,
            draft.ExpectedHash, newHash, draft.ExpectedHash != newHash, conflict, draft.PipelineId, draft.Pipeline, BuildDiff(rendering.OldText, rendering.Content),
            request.IncludeContent ? rendering.Content : string.Empty, draft.Warnings, draft.Blockers,
            conflict ? ["Draft again to refresh expectedHash."] : draft.NextActions);
    }

    public PipelineAuthoringUpsertResult Upsert(PipelineAuthoringUpsertRequest request)
    {
        if (!request.Confirm)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "Pipeline upsert requires confirm=true.");
        var rendering = Render(request.Draft);
        var draft = rendering.Draft;
        // Blockers stop the upsert before any file is touched.
        if (draft.Blockers.Count > 0)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "The pipeline draft is blocked.", new { draft.Blockers });
        if (rendering.Replaces && !request.Replace)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.Conflict, $"Pipeline '{draft.PipelineId}' already exists; pass replace=true to overwrite it.", new { draft.PipelineId });
        // A hash on the upsert request wins over the one carried in its draft request.
        var write = Write(draft, request.ExpectedHash ?? request.Draft.ExpectedHash, rendering.Content);
        // The reload comes before the optional validation, preflight and plan, so they see the new
        // file.
        preflight.ReloadCurrentWorkspace();
        // Created and replaced are always opposite; the old hash is null when no file existed
        // before.
        return new PipelineAuthoringUpsertResult(draft.WorkspaceName, draft.WorkspacePath, true, DateTimeOffset.UtcNow, draft.Path, draft.PipelineId,
            !rendering.Replaces, rendering.Replaces, draft.ManifestExists ? write.OldHash : null, write.NewHash, true, ReloadScope, ClientInvalidations, write,
            request.RunValidation ? preflight.ValidateCurrentWorkspace() : null!,
            request.RunPreflight ? preflight.Preflight(draft.PipelineId) : null!,
            request.RunExecutionPlan ? plans.CreatePlan(new PipelineExecutionPlanRequest(draft.PipelineId)) : null!,
            draft.Warnings,
            ["workspace.pipelines.preflight", "workspace.pipelines.execution.preview"]);
    }

    public PipelineAuthoringDeleteResult Delete(PipelineAuthoringDeleteRequest request)
    {
        if (!request.Confirm)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "Pipeline delete requires confirm=true.");
        var id = Trim(request.Id) ?? throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "Pipeline id is required.");
        var (workspace, load, oldText) = ReadManifest();
        // Ids are compared trimmed and without case, so every pipeline matching the id is removed,
        // not just the first.
        var remaining = load.Manifest?.Pipelines.Where(pipeline => !string.Equals(pipeline.Id?.Trim(), id, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Nothing removed means not found; ReadManifest has already rejected a missing or
        // unreadable manifest.
        if (remaining is null || remaining.Length == load.Manifest!.Pipelines.Count)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, $"Pipeline '{id}' was not found in pipelines.json.", new { id });
        // The remaining pipelines are written as a version 1 manifest.
        var content = JsonSerializer.Serialize(new PipelineManifest(1, remaining), JsonOptions);
        // A minimal draft whose main use is to give Write the manifest path.
        var draft = new PipelineAuthoringDraftResult(workspace.Name, workspace.RootPath, true, DateTimeOffset.UtcNow, PipelineManifestRepository.RelativePath, true,
            HashText(oldText), id, null!, null!, HashText(content), [], [], [], []);
        // Unlike Upsert, only the delete request's own expected hash is used.
        var write = Write(draft, request.ExpectedHash, content);
        preflight.ReloadCurrentWorkspace();
        return new PipelineAuthoringDeleteResult(workspace.Name, workspace.RootPath, true, DateTimeOffset.UtcNow, draft.Path, id, true, write.OldHash, write.NewHash,
            true, ReloadScope, ClientInvalidations, write, request.RunValidation ? preflight.ValidateCurrentWorkspace() : null!, [], ["workspace.pipelines.list"]);
    }

    private Rendering Render(PipelineAuthoringDraftRequest request)
    {
        var workspace = workspaceServices.CurrentWorkspace;
        var load = repository.Load(workspace);
        // The old text is empty when there is no workspace or no file, so the diff then lists
        // every line as added.
        var oldText = workspace is not null && load.Exists ? File.ReadAllText(load.ManifestPath) : string.Empty;
        var blockers = new List<string>();
        var warnings = new List<string>();
        var components = new List<PipelineAuthoringComponentReadiness>();
        if (workspace is null) blockers.Add("Workspace is not open.");
        // Rendering goes on after a blocker so the caller sees all blockers at once.
        if (load.Exists && load.Manifest is null) blockers.Add("pipelines.json cannot be read; repair it before authoring.");

        var extractorId = Trim(request.ExtractorId);
        var destinationId = Trim(request.DestinationId);
        // Id order is the explicit id, then the given pipeline's id, then a slug; extractor "Shop
        // Feed" and destination "crm" give "shop-feed-to-crm", and with both ids missing the slug
        // is "to".
        var id = Trim(request.Id) ?? Trim(request.Pipeline?.Id) ?? Slug($"{extractorId}-to-{destinationId}");
        PipelineDefinition pipeline;
        // A given pipeline is taken whole apart from its id, and no extractor or destination
        // readiness is checked for it.
        if (request.Pipeline is { } given)
        {
            pipeline = new PipelineDefinition { Id = id, WorkflowName = given.WorkflowName, Workflow = given.Workflow, Stages = given.Stages, ExtensionData = given.ExtensionData };
        }
        else
        {
            var destination = destinationId is null ? null : destinations.GetContract(destinationId);
            // The draft always starts with an "extract" stage, even when extractorId is missing
            // and a blocker follows.
            var stages = new List<PipelineStageDefinition> { new() { Id = "extract", Kind = "extractor", ExtractorId = extractorId } };
            if (Trim(request.ValidatorId) is { } validatorId)
                AddCopiedStage(stages, load, "validator", validatorId, "validate", blockers);
            if (Trim(request.MapperId) is { } mapperId)
                AddCopiedStage(stages, load, "mapper", mapperId, "map", blockers);
            // The destination kind comes from the request, then the destination contract, then
            // "queue".
            stages.Add(new PipelineStageDefinition { Id = "deliver", Kind = Trim(request.DestinationKind) ?? destination?.Kind ?? "queue", DestinationId = destinationId });
            // Label, description and bounds are set only when given, and ExtensionData stays null
            // when none is.
            var extra = new Dictionary<string, JsonElement>();
            if (Trim(request.Label) is { } label) extra["label"] = JsonSerializer.SerializeToElement(label);
            if (Trim(request.Description) is { } description) extra["description"] = JsonSerializer.SerializeToElement(description);
            if (request.Bounds is { } bounds) extra["bounds"] = JsonSerializer.SerializeToElement(bounds);
            // The workflow name falls back to the destination contract's.
            pipeline = new PipelineDefinition { Id = id, WorkflowName = Trim(request.WorkflowName) ?? destination?.WorkflowName, Stages = stages, ExtensionData = extra.Count > 0 ? extra : null };

            if (extractorId is null) blockers.Add("extractorId is required to draft a pipeline.");
            else components.Add(ExtractorReadiness(extractorId));
            if (destinationId is null) blockers.Add("destinationId is required to draft a pipeline.");
            else components.Add(DestinationReadiness(destinationId, destination));
        }

        if (id.Length == 0) blockers.Add("A pipeline id is required.");
        // Component blockers and warnings are merged after the draft's own checks.
        blockers.AddRange(components.SelectMany(component => component.Blockers));
        warnings.AddRange(components.SelectMany(component => component.Warnings));
        var existing = load.Manifest?.Pipelines ?? [];
        // Matching is on the trimmed id without case, the same rule Delete uses.
        var replaces = existing.Any(item => string.Equals(item.Id?.Trim(), id, StringComparison.OrdinalIgnoreCase));
        // The pipeline keeps its place when it replaces one; a new one is appended.
        var pipelines = replaces
            ? existing.Select(item => string.Equals(item.Id?.Trim(), id, StringComparison.OrdinalIgnoreCase) ? pipeline : item).ToArray()
            : existing.Append(pipeline).ToArray();
        // Replacing is only a warning here; Upsert turns it into a conflict unless replace is set.
        if (replaces) warnings.Add($"Pipeline '{id}' already exists; upsert needs replace=true.");
        var content = JsonSerializer.Serialize(new PipelineManifest(1, pipelines), JsonOptions);
        // The expected hash is empty when no file exists, and the next actions point to diff and
        // upsert only when nothing blocks.
        var draft = new PipelineAuthoringDraftResult(
            workspace?.Name!, workspace?.RootPath!, workspace is not null, DateTimeOffset.UtcNow, PipelineManifestRepository.RelativePath, load.Exists,
            load.Exists ? HashText(oldText) : string.Empty, id, pipeline, new PipelineAuthoringManifestPreview(1, pipelines.Length, pipelines), HashText(content),
            components, warnings, blockers,
            blockers.Count > 0 ? ["Resolve the blockers and draft again."] : ["workspace.pipelines.diff", "workspace.pipelines.upsert"]);
        return new Rendering(draft, oldText, content, replaces);
    }

    /// <summary>
    /// Copies a validator or mapper stage from an existing pipeline, named "pipelineId/stageId" (or,
    /// for a mapper, by its mapperId), under a new stage id.
    /// </summary>
    private static void AddCopiedStage(List<PipelineStageDefinition> stages, PipelineManifestLoadResult load, string kind, string reference, string stageId, List<string> blockers)
    {
        // Scans every stage of every pipeline in file order and takes the first of the given kind
        // whose "pipelineId/stageId" or MapperId matches the reference without case.
        var source = (load.Manifest?.Pipelines ?? [])
            .SelectMany(pipeline => (pipeline.Stages ?? []).Select(stage => (Pipeline: pipeline, Stage: stage)))
            .FirstOrDefault(entry => string.Equals(entry.Stage.Kind, kind, StringComparison.OrdinalIgnoreCase)
                && (string.Equals($"{entry.Pipeline.Id}/{entry.Stage.Id}", reference, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.Stage.MapperId, reference, StringComparison.OrdinalIgnoreCase)));
        // When nothing matches, FirstOrDefault yields a default tuple whose Stage is null.
        if (source.Stage is null)
        {
            blockers.Add($"The {kind} '{reference}' was not found in pipelines.json.");
            return;
        }

        // Round-tripping through a JSON node gives a separate copy, so setting the new id leaves
        // the source pipeline's stage unchanged.
        var node = JsonSerializer.SerializeToNode(source.Stage, JsonOptions)!.AsObject();
        node["id"] = stageId;
        stages.Add(node.Deserialize<PipelineStageDefinition>(JsonOptions)!);
    }

    /// <summary>
    /// Status is "missing", "ready" or "not-ready"; a missing extractor uses its id as its label.
    /// </summary>
    private PipelineAuthoringComponentReadiness ExtractorReadiness(string id)
    {
        var contract = extractors.GetContract(id);
        return contract is null
            ? new("extractor", id, id, false, false, "missing", [], [$"Extractor '{id}' was not found."])
            : new("extractor", id, contract.Label, true, contract.PipelineReady, contract.PipelineReady ? "ready" : "not-ready", contract.PipelineReady ? [] : [$"Extractor '{id}' is not pipeline-ready."], []);
    }

    private static PipelineAuthoringComponentReadiness DestinationReadiness(string id, Talletix.Semantics.Destinations.DestinationContractSummary? contract)
    {
        if (contract is null)
            return new("destination", id, id, false, false, "missing", [], [$"Destination '{id}' was not found."]);
        // A destination is ready only when its contract is pipeline-ready and currently available;
        // the availability reason, when given, becomes the message.
        var ready = contract.PipelineReady && contract.Availability.Available;
        return new("destination", id, contract.Label, true, ready, ready ? "ready" : "not-ready",
            ready ? [] : [contract.Availability.Reason ?? $"Destination '{id}' is not pipeline-ready."], []);
    }

    /// <summary>
    /// Unlike Render, a missing workspace or an unreadable manifest throws here at once.
    /// </summary>
    private (Workspace Workspace, PipelineManifestLoadResult Load, string Text) ReadManifest()
    {
        var workspace = workspaceServices.CurrentWorkspace
            ?? throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "Workspace is not open.");
        var load = repository.Load(workspace);
        if (!load.Exists || load.Manifest is null)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "pipelines.json is missing or cannot be read.");
        return (workspace, load, File.ReadAllText(load.ManifestPath));
    }

    /// <summary>
    /// Writes pipelines.json through a temporary file. Changing an existing file needs the hash the
    /// caller saw; a different current hash is a conflict.
    /// </summary>
    private PipelineAuthoringWriteSummary Write(PipelineAuthoringDraftResult draft, string? expectedHash, string content)
    {
        // The file is read again here rather than trusted from the draft, so a change made after
        // rendering is still caught.
        var workspace = workspaceServices.CurrentWorkspace
            ?? throw new PipelineAuthoringException(PipelineAuthoringErrorKind.InvalidParams, "Workspace is not open.");
        var path = workspace.GetAbsolutePath(PipelineManifestRepository.RelativePath);
        var exists = File.Exists(path);
        var oldHash = exists ? HashText(File.ReadAllText(path)) : string.Empty;
        // A new file needs no hash; changing an existing one without a hash is a conflict that
        // reports the current hash.
        if (exists && Trim(expectedHash) is null)
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.Conflict, "expectedHash is required to change an existing pipelines.json.", new { currentHash = oldHash });
        // Case is ignored, so a hash given in uppercase hex still matches.
        if (exists && !string.Equals(Trim(expectedHash), oldHash, StringComparison.OrdinalIgnoreCase))
            throw new PipelineAuthoringException(PipelineAuthoringErrorKind.Conflict, "pipelines.json changed since it was read.", new { currentHash = oldHash, expectedHash });
        // The target file is only replaced after the new content has been fully written to the
        // .tmp file.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, overwrite: true);
        var info = new FileInfo(path);
        return new PipelineAuthoringWriteSummary(draft.Path, oldHash, HashText(content), info.Length, info.LastWriteTimeUtc, !exists, true, ReloadScope, ClientInvalidations);
    }

    /// <summary>
    /// Prefixed with "sha256:", unlike the bare hex of MonitoringHistoryService.Hash.
    /// </summary>
    private static string HashText(string text) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Only changed lines are listed, each marked "+ " or "- ".</summary>
    private static string BuildDiff(string oldText, string newText)
    {
        // Unchanged lines are dropped, so the diff carries no context lines.
        var text = new StringBuilder();
        foreach (var line in InlineDiffBuilder.Diff(oldText, newText).Lines.Where(line => line.Type is ChangeType.Inserted or ChangeType.Deleted))
            text.Append(line.Type == ChangeType.Inserted ? "+ " : "- ").Append(line.Text).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// Blank or whitespace becomes null; anything else is trimmed.
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Lowercases, splits on runs of characters outside a-z and 0-9, and joins the non-empty parts
    /// with hyphens; "Shop Feed-to-CRM" becomes "shop-feed-to-crm", and non-ASCII letters are
    /// dropped.
    /// </summary>
    private static string Slug(string value) =>
        string.Join('-', Regex.Split(value.ToLowerInvariant(), "[^a-z0-9]+").Where(part => part.Length > 0));
}

/*
 * Certifies linked child extractors for a parent extractor and turns each outcome into sample and
 * stage results. A child script is resolved inside the current workspace, preprocessed and started
 * as a task. Its tool arguments carry the parent's mode, the link identity and an input built from
 * binding expressions over parent, target, item, navigation and document values. The task id is
 * recorded on the active execution and the item's resources only while the task runs. The first
 * output item is then checked against the stage's required fields and JSON schema. Further helpers
 * classify navigation results, derive stable sample ids, build sample records and fold stage
 * results into the parent's discovery material.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Extractors;
using Json.Schema;
using NK = System.Text.Json.Nodes.JsonNode;
using NO = System.Text.Json.Nodes.JsonObject;
using NV = System.Text.Json.Nodes.JsonValue;

namespace Talletix.Services;

/// <summary>Executes canonical extractor certification against supervised browser runtime services.</summary>
public sealed partial class ExtractorCertificationService : IExtractorCertificationService
{
    /// <summary>
    /// Returns "implementation_missing" without starting anything when the script path cannot be
    /// resolved. Otherwise it runs the child with a timeout of the smaller of the parent's timeout
    /// and MaxTimeoutMs. The schema check runs on every outcome, but it only overrides the material
    /// when that material reports "completed".
    /// </summary>
    private async Task<LinkedChildResult> RunLinkedChildExtractorAsync(CertificationRunState state, ExtractorCertificationPlanItem parent, ExtractorCertificationLinkedPlanStage stage, JsonElement input, ActiveCertificationExecution active)
    {
        // Null when there is no workspace, the path is blank, the path falls outside the workspace
        // or the file does not exist.
        var scriptPath = ResolveLinkedScriptPath(stage);
        if (scriptPath == null)
        {
            return LinkedChildResult.Failed("implementation_missing", "Linked extractor implementation path is unavailable.");
        }

        var scriptFile = new ScriptFile(scriptPath, isNew: false, fileSystem: _fileSystem);
        // The combined preprocessed source becomes the certification source, and RequiresContext
        // is passed on when the task is started.
        var processed = new ScriptPreprocessor(_fileSystem).Process(scriptFile, _workspaceServices.CurrentWorkspace);
        var inspectionItem = CreateLinkedInspectionItem(parent, stage);
        var inspection = CreateCertificationSource(processed.CombinedSource, inspectionItem);
        var context = _contextFactory.Create();
        // The script receives this JSON as its tool arguments: the parent's mode, the
        // parent/role/target link and the already bound input.
        context.ToolArgsJson = JsonSerializer.Serialize(new
        {
            kind = "extractorCertification",
            mode = parent.Mode,
            linked = new { parentExtractorId = parent.ExtractorId, role = stage.Role, targetExtractorId = stage.TargetExtractorId },
            input,
        }, JsonOptions);
        var timeout = Math.Min(parent.TimeoutMs, MaxTimeoutMs);
        var taskId = _taskManager.StartAsync(
            $"Linked Extractor Certification: {stage.TargetLabel}",
            inspection,
            context,
            timeout,
            ScriptTaskOrigin.ToolCall,
            processed.RequiresContext,
            null,
            scriptPath,
            "workspace.extractors.certification.start",
            parent.WorkflowName);
        // Publishes the running task id before waiting and clears it right after, while the tab id
        // stays. Between these steps the item's execution resources name this child task.
        active.TaskId = taskId;
        UpdateItemExecutionResources(state, parent.ExtractorId, taskId, active.TabId);
        // Waiting honours the active cancellation token; the cancellation flag is passed on below
        // so the material can tell a cancelled run apart.
        var task = await WaitForTaskCompletionAsync(taskId, timeout, active.Cancellation.Token);
        active.TaskId = null;
        UpdateItemExecutionResources(state, parent.ExtractorId, null, active.TabId);
        var material = await CreateResultMaterialAsync(task, inspectionItem, active.Cancellation.IsCancellationRequested);
        var schema = ValidateLinkedOutputSchema(task, stage);
        if (!schema.Valid && material.State == "completed")
        {
            // A schema failure turns a completed sample into a script bug and marks it broken;
            // cancelled, timed-out or failed outcomes keep their own classification.
            material = material with { State = "failed", Status = "script_bug", HealthState = "broken", ErrorClass = "linked_output_schema_invalid", ErrorMessage = schema.Error };
        }
        return new LinkedChildResult(material, schema);
    }

    /// <summary>
    /// Builds the child's input object. Each entry of InputBindings is evaluated against the
    /// runtime values, and the evaluation throws as soon as a binding references an unavailable
    /// value. Afterwards every RequiredInputFields entry must exist and be non-null. For example, a
    /// required "url" whose binding yields JSON null fails the second check even though the binding
    /// itself evaluated.
    /// </summary>
    private JsonElement BindLinkedInput(string parentExtractorId, ExtractorCertificationLinkedPlanStage stage, JsonElement item, string requestedUrl, string finalUrl, NavigationOperationResult? navigation, string renderedHtml)
    {
        var values = CreateRuntimeBindingValues(parentExtractorId, stage, item);
        values["navigation.requestedUrl"] = NV.Create(requestedUrl)!;
        values["navigation.finalUrl"] = NV.Create(finalUrl)!;
        // The key is always present; its value is null when there is no navigation result or no
        // status code.
        values["navigation.statusCode"] = navigation?.StatusCode is { } statusCode ? NV.Create(statusCode)! : null;
        values["document.renderedHtml"] = NV.Create(renderedHtml)!;
        var result = new NO();
        foreach (var (field, binding) in stage.InputBindings)
        {
            result[field] = WorkspaceBindingExpressionEvaluator.Evaluate(binding, values, out var missing);
            if (missing.Count > 0)
            {
                throw new InvalidOperationException($"Linked input binding '{field}' requires unavailable value(s): {string.Join(", ", missing)}.");
            }
        }

        // This runs after all bindings, so it also catches required fields that have no binding at
        // all.
        foreach (var required in stage.RequiredInputFields)
        {
            if (!result.TryGetPropertyValue(required, out var node) || node == null)
            {
                throw new InvalidOperationException($"Linked input binding did not produce required field '{required}'.");
            }
        }

        return JsonSerializer.SerializeToElement(result, JsonOptions);
    }

    /// <summary>
    /// The lookup is case-insensitive, so "Item.Title" and "item.title" resolve alike. The whole
    /// item is stored under "item". Only top-level properties of an object item get their own
    /// "item.&lt;name&gt;" keys; nested properties are reachable only through the whole item.
    /// </summary>
    private static Dictionary<string, NK> CreateRuntimeBindingValues(string parentExtractorId, ExtractorCertificationLinkedPlanStage stage, JsonElement item)
    {
        var values = new Dictionary<string, NK>(StringComparer.OrdinalIgnoreCase)
        {
            ["parent.id"] = NV.Create(parentExtractorId)!,
            ["parent.role"] = NV.Create(stage.Role)!,
            ["target.id"] = NV.Create(stage.TargetExtractorId)!,
            ["item"] = NK.Parse(item.GetRawText())!,
        };
        if (item.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in item.EnumerateObject())
            {
                // Parsing the raw text gives each entry its own node, detached from the item
                // element.
                values[$"item.{property.Name}"] = NK.Parse(property.Value.GetRawText())!;
            }
        }

        return values;
    }

    /// <summary>
    /// Checks only the first output item. It is valid only when the schema accepts it and no
    /// required output field is missing or null. For example, with three required fields of which
    /// one is null, the result reports 3 required, 2 present, and fails even if the schema passes.
    /// Only JSON, schema and argument exceptions become a failed result; any other exception
    /// propagates.
    /// </summary>
    private LinkedSchemaValidation ValidateLinkedOutputSchema(ScriptTask? task, ExtractorCertificationLinkedPlanStage stage)
    {
        var payload = task is null ? null : CreatePayloadElement(task.ReturnValues);
        if (payload is not { } raw)
        {
            return LinkedSchemaValidation.Failed("Linked extractor returned no payload.");
        }

        // A return value wrapped in a single-element array is unwrapped first. The output list is
        // then read from an "items", "jobs" or "results" property.
        var unwrapped = UnwrapSingleReturnArray(raw);
        var items = ReadElement(unwrapped, "items", "jobs", "results");
        if (items is not { ValueKind: JsonValueKind.Array } || items.Value.GetArrayLength() == 0)
        {
            return LinkedSchemaValidation.Failed("Linked extractor returned no output item.");
        }

        // Clone keeps the element usable independently of the document it was read from.
        var first = items.Value.EnumerateArray().First().Clone();
        var missing = stage.RequiredOutputFields
            .Where(field => first.ValueKind != JsonValueKind.Object
                || !first.TryGetProperty(field, out var value)
                || value.ValueKind is JsonValueKind.Null)
            .ToArray();
        // At most 20 trimmed, non-empty warning strings are kept.
        var warnings = ReadStringArray(first, "warnings");
        var schemaPath = ResolveWorkspacePath(stage.OutputSchemaPath);
        if (schemaPath is null)
        {
            // Without a usable schema file the result is invalid, but the field counts and
            // warnings are still reported.
            return new LinkedSchemaValidation(false, "Linked extractor output schema path is unavailable.", stage.RequiredOutputFields.Count, stage.RequiredOutputFields.Count - missing.Length, missing, warnings);
        }

        try
        {
            // Each validation builds a fresh registry, so schemas loaded for one stage are not
            // shared with another.
            var schema = JsonSchema.FromText(_fileSystem.ReadAllText(schemaPath), new BuildOptions
            {
                SchemaRegistry = new SchemaRegistry(),
            });
            // Flag output only reports overall validity; the error message therefore names the
            // schema path rather than individual violations.
            var evaluation = schema.Evaluate(first, new EvaluationOptions { OutputFormat = OutputFormat.Flag });
            return new LinkedSchemaValidation(
                evaluation.IsValid && missing.Length == 0,
                evaluation.IsValid && missing.Length == 0 ? null : $"Linked output does not satisfy schema '{stage.OutputSchemaPath}'.",
                stage.RequiredOutputFields.Count,
                stage.RequiredOutputFields.Count - missing.Length,
                missing,
                warnings);
        }
        catch (Exception exception) when (exception is JsonException or JsonSchemaException or ArgumentException)
        {
            return new LinkedSchemaValidation(false, $"Linked output schema validation failed: {exception.Message}", stage.RequiredOutputFields.Count, stage.RequiredOutputFields.Count - missing.Length, missing, warnings);
        }
    }

    private string? ResolveLinkedScriptPath(ExtractorCertificationLinkedPlanStage stage)
    {
        return ResolveWorkspacePath(stage.ImplementationPath);
    }

    /// <summary>
    /// Forward slashes become the platform separator. GetFullPath then collapses ".." segments
    /// before ContainsPath is checked. An absolute relativePath replaces the root in Path.Combine,
    /// so it is accepted only when ContainsPath accepts it. The file must also exist.
    /// </summary>
    private string? ResolveWorkspacePath(string relativePath)
    {
        var workspace = _workspaceServices.CurrentWorkspace;
        if (workspace == null || string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(Path.Combine(workspace.RootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        return workspace.ContainsPath(fullPath) && _fileSystem.FileExists(fullPath) ? fullPath : null;
    }

    /// <summary>
    /// The arguments are positional, so adding or reordering a constructor parameter of the record
    /// shifts every later value here.
    /// </summary>
    private static ExtractorCertificationPlanItem CreateLinkedInspectionItem(ExtractorCertificationPlanItem parent, ExtractorCertificationLinkedPlanStage stage)
    {
        // The child is inspected as a one-page, one-section module that needs no browser of its
        // own. It carries the stage's schemas and capabilities and inherits the parent's mode,
        // timeout, item and size limits.
        return new ExtractorCertificationPlanItem(
            stage.TargetExtractorId,
            stage.TargetLabel,
            stage.TargetSourcePath,
            null,
            "document",
            null,
            null,
            null,
            parent.WorkflowName,
            null,
            null,
            null,
            null,
            "extracted",
            true,
            true,
            "api",
            "module",
            stage.ImplementationPath,
            stage.ImplementationExport,
            stage.Language,
            [],
            [],
            parent.Mode,
            parent.AvailableModes,
            true,
            parent.TimeoutMs,
            MaxItems: parent.MaxItems,
            MaxSamples: parent.MaxSamples,
            MaxSampleBytes: parent.MaxSampleBytes,
            MaxEvidenceBytes: parent.MaxEvidenceBytes,
            MaxPages: 1,
            MaxSections: 1,
            RequireTraversalComplete: false,
            new ExtractorContractEndpointSummary(stage.TargetExtractorId, "input", stage.InputSchemaPath, null, null, null, [], true),
            new ExtractorContractEndpointSummary(stage.TargetExtractorId, "output", stage.OutputSchemaPath, null, null, null, [], true),
            true,
            true,
            stage.RequiredCapabilities,
            [],
            stage.Diagnostics,
            []);
    }

    /// <summary>
    /// Diagnostics are the discovery's own followed by each stage's, in stage order. The first
    /// broken stage wins over any inconclusive one. Stages with status "not_observed" never make
    /// the result inconclusive. For example, stages [not_observed, broken] yield broken, and stages
    /// that are all not_observed leave the discovery's state and status unchanged.
    /// </summary>
    private static CertificationResultMaterial ApplyLinkedStageOutcome(
        CertificationResultMaterial discovery,
        ExtractorCertificationStageStatus discoveryStage,
        IReadOnlyList<ExtractorCertificationLinkedStageResult> stages)
    {
        var broken = stages.FirstOrDefault(stage => stage.HealthState == "broken");
        var inconclusive = stages.FirstOrDefault(stage => stage.HealthState == "inconclusive" && stage.Status != "not_observed");
        var diagnostics = discovery.Diagnostics.Concat(stages.SelectMany(stage => stage.Diagnostics)).ToArray();
        if (broken != null)
        {
            // Both overriding branches force State to "completed", so the linked failure shows
            // through Status and HealthState rather than State.
            return discovery with
            {
                State = "completed",
                Status = broken.Status,
                HealthState = "broken",
                ErrorClass = "linked_extractor_failed",
                ErrorMessage = $"Linked extractor '{broken.TargetExtractorId}' failed for role '{broken.Role}'.",
                Diagnostics = diagnostics,
                DiscoveryStage = discoveryStage,
                LinkedStages = stages,
            };
        }

        if (inconclusive != null)
        {
            return discovery with
            {
                State = "completed",
                Status = "inconclusive",
                HealthState = "inconclusive",
                ErrorClass = "linked_extractor_inconclusive",
                ErrorMessage = $"Linked extractor '{inconclusive.TargetExtractorId}' was inconclusive for role '{inconclusive.Role}'.",
                Diagnostics = diagnostics,
                DiscoveryStage = discoveryStage,
                LinkedStages = stages,
            };
        }

        return discovery with { Diagnostics = diagnostics, DiscoveryStage = discoveryStage, LinkedStages = stages };
    }

    /// <summary>
    /// Always reports health "inconclusive" and appends a warning tied to the parent at
    /// "extractorRefs.&lt;role&gt;". Whether ApplyLinkedStageOutcome counts it depends on status:
    /// "not_observed" is ignored, while "inconclusive" or "cancelled" makes the parent
    /// inconclusive.
    /// </summary>
    private static ExtractorCertificationLinkedStageResult CreateLinkedStageNotObserved(
        ExtractorCertificationLinkedPlanStage stage,
        string state,
        string status,
        string message,
        IReadOnlyList<ExtractorCertificationDiagnostic>? existing = null)
    {
        var diagnostics = (existing ?? Array.Empty<ExtractorCertificationDiagnostic>())
            .Concat([
                new ExtractorCertificationDiagnostic(
                    ExtractorCertificationDiagnosticSeverity.Warning,
                    message,
                    stage.ParentExtractorId,
                    null,
                    null,
                    null,
                    $"extractorRefs.{stage.Role}"),
            ])
            .ToArray();
        // All counters are zero, except that one is set for status "inconclusive" or for status
        // "cancelled".
        return new ExtractorCertificationLinkedStageResult(
            stage.StageId,
            stage.ParentExtractorId,
            stage.Role,
            stage.TargetExtractorId,
            state,
            status,
            "inconclusive",
            0,
            0,
            0,
            0,
            0,
            status == "inconclusive" ? 1 : 0,
            status == "cancelled" ? 1 : 0,
            false,
            [],
            diagnostics);
    }

    /// <summary>
    /// Retries when there is no result, the operation failed, completion was not observed or
    /// navigation explicitly failed. A completed navigation is retried only for 408, 425, 429 or
    /// any 5xx; for example, 503 retries while 404 or a missing status code does not.
    /// </summary>
    private static bool ShouldRetryNavigation(NavigationOperationResult? result)
    {
        if (result is null || !result.Success || !result.CompletionObserved
            || result.NavigationSucceeded is false)
        {
            return true;
        }

        return result.StatusCode is 408 or 425 or 429 or >= 500;
    }

    /// <summary>
    /// Unlike the retry check, a null NavigationSucceeded passes here. A missing status code counts
    /// as usable, and so do codes 200–399, so 304 passes while 404 does not.
    /// </summary>
    private static bool NavigationCanProvideDocument(NavigationOperationResult? result)
    {
        return result is { Success: true, CompletionObserved: true, NavigationSucceeded: not false }
            && (result.StatusCode is null or (>= 200 and < 400));
    }

    /// <summary>
    /// Newline-joined inputs are hashed with SHA-256 and the first 16 lowercase hex characters (64
    /// bits) are kept. The same parent, role, target and exact URL string therefore always give the
    /// same id.
    /// </summary>
    private static string CreateLinkedSampleId(string parentExtractorId, string role, string targetExtractorId, string url)
    {
        var value = $"{parentExtractorId}\n{role}\n{targetExtractorId}\n{url}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 16);
    }

    /// <summary>
    /// Only absolute URLs with the http or https scheme qualify; relative links and other schemes
    /// return false.
    /// </summary>
    private static bool IsAbsoluteHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Only string JSON values yield text; numbers, booleans, objects and arrays give null. The
    /// string itself passes through TrimToNull.
    /// </summary>
    private static string? NodeString(NK node)
    {
        return node is NV value && value.TryGetValue<string>(out var text) ? TrimToNull(text) : null;
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Non-string entries are skipped before the limit is applied, so the 20 kept are the first
        // 20 usable strings.
        return array.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => TrimToNull(item.GetString()))
            .Where(item => item != null)
            .Cast<string>()
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Navigation success is recorded as true unless it is explicitly false, so a missing
    /// navigation result counts as succeeded. Completion and redirect default to false. Outcome and
    /// field counts come from the child's material and schema check, and the end time is stamped
    /// when the record is built.
    /// </summary>
    private static ExtractorCertificationLinkedSampleResult CreateChildSampleResult(
        string executionId,
        string sampleId,
        string parentExtractorId,
        ExtractorCertificationLinkedPlanStage stage,
        string requestedUrl,
        string finalUrl,
        NavigationOperationResult? navigation,
        int attempts,
        bool readinessObserved,
        int? renderedDomBytes,
        LinkedChildResult child,
        DateTimeOffset startedAt)
    {
        return new ExtractorCertificationLinkedSampleResult(
            executionId,
            sampleId,
            parentExtractorId,
            stage.Role,
            stage.TargetExtractorId,
            requestedUrl,
            finalUrl,
            attempts,
            navigation?.NavigationSucceeded is not false,
            navigation?.CompletionObserved ?? false,
            navigation?.StatusCode,
            navigation?.StatusSource,
            navigation?.WebErrorStatus,
            navigation?.RedirectDetected ?? false,
            readinessObserved,
            renderedDomBytes,
            child.Material.State,
            child.Material.Status,
            child.Material.HealthState,
            child.Schema.RequiredFieldCount,
            child.Schema.PresentRequiredFieldCount,
            child.Schema.MissingRequiredFields,
            child.Schema.Warnings,
            child.Material.ErrorClass,
            child.Material.ErrorMessage,
            startedAt,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Maps 401/403 to "blocked", 404/410 to "source_data_bad" and anything else to
    /// "navigation_failed". All required output fields are reported missing, readiness false and
    /// DOM size null. The message falls back to the HTTP status, which is blank when there is none.
    /// </summary>
    private static ExtractorCertificationLinkedSampleResult CreateNavigationFailureSample(
        string executionId,
        string sampleId,
        string parentExtractorId,
        ExtractorCertificationLinkedPlanStage stage,
        string requestedUrl,
        NavigationOperationResult? navigation,
        int attempts,
        DateTimeOffset startedAt)
    {
        var status = navigation?.StatusCode is 401 or 403
            ? "blocked"
            : navigation?.StatusCode is 404 or 410
                ? "source_data_bad"
                : "navigation_failed";
        // Only a navigation_failed sample with status 500 or above is inconclusive; a missing
        // status compares false. For example, 503 gives inconclusive/completed, while 403 gives
        // blocked/broken/failed.
        var health = status == "navigation_failed" && navigation?.StatusCode >= 500 ? "inconclusive" : "broken";
        return new ExtractorCertificationLinkedSampleResult(
            executionId,
            sampleId,
            parentExtractorId,
            stage.Role,
            stage.TargetExtractorId,
            requestedUrl,
            navigation?.FinalUrl,
            attempts,
            false,
            navigation?.CompletionObserved ?? false,
            navigation?.StatusCode,
            navigation?.StatusSource,
            navigation?.WebErrorStatus,
            navigation?.RedirectDetected ?? false,
            false,
            null,
            health == "broken" ? "failed" : "completed",
            status,
            health,
            stage.RequiredOutputFields.Count,
            0,
            stage.RequiredOutputFields,
            [],
            "navigation_failed",
            navigation?.Error ?? $"Navigation returned HTTP {navigation?.StatusCode}.",
            startedAt,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Always produces state "completed" and health "inconclusive", with every required output
    /// field reported missing. An explicit finalUrl takes precedence over the navigation's, and
    /// callers may replace the default "inconclusive" status.
    /// </summary>
    private static ExtractorCertificationLinkedSampleResult CreateInconclusiveSample(
        string executionId,
        string sampleId,
        string parentExtractorId,
        ExtractorCertificationLinkedPlanStage stage,
        string requestedUrl,
        NavigationOperationResult? navigation,
        int attempts,
        bool readinessObserved,
        int? renderedDomBytes,
        string errorClass,
        string errorMessage,
        DateTimeOffset startedAt,
        string? finalUrl = null,
        string status = "inconclusive")
    {
        return new ExtractorCertificationLinkedSampleResult(
            executionId,
            sampleId,
            parentExtractorId,
            stage.Role,
            stage.TargetExtractorId,
            requestedUrl,
            finalUrl ?? navigation?.FinalUrl,
            attempts,
            navigation?.NavigationSucceeded is not false,
            navigation?.CompletionObserved ?? false,
            navigation?.StatusCode,
            navigation?.StatusSource,
            navigation?.WebErrorStatus,
            navigation?.RedirectDetected ?? false,
            readinessObserved,
            renderedDomBytes,
            "completed",
            status,
            "inconclusive",
            stage.RequiredOutputFields.Count,
            0,
            stage.RequiredOutputFields,
            [],
            errorClass,
            errorMessage,
            startedAt,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The execution id joins run, parent, role, target and sample id with colons. Zero attempts
    /// and no navigation data are recorded. Without startedAt both timestamps are taken at build
    /// time, so the sample shows no meaningful duration.
    /// </summary>
    private static ExtractorCertificationLinkedSampleResult CreateCancelledSample(
        string runId,
        string parentExtractorId,
        ExtractorCertificationLinkedPlanStage stage,
        LinkedCandidate candidate,
        DateTimeOffset? startedAt = null)
    {
        return new ExtractorCertificationLinkedSampleResult(
            $"{runId}:{parentExtractorId}:{stage.Role}:{stage.TargetExtractorId}:{candidate.SampleId}",
            candidate.SampleId,
            parentExtractorId,
            stage.Role,
            stage.TargetExtractorId,
            candidate.Url,
            null,
            0,
            false,
            false,
            null,
            null,
            null,
            false,
            false,
            null,
            "cancelled",
            "cancelled",
            "inconclusive",
            stage.RequiredOutputFields.Count,
            0,
            stage.RequiredOutputFields,
            [],
            "cancelled",
            "Linked certification sample was cancelled.",
            startedAt ?? DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow);
    }
}

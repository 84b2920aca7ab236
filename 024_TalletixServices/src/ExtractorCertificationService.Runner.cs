using System.Text.Json;
using System.Text.RegularExpressions;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService : IDisposable
{
    /// <summary>Stops following workspace changes and cancels every run still in memory.</summary>
    public void Dispose()
    {
        _workspaceServices.WorkspaceServicesChanged -= HandleWorkspaceServicesChanged;
        foreach (var state in _runs.Values)
        {
            state.Cancellation.Cancel();
        }
    }

    private Task<CertificationResultMaterial> ExecuteApiItemAsync(CertificationRunState state, ExtractorCertificationPlanItem item)
        => ExecuteItemAsync(state, item, browser: false);

    private Task<CertificationResultMaterial> ExecuteBrowserItemAsync(CertificationRunState state, ExtractorCertificationPlanItem item)
        => ExecuteItemAsync(state, item, browser: true);

    /// <summary>
    /// Runs one extractor: a browser extractor gets its own tab (closed afterwards), then the script
    /// runs as a tool-call task and its result is judged; linked stages follow a discovery result.
    /// The execution is listed as active while it runs so Cancel can reach its task.
    /// </summary>
    private async Task<CertificationResultMaterial> ExecuteItemAsync(CertificationRunState state, ExtractorCertificationPlanItem item, bool browser)
    {
        var active = new ActiveCertificationExecution(state.Cancellation.Token);
        lock (state.Sync)
        {
            state.ActiveExecutions[item.ExtractorId] = active;
        }
        SetItemRunning(state, item, DateTimeOffset.UtcNow);
        string? tabId = null;
        try
        {
            if (browser)
            {
                if (_tabManager is null || _browserAutomation is null)
                    throw new InvalidOperationException("Browser certification requires browser automation.");
                active.BrowserInUse = true;
                tabId = (await _tabManager.CreateTabAsync($"Certification: {item.Label}", TabOrigin.Script)).Id;
                _tabManager.SetViewportByName(tabId, "Full HD");
                _tabManager.SetActiveTab(tabId);
                active.TabId = tabId;
                UpdateItemExecutionResources(state, item.ExtractorId, null, tabId);
            }

            var discovery = await RunItemScriptAsync(state, item, active, tabId);
            return item.LinkedStages is { Count: > 0 } && !active.Cancellation.IsCancellationRequested
                ? await RunLinkedStagesAsync(state, item, discovery, active, parentOwnsBrowserSlot: browser)
                : discovery;
        }
        finally
        {
            if (tabId is not null && _tabManager?.GetTab(tabId) is not null) _tabManager.CloseTab(tabId);
            active.TabId = null;
            active.BrowserInUse = false;
            lock (state.Sync)
            {
                state.ActiveExecutions.Remove(item.ExtractorId);
            }
            active.Cancellation.Dispose();
        }
    }

    private async Task<CertificationResultMaterial> RunItemScriptAsync(CertificationRunState state, ExtractorCertificationPlanItem item, ActiveCertificationExecution active, string? tabId)
    {
        var scriptPath = ResolveWorkspacePath(item.ImplementationPath);
        if (scriptPath is null)
        {
            return FailedMaterial("failed", "not_certifiable", "implementation_missing", "Extractor implementation path is unavailable.", item.ExtractorId);
        }

        var processed = new ScriptPreprocessor(_fileSystem).Process(new ScriptFile(scriptPath, fileSystem: _fileSystem), _workspaceServices.CurrentWorkspace);
        var context = _contextFactory.Create();
        context.ToolArgsJson = CreateToolArgsJson(state, item, tabId ?? string.Empty);
        var timeout = Math.Min(item.TimeoutMs, MaxTimeoutMs);
        var taskId = _taskManager.StartAsync(
            $"Extractor Certification: {item.Label}",
            CreateCertificationSource(processed.CombinedSource, item),
            context,
            timeout,
            ScriptTaskOrigin.ToolCall,
            processed.RequiresContext,
            null,
            scriptPath,
            "workspace.extractors.certification.start",
            item.WorkflowName);
        active.TaskId = taskId;
        UpdateItemExecutionResources(state, item.ExtractorId, taskId, tabId);
        var task = await WaitForTaskCompletionAsync(taskId, timeout, active.Cancellation.Token);
        return await CreateResultMaterialAsync(task, item, active.Cancellation.IsCancellationRequested, tabId);
    }

    [GeneratedRegex(@"^[A-Za-z_$][\w$]*$")]
    private static partial Regex ExportNamePattern();

    /// <summary>
    /// A JavaScript module implementation names the function to call: a call of it with the
    /// certification input (g.tool.getArgs().input) is appended, so the
    /// script's value is the extractor's result. Plain scripts and other languages run as written
    /// and return their result themselves.
    /// </summary>
    private static string CreateCertificationSource(string source, ExtractorCertificationPlanItem item)
        => CreateCertificationSource(source, item.ImplementationExport, item.Language);

    /// <summary>The same for any implementation (a source monitor's too) given its export and language.</summary>
    internal static string CreateCertificationSource(string source, string? implementationExport, string? language)
    {
        var export = TrimToNull(implementationExport);
        var javaScript = string.IsNullOrWhiteSpace(language) || language.Trim().ToLowerInvariant() is "javascript" or "js";
        if (export is null || !javaScript || !ExportNamePattern().IsMatch(export)) return source;
        return source + $"\n;(async () => await {export}(g.tool.getArgs()?.input ?? null))();\n";
    }

    /// <summary>A completed task's result as the judging reads it: its return value, a one-value array unwrapped.</summary>
    internal static JsonElement? ReadTaskResult(ScriptTask task)
        => CreatePayloadElement(task.ReturnValues) is { } payload ? UnwrapSingleReturnArray(payload) : null;

    /// <summary>
    /// Waits for the task to finish. A task still running 5 s past its own timeout, or 250 ms after
    /// the token was cancelled, is stopped unless a stop was already asked for (Cancel stops the
    /// tasks it cancels itself); the task is then returned as it stands.
    /// </summary>
    private Task<ScriptTask?> WaitForTaskCompletionAsync(string taskId, int timeoutMs, CancellationToken cancellationToken)
        => WaitForTaskCompletionAsync(_taskManager, taskId, timeoutMs, cancellationToken);

    /// <summary>The same wait for a task of any task manager (a monitoring campaign's too).</summary>
    internal static async Task<ScriptTask?> WaitForTaskCompletionAsync(ScriptTaskManager taskManager, string taskId, int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs + 5000);
        DateTimeOffset? stopAt = null;
        while (true)
        {
            var task = taskManager.GetTask(taskId);
            if (task is null || task.IsFinished) return task;
            var now = DateTimeOffset.UtcNow;
            if (cancellationToken.IsCancellationRequested) stopAt ??= now.AddMilliseconds(250);
            if (now > deadline || now >= stopAt)
            {
                if (!task.StopRequested) taskManager.Stop(taskId);
                return task;
            }
            await Task.Delay(25, CancellationToken.None);
        }
    }

    private static CertificationResultMaterial FailedMaterial(string state, string status, string errorClass, string message, string extractorId)
        => new(state, status, HealthFor(status), null, [], null, errorClass, message,
            [new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Error, message, extractorId)]);

    /// <summary>
    /// Judges a finished task. A failed script is a script bug, a timeout or a task still running is
    /// a timeout. A result is the canonical envelope ({status, items, evidence, ...}) or a bare item
    /// array: the reported status counts, else items mean qualified and none qualified_empty. An
    /// empty result needs page or source evidence, and selector evidence on a browser page must
    /// match it; coverage runs that require it need a complete, untruncated traversal.
    /// </summary>
    private async Task<CertificationResultMaterial> CreateResultMaterialAsync(ScriptTask? task, ExtractorCertificationPlanItem item, bool cancelled, string? tabId = null)
    {
        if (cancelled || task?.Status is ScriptTaskStatus.Stopped or ScriptTaskStatus.Cancelled)
            return FailedMaterial("cancelled", "cancelled", "cancelled", "Certification item was cancelled.", item.ExtractorId);
        if (task is null)
            return FailedMaterial("failed", "inconclusive", "task_missing", "The certification script task could not be found.", item.ExtractorId);
        if (!task.IsFinished || (task.Status == ScriptTaskStatus.Failed && task.Error?.Contains("timed out", StringComparison.OrdinalIgnoreCase) == true))
            return FailedMaterial("failed", "timeout", "timeout", task.Error ?? $"Extractor did not finish within {item.TimeoutMs} ms.", item.ExtractorId);
        if (task.Status != ScriptTaskStatus.Completed)
            return FailedMaterial("failed", "script_bug", "script_error", task.Error ?? "Extractor script failed.", item.ExtractorId);
        if (ReadTaskResult(task) is not { } root)
            return FailedMaterial("failed", "script_bug", "result_missing", "Extractor returned no result.", item.ExtractorId);

        var itemsElement = root.ValueKind == JsonValueKind.Array ? root : ReadElement(root, "items", "jobs", "results");
        var items = itemsElement is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray().Select(element => element.Clone()).ToArray() : null;
        var evidence = ReadElement(root, "evidence", "evidenceSummary");
        var reportedStatus = ReadString(root, "status", "outcome");
        int? itemCount = items?.Length ?? (ReadElement(root, "itemCount") is { ValueKind: JsonValueKind.Number } count && count.TryGetInt32(out var reportedCount) ? reportedCount : null);
        var status = ExtractorCertificationClassification.NormalizeReportedStatus(reportedStatus)
            ?? (itemCount is > 0 ? "qualified" : itemCount == 0 ? "qualified_empty" : "not_extracted");
        var hasEvidence = HasCertificationEvidence(root, evidence);
        var pageEvidence = await InspectPageEvidenceAsync(root, evidence, item, itemCount, tabId);
        if (itemCount == 0 && HealthyStatuses.Contains(status))
        {
            if (pageEvidence.RequiresPageMatch && !pageEvidence.Matched)
                status = pageEvidence.Inspected ? "site_changed" : "inconclusive";
            else if (!hasEvidence)
                status = "inconclusive";
        }

        var health = HealthFor(status);
        var traversalComplete = ReadBool(root, evidence, "traversalComplete", "coverageComplete");
        var truncated = ReadBool(root, evidence, "truncated", "partial", "resultTruncated", "limitReached", "capped")
            ?? (items is null ? null : items.Length > item.MaxItems);
        var traversal = InspectTraversalEvidence(item, health, traversalComplete, truncated);
        if (traversal.ShouldDowngradeHealthy)
        {
            status = "inconclusive";
            health = ExtractorCertificationHealthStates.Inconclusive;
        }

        var evidenceSummary = JsonSerializer.SerializeToElement(new
        {
            phase = item.Mode,
            executionFamily = item.ExecutionFamily,
            reportedStatus,
            itemCount,
            hasEvidence,
            traversalComplete,
            truncated,
            finalUrl = ReadString(root, "finalUrl", "url", "sourceUrl", "pageUrl"),
            pageEvidence = pageEvidence.RequiresPageMatch ? new { pageEvidence.Inspected, pageEvidence.Matched, pageEvidence.Selectors, pageEvidence.Error } : null,
            evidence = evidence is { } observed ? BoundElement(observed, item) : (JsonElement?)null
        }, JsonOptions);
        return new CertificationResultMaterial(
            "completed",
            status,
            health,
            itemCount,
            items?.Take(item.MaxSamples).Select(element => BoundElement(element, item, itemSpecificLimit: true)).ToArray() ?? [],
            evidenceSummary,
            ResolveResultErrorClass(ReadString(root, "errorClass"), status, health, itemCount, hasEvidence, pageEvidence, traversal),
            ResolveResultErrorMessage(ReadString(root, "errorMessage", "error"), itemCount, hasEvidence, pageEvidence, traversal, health),
            traversal.Diagnostic is { } diagnostic ? [diagnostic] : [],
            items?.Take(item.MaxItems).ToArray(),
            items is not null && items.Length > item.MaxItems,
            TraversalComplete: traversalComplete,
            Truncated: truncated);
    }

    /// <summary>
    /// An empty browser result that names selectors as its evidence is checked against the page:
    /// each selector is counted on the certification tab, and one match is enough.
    /// </summary>
    private async Task<PageEvidenceInspection> InspectPageEvidenceAsync(JsonElement root, JsonElement? evidence, ExtractorCertificationPlanItem item, int? itemCount, string? tabId)
    {
        var selectors = CollectPageEvidenceSelectors(root, evidence);
        if (itemCount != 0 || selectors.Count == 0 || item.ExecutionFamily != "browser")
            return PageEvidenceInspection.NotRequired;
        if (_browserAutomation is null)
            return new PageEvidenceInspection(true, false, false, [], "Browser automation is not available.");

        var results = new List<PageSelectorEvidence>();
        foreach (var selector in selectors)
        {
            try
            {
                results.Add(new PageSelectorEvidence(selector, await _browserAutomation.CountElementsAsync(selector, "css", tabId), null));
            }
            catch (Exception ex)
            {
                results.Add(new PageSelectorEvidence(selector, null, ex.Message));
            }
        }
        var inspected = results.Any(result => result.Count is not null);
        return new PageEvidenceInspection(true, inspected, results.Any(result => result.Count > 0), results,
            inspected ? null : "None of the evidence selectors could be evaluated on the page.");
    }

    /// <summary>A healthy result of a run that requires a complete traversal is downgraded when it did not report one.</summary>
    private static TraversalEvidenceInspection InspectTraversalEvidence(ExtractorCertificationPlanItem item, string health, bool? traversalComplete, bool? truncated)
    {
        if (!item.RequireTraversalComplete || health != ExtractorCertificationHealthStates.Healthy || (traversalComplete == true && truncated != true))
            return TraversalEvidenceInspection.NotRequired;
        var (errorClass, message) = traversalComplete == true
            ? ("traversal_truncated", "Extractor reported a truncated traversal; this certification requires a complete one.")
            : ("traversal_incomplete", "Extractor did not report traversalComplete=true; this certification requires a complete traversal.");
        return TraversalEvidenceInspection.Downgrade(errorClass, message,
            new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Warning, message, item.ExtractorId, Field: "traversalComplete"));
    }
}

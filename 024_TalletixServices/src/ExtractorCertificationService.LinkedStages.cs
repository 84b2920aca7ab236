/*
 * Helpers for extractor certification: they redact and bound JSON evidence, record where each
 * input field came from, shrink oversized input summaries, build stat ids and summaries from
 * provenance, and run linked detail stages after a discovery run. RunLinkedStagesAsync gates each
 * linked stage on discovery health and item count, then calls RunLinkedStageAsync. That method
 * turns discovery items into deduplicated target URLs, picks a bounded, ordered sample and runs
 * each one through RunLinkedSampleAsync under a browser slot. RunLinkedSampleAsync opens a tab,
 * navigates with retries, waits for readiness, reads the DOM and runs the child extractor.
 * Whatever happens, it closes the tab and clears the shared ActiveCertificationExecution tab
 * fields.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    /// <summary>
    /// Walks the value recursively, adding one to depth at each level. Nesting, object width, array
    /// length and string length are all capped. Each result is cloned, so the returned element does
    /// not depend on any JsonDocument built along the way.
    /// </summary>
    private static JsonElement SanitizeJsonValue(JsonElement value, int depth)
    {
        // Certification evidence is intentionally secret safe as well as
        // deliberately bounded. A workflow must not be able to leak
        // credentials into durable diagnostics merely by misnaming an input
        // property. Values themselves remain typed JSON; semantically
        // sensitive names are the only redaction boundary here.
        if (depth >= 6)
            return JsonSerializer.SerializeToElement(new { truncated = true, reason = "maxDepth" }, JsonOptions).Clone();
        // Only the cases below rebuild a value. Numbers, booleans and null are returned as clones
        // unchanged.
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
            {
                // Ordinal keys keep property names exactly as they appeared, and the output
                // preserves the first 50 in enumeration order.
                var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
                var copied = 0;
                foreach (var property in value.EnumerateObject())
                {
                    // Once 50 properties are copied, the rest are replaced by a single count. For
                    // example, an object with 72 properties keeps 50 and gets
                    // _truncatedPropertyCount = 22.
                    if (copied == 50)
                    {
                        properties["_truncatedPropertyCount"] = value.EnumerateObject().Count() - 50;
                        break;
                    }
                    // A sensitive name replaces the whole value, whatever its JSON kind, with the
                    // string "[redacted]". Its contents are never recursed into, so nested secrets
                    // under that name are dropped too.
                    properties[property.Name] = IsSensitiveInputName(property.Name) ? "[redacted]" : SanitizeJsonValue(property.Value, depth + 1);
                    copied++;
                }
                return JsonSerializer.SerializeToElement(properties, JsonOptions).Clone();
            }
            case JsonValueKind.Array:
            {
                var values = new List<object?>();
                var copied = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // Arrays keep at most MaxSamples items. A trailing marker object records how
                    // many items were omitted, computed from the full array length.
                    if (copied == MaxSamples) { values.Add(new { truncated = true, omittedCount = value.GetArrayLength() - MaxSamples }); break; }
                    values.Add(SanitizeJsonValue(item, depth + 1));
                    copied++;
                }
                return JsonSerializer.SerializeToElement(values, JsonOptions).Clone();
            }
            case JsonValueKind.String:
            {
                var s = value.GetString();
                // The limit counts UTF-16 chars, not bytes. A null string or one of 1000 chars or
                // fewer passes through unchanged.
                if (s is null || s.Length <= 1000) return value.Clone();
                // A longer string becomes an object with its full length and the first 1000 chars,
                // so the evidence shows the size without storing it all.
                return JsonSerializer.SerializeToElement(new { truncated = true, length = s.Length, prefix = s[..1000] }, JsonOptions).Clone();
            }
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                return value.Clone();
            default:
                // Any other kind, such as Undefined, is stored as the string form of the element.
                return JsonSerializer.SerializeToElement(value.ToString(), JsonOptions).Clone();
        }
    }

    private static bool IsSensitiveInputName(string name)
    {
        // Underscores and hyphens are removed and the name is lowercased before matching.
        // "X-Api-Key" becomes "xapikey" and "Access_Token" becomes "accesstoken", and both are
        // caught.
        var normalized = name.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        // Matching is by substring, so any name that merely contains a listed word is also
        // redacted; "pageTokenLimit" contains "token", for instance.
        return normalized.Contains("secret", StringComparison.Ordinal)
            || normalized.Contains("password", StringComparison.Ordinal)
            || normalized.Contains("token", StringComparison.Ordinal)
            || normalized.Contains("authorization", StringComparison.Ordinal)
            || normalized.Contains("bearer", StringComparison.Ordinal)
            || normalized.Contains("cookie", StringComparison.Ordinal)
            || normalized.Contains("headers", StringComparison.Ordinal)
            || normalized.Contains("credential", StringComparison.Ordinal)
            || normalized.Contains("apikey", StringComparison.Ordinal)
            || normalized.Contains("accesskey", StringComparison.Ordinal)
            || normalized.Contains("privatekey", StringComparison.Ordinal);
    }

    /// <summary>
    /// Labels each input key with the layer it came from. Keys are the sorted union of all three
    /// inputs. A caller value beats a descriptor default, and anything else is a runner default.
    /// For example, if "limit" is in both the default and caller inputs, it is labelled
    /// callerOverride. A key found only in the effective input is labelled runnerDefault.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CreateInputFieldSources(JsonElement? defaultInput, JsonElement? callerInput, JsonElement? effectiveInput)
    {
        var all = new SortedSet<string>(StringComparer.Ordinal);
        AddKeys(defaultInput, all);
        AddKeys(callerInput, all);
        AddKeys(effectiveInput, all);
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in all)
            sources[key] = HasObjectProperty(callerInput, key) ? "callerOverride" : HasObjectProperty(defaultInput, key) ? "descriptorDefault" : "runnerDefault";
        return sources;
    }

    private static void AddKeys(JsonElement? input, ISet<string> keys)
    {
        // A null input, or one that is not a JSON object (such as an array), adds no keys.
        if (input is not { ValueKind: JsonValueKind.Object }) return;
        foreach (var property in input.Value.EnumerateObject()) keys.Add(property.Name);
    }
    private static bool HasObjectProperty(JsonElement? input, string name)
        => input is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out _);

    /// <summary>
    /// Returns the summary unchanged when its raw JSON fits the byte budget. Otherwise it returns
    /// an envelope with the plan item's identity, the caller's context, the warnings plus a
    /// truncation note, and the raw text passed through TruncateUtf16.
    /// </summary>
    private static JsonElement BoundInputSummary(JsonElement summary, ExtractorCertificationPlanItem item, string finalUrl, string companyName, string slug, string sourcePortalUrl, string inputSignature, IReadOnlyList<string> warnings)
    {
        // Keep the bounded evidence useful by storing a bound summary instead
        // of allowing surplus input to turn into a hard persistence failure.
        var full = summary.GetRawText();
        // The budget is at least 1024 bytes, even if the plan item asks for less or for zero.
        var maxBytes = Math.Max(1024, item.MaxEvidenceBytes);
        // The comparison uses UTF-8 byte count rather than string length, so multi-byte characters
        // count at full size.
        var fullBytes = Encoding.UTF8.GetByteCount(full);
        if (fullBytes <= maxBytes) return summary.Clone();
        var extended = warnings.Concat(new[] { $"Input summary was truncated from {fullBytes} byte(s) to preserve evidence bounds." }).ToArray();
        return JsonSerializer.SerializeToElement(new
        {
            schemaVersion = "talletix.extractorCertification.inputSummary.v1", extractorId = item.ExtractorId,
            sourceContext = new { extractorId = item.ExtractorId, label = item.Label, sourcePath = item.SourcePath, profile = item.Profile,
                sourceIdentity = new { kind = item.SourceKind, url = item.SourceUrl, label = item.SourceLabel },
                workflowName = item.WorkflowName, workflowWorkerQueue = item.WorkerQueueName },
            url = finalUrl, finalUrl, domain = finalUrl, companyName, companySlug = slug, sourcePortalUrl,
            workflowName = item.WorkflowName, workflowWorkerQueue = item.WorkerQueueName,
            inputSignature, warnings = extended, truncated = true, originalBytes = fullBytes, json = TruncateUtf16(full, maxBytes)
        }, JsonOptions).Clone();
    }

    /// <summary>
    /// Linked stages are reduced to their ids, states and counters. Per-sample results and
    /// per-stage diagnostics are left out of the stat summary. Diagnostic severity is written as a
    /// lowercase enum name.
    /// </summary>
    private static string CreateStatSummaryJson(ExtractorCertificationService.CertificationResultMaterial material, ExtractorCertificationProvenance? provenance = null)
        => JsonSerializer.Serialize(new
        {
            provenance,
            outputSummary = material.EvidenceSummary,
            discoveryStage = material.DiscoveryStage,
            linkedStages = material.LinkedStages?.Select(stage => new
            {
                stage.StageId, stage.ParentExtractorId, stage.Role, stage.TargetExtractorId, stage.State, stage.Status, stage.HealthState,
                stage.CandidateCount, stage.SelectedCount, stage.CompletedCount, stage.SuccessfulCount, stage.FailedCount, stage.InconclusiveCount, stage.CancelledCount, stage.Truncated
            }).ToArray(),
            diagnostics = material.Diagnostics.Select(issue => new { severity = issue.Severity.ToString().ToLowerInvariant(), message = issue.Message, field = issue.Field }).ToArray()
        }, JsonOptions);

    /// <summary>
    /// Only two outcomes exist: a pipeline provenance, or Standalone. Any other non-null provenance
    /// collapses to Standalone.
    /// </summary>
    private static ExtractorCertificationProvenance NormalizeProvenance(ExtractorCertificationProvenance? provenance)
    {
        if (provenance is null) return ExtractorCertificationProvenance.Standalone;
        // Either marker alone is enough. The rebuilt record sets both SourceKind and Origin to the
        // canonical pipeline values, trims the pipeline ids to null, and sets the flag with a
        // reason excluding it from the standalone latest result.
        if (string.Equals(provenance.SourceKind, "pipelineExecution", StringComparison.Ordinal) || string.Equals(provenance.Origin, "pipeline", StringComparison.Ordinal))
            return new ExtractorCertificationProvenance("pipelineExecution", "pipeline", TrimToNull(provenance.PipelineRunId), TrimToNull(provenance.PipelineId), TrimToNull(provenance.PipelineStageId), false, "pipeline_execution_evidence_excluded_from_standalone_extractor_latest");
        return ExtractorCertificationProvenance.Standalone;
    }

    /// <summary>
    /// Pipeline runs get ids keyed by the pipeline run id, falling back to this run's id when that
    /// is blank. All other runs are keyed by run and extractor.
    /// </summary>
    private static string CreateCertificationStatId(CertificationRunState state, ExtractorCertificationPlanItem item)
        => string.Equals(state.Provenance.SourceKind, "pipelineExecution", StringComparison.Ordinal)
            ? ExtractorRunStatIds.CreatePipelineExecutionCertification(TrimToNull(state.Provenance.PipelineRunId) ?? state.RunId, state.RunId, item.ExtractorId)
            : ExtractorRunStatIds.CreateCertification(state.RunId, item.ExtractorId);

    private static string CreateCertificationStatSourceKind(ExtractorCertificationProvenance provenance)
        => string.Equals(provenance.SourceKind, "pipelineExecution", StringComparison.Ordinal) ? PipelineExecutionCertificationStatsSourceKind : StandaloneCertificationStatsSourceKind;

    /// <summary>
    /// The discovery stage status is built up front from the discovery result and handed to
    /// ApplyLinkedStageOutcome with every linked stage result. Each stage is recorded even when it
    /// is skipped.
    /// </summary>
    private async Task<CertificationResultMaterial> RunLinkedStagesAsync(CertificationRunState state, ExtractorCertificationPlanItem parent, CertificationResultMaterial discovery, ActiveCertificationExecution active, bool parentOwnsBrowserSlot)
    {
        var discoveryStage = new ExtractorCertificationStageStatus($"discovery:{parent.ExtractorId}", parent.ExtractorId, discovery.State, discovery.Status, discovery.HealthState, discovery.ItemCount, discovery.TraversalComplete, discovery.Truncated);
        var results = new List<ExtractorCertificationLinkedStageResult>();
        foreach (var stage in parent.LinkedStages ?? Array.Empty<ExtractorCertificationLinkedPlanStage>())
        {
            // Non-runnable stages are recorded as blocked along with the plan's own diagnostics,
            // before discovery health is checked.
            if (!stage.Runnable)
            {
                results.Add(CreateLinkedStageNotObserved(stage, "blocked", "not_certifiable", "Linked certification stage is not runnable.", stage.Diagnostics));
                continue;
            }
            // Any discovery status outside HealthyStatuses skips live navigation for every linked
            // stage in this parent.
            if (!HealthyStatuses.Contains(discovery.Status))
            {
                results.Add(CreateLinkedStageNotObserved(stage, "not_observed", "not_observed", "Discovery did not produce a healthy result, so linked detail navigation was not attempted.", null));
                continue;
            }
            // A healthy but empty discovery gives not_observed instead of a failure, because no
            // item can supply a target URL.
            if (discovery.ItemCount == 0)
            {
                results.Add(CreateLinkedStageNotObserved(stage, "not_observed", "not_observed", "Discovery was validly empty; no live detail item was available.", null));
                continue;
            }
            // The full execution item list is preferred. Samples are used only when it is null,
            // and the truncation flag travels with whichever list is used.
            results.Add(await RunLinkedStageAsync(
                state, parent, stage, discovery.ExecutionItems ?? discovery.ItemSamples,
                discovery.ExecutionItemsTruncated, active, parentOwnsBrowserSlot));
        }
        return ApplyLinkedStageOutcome(discovery, discoveryStage, results);
    }

    private async Task<ExtractorCertificationLinkedStageResult> RunLinkedStageAsync(
        CertificationRunState state,
        ExtractorCertificationPlanItem parent,
        ExtractorCertificationLinkedPlanStage stage,
        IReadOnlyList<JsonElement> items,
        bool itemsTruncated,
        ActiveCertificationExecution active,
        bool parentOwnsBrowserSlot)
    {
        var diagnostics = new List<ExtractorCertificationDiagnostic>();
        // Candidates are keyed by exact target URL, so items that resolve to the same URL collapse
        // into one.
        var candidates = new Dictionary<string, LinkedCandidate>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var runtimeValues = CreateRuntimeBindingValues(parent.ExtractorId, stage, item);
            // The stage's URL binding is evaluated against values built from this item. Any names
            // it could not resolve come back in unresolved.
            var url = NodeString(WorkspaceBindingExpressionEvaluator.Evaluate(JsonSerializer.SerializeToElement(stage.TargetUrlBinding), runtimeValues, out var unresolved));
            // Each unusable item adds its own error diagnostic and is skipped. Those errors later
            // force the stage status to inconclusive.
            if (unresolved.Count > 0 || !IsAbsoluteHttpUrl(url))
            {
                diagnostics.Add(new ExtractorCertificationDiagnostic(
                    ExtractorCertificationDiagnosticSeverity.Error,
                    unresolved.Count > 0 ? $"Linked target URL binding requires unavailable value(s): {string.Join(", ", unresolved)}." : "Linked target URL binding did not produce an absolute HTTP URL.",
                    parent.ExtractorId, state.RunId, null, null, $"certification.linkedRefs.{stage.Role}.targetUrl"));
                continue;
            }
            var sampleId = CreateLinkedSampleId(parent.ExtractorId, stage.Role, stage.TargetExtractorId, url);
            var candidate = new LinkedCandidate(url, item.Clone(), sampleId);
            // Among duplicates of one URL, the item with the ordinally smallest raw JSON wins. The
            // choice therefore does not depend on the order discovery returned the items.
            if (!candidates.TryGetValue(url, out var existing) || string.CompareOrdinal(candidate.Item.GetRawText(), existing.Item.GetRawText()) < 0) candidates[url] = candidate;
        }
        // Sorting by sample id before taking MaxSamples makes the selection repeatable across runs
        // with the same items.
        var selected = candidates.Values.OrderBy(candidate => candidate.SampleId, StringComparer.Ordinal).Take(stage.MaxSamples).ToArray();
        var samples = new List<ExtractorCertificationLinkedSampleResult>(selected.Length);
        foreach (var candidate in selected)
        {
            // After cancellation, each remaining candidate is still recorded as a cancelled
            // sample, so it appears in the counts.
            if (active.Cancellation.IsCancellationRequested)
            {
                samples.Add(CreateCancelledSample(state.RunId, parent.ExtractorId, stage, candidate, null));
                continue;
            }
            var acquiredBrowserSlot = false;
            try
            {
                // A slot is taken only when the parent does not already hold one. Otherwise each
                // linked sample would take a second slot on top of the parent's.
                if (!parentOwnsBrowserSlot)
                {
                    await _browserSlots.WaitAsync(active.Cancellation.Token);
                    acquiredBrowserSlot = true;
                    active.BrowserInUse = true;
                }
                samples.Add(await RunLinkedSampleAsync(state, parent, stage, candidate, active));
            }
            catch (OperationCanceledException) { samples.Add(CreateCancelledSample(state.RunId, parent.ExtractorId, stage, candidate, null)); }
            finally
            {
                // The slot is released only if it was acquired. If WaitAsync is cancelled, the
                // flag stays false and nothing is released.
                if (acquiredBrowserSlot)
                {
                    active.BrowserInUse = false;
                    _browserSlots.Release();
                }
            }
        }
        // This covers discovery items that all failed URL binding. Each one already has its own
        // diagnostic, and this adds a stage-level error as well.
        if (candidates.Count == 0) diagnostics.Add(new ExtractorCertificationDiagnostic(ExtractorCertificationDiagnosticSeverity.Error,
            "Discovery returned items, but none produced a valid linked target URL.", parent.ExtractorId, state.RunId, null, null,
            $"certification.linkedRefs.{stage.Role}.targetUrl"));

        var broken = samples.Count(sample => sample.HealthState == "broken");
        var incomplete = samples.Count(sample => sample.HealthState == "inconclusive");
        var cancelled = samples.Count(sample => sample.Status == "cancelled");
        var healthy = samples.Count(sample => sample.HealthState == "healthy");
        // Precedence: the first broken sample's status, then inconclusive (on any inconclusive
        // sample or error diagnostic), then qualified only if every selected sample is healthy,
        // otherwise not_observed. For example, 3 selected with 2 healthy and 1 inconclusive gives
        // inconclusive. With 3 healthy and no errors it gives qualified.
        var status = broken > 0 ? samples.First(sample => sample.HealthState == "broken").Status
            : incomplete > 0 || diagnostics.Any(issue => issue.Severity == ExtractorCertificationDiagnosticSeverity.Error) ? "inconclusive"
            : healthy == selected.Length && selected.Length > 0 ? "qualified"
            : "not_observed";
        var health = broken > 0 ? "broken" : status == "qualified" ? "healthy" : "inconclusive";
        // The stage is cancelled only when every selected sample was cancelled and at least one
        // was selected. Otherwise it is failed on any broken sample, or completed.
        var stageState = cancelled == selected.Length && selected.Length > 0 ? "cancelled" : broken > 0 ? "failed" : "completed";
        // Truncated is set when discovery items were truncated or when deduplicated candidates
        // exceeded the sample limit. Diagnostics are capped at 100.
        return new ExtractorCertificationLinkedStageResult(stage.StageId, parent.ExtractorId, stage.Role, stage.TargetExtractorId, stageState, status, health, candidates.Count, selected.Length, samples.Count, healthy, broken, incomplete, cancelled, itemsTruncated || candidates.Count > selected.Length, samples, diagnostics.Take(100).ToArray());
    }

    private async Task<ExtractorCertificationLinkedSampleResult> RunLinkedSampleAsync(CertificationRunState state, ExtractorCertificationPlanItem parent, ExtractorCertificationLinkedPlanStage stage, LinkedCandidate candidate, ActiveCertificationExecution active)
    {
        var startedAt = DateTimeOffset.UtcNow;
        // The execution id combines run, parent, role, target and sample id, so each sample in a
        // run gets its own id.
        var executionId = $"{state.RunId}:{parent.ExtractorId}:{stage.Role}:{stage.TargetExtractorId}:{candidate.SampleId}";
        string? tabId = null;
        NavigationOperationResult? navigation = null;
        var navigationAttempts = 0;
        var readinessObserved = false;
        int? renderedDomBytes = null;
        try
        {
            // This throw is caught by the general handler below, so a missing browser service
            // yields an inconclusive sample named InvalidOperationException.
            if (_tabManager is null || _browserAutomation is null) throw new InvalidOperationException("Linked certification requires browser automation.");
            var tab = await _tabManager.CreateTabAsync($"Certification: {parent.Label} -> {stage.TargetLabel}", TabOrigin.Script);
            tabId = tab.Id;
            _tabManager.SetViewportByName(tabId, "Full HD");
            _tabManager.SetActiveTab(tabId);
            // Publishing the tab on the shared execution record lets other code see which tab this
            // sample is using. The finally block clears it.
            active.TabId = tabId;
            UpdateItemExecutionResources(state, parent.ExtractorId, active.TaskId, tabId);
            // Cancellation is checked before each attempt, so a cancel during backoff or between
            // attempts ends as a cancelled sample.
            for (var attempt = 1; attempt <= stage.NavigationMaxAttempts; attempt++)
            {
                active.Cancellation.Token.ThrowIfCancellationRequested();
                navigationAttempts = attempt;
                try
                {
                    // WaitAsync bounds each attempt by the stage timeout and throws
                    // TimeoutException when that elapses, which the handler below turns into an
                    // attempt result.
                    navigation = await _browserAutomation.NavigateToUrlAsync(candidate.Url, true, tabId, null, true, active.Cancellation.Token)
                        .WaitAsync(TimeSpan.FromMilliseconds(stage.NavigationTimeoutMs), active.Cancellation.Token);
                }
                catch (TimeoutException exception)
                {
                    // The observer command is a foreground browser operation.
                    // Do not requeue or overlap it after the bounded wait.
                    navigation = null;
                    // Only the last attempt's timeout ends the sample. Earlier timeouts leave
                    // navigation null and reach the retry check below.
                    if (attempt == stage.NavigationMaxAttempts)
                        return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, "navigation_timeout", exception.Message, startedAt, null, "timeout");
                }
                if (!ShouldRetryNavigation(navigation) || attempt == stage.NavigationMaxAttempts) break;
                // Exponential backoff, with the shift capped at 10 and the delay capped at 30 s.
                // With an initial 500 ms, attempts 1, 2 and 3 wait 500, 1000 and 2000 ms.
                var delay = Math.Min(stage.NavigationInitialBackoffMs * (1 << Math.Min(attempt - 1, 10)), 30000);
                if (delay > 0) await Task.Delay(delay, active.Cancellation.Token);
            }
            // Reached after the last attempt or when the retry check declines. The navigation
            // result decides whether a document exists to inspect.
            if (!NavigationCanProvideDocument(navigation))
                return CreateNavigationFailureSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, startedAt);
            if (stage.Readiness is null)
                return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, "document_readiness_invalid", "Linked certification plan did not resolve a valid structured readiness value.", startedAt, null, "inconclusive");
            // The plan chooses either a shadow-path wait or a CSS selector wait.
            var readiness = await (stage.Readiness.UsesShadowPath
                ? _browserAutomation.WaitForShadowReadyAsync(stage.Readiness.ShadowPath, stage.NavigationTimeoutMs, AbsoluteMaxExtractors, tabId)
                : _browserAutomation.WaitForReadyAsync(stage.Readiness.Selector, stage.NavigationTimeoutMs, AbsoluteMaxExtractors, "css", tabId))
                .WaitAsync(TimeSpan.FromMilliseconds(stage.NavigationTimeoutMs + 1000), active.Cancellation.Token);
            // Recorded so that any later failure sample still reports that readiness was observed.
            readinessObserved = readiness.success;
            if (!readiness.success)
            {
                return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, "document_not_ready", readiness.error ?? "Structured linked readiness was not observed.", startedAt, null, "inconclusive");
            }
            // Final URL order: navigation's final URL, then the tab's current URL, then the
            // candidate URL. Blank values are skipped at each step.
            var finalUrl = TrimToNull(navigation?.FinalUrl) ?? TrimToNull(await _browserAutomation.GetUrlAsync(tabId).WaitAsync(TimeSpan.FromMilliseconds(stage.NavigationTimeoutMs), active.Cancellation.Token)) ?? candidate.Url;
            var renderedDom = await _browserAutomation.GetDomAsync(tabId).WaitAsync(TimeSpan.FromMilliseconds(stage.NavigationTimeoutMs), active.Cancellation.Token);
            renderedDomBytes = Encoding.UTF8.GetByteCount(renderedDom);
            // The size check uses UTF-8 bytes and runs before any binding, so an oversized page
            // never reaches the child extractor.
            if (renderedDomBytes > stage.MaxRenderedDomBytes) return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, "rendered_dom_too_large", $"Rendered DOM is {renderedDomBytes} bytes; linked stage limit is {stage.MaxRenderedDomBytes} bytes.", startedAt, finalUrl, "inconclusive");
            // The child input is built from the discovery item, both URLs, the navigation result
            // and the rendered DOM.
            var input = BindLinkedInput(parent.ExtractorId, stage, candidate.Item, candidate.Url, finalUrl, navigation, renderedDom);
            var child = await RunLinkedChildExtractorAsync(state, parent, stage, input, active);
            return CreateChildSampleResult(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, finalUrl, navigation, navigationAttempts, readinessObserved, renderedDomBytes, child, startedAt);
        }
        catch (OperationCanceledException) { return CreateCancelledSample(state.RunId, parent.ExtractorId, stage, candidate, startedAt); }
        catch (TimeoutException exception) { return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, "timeout", exception.Message, startedAt, null, "timeout"); }
        catch (Exception exception) { return CreateInconclusiveSample(executionId, candidate.SampleId, parent.ExtractorId, stage, candidate.Url, navigation, navigationAttempts, readinessObserved, renderedDomBytes, exception.GetType().Name, exception.Message, startedAt, null, "inconclusive"); }
        finally
        {
            // The tab is closed only if the tab manager still knows it, so a tab that is already
            // gone is not closed again.
            if (tabId is not null && _tabManager?.GetTab(tabId) is not null) _tabManager.CloseTab(tabId);
            active.TabId = null;
            // Clearing the item's resources after every outcome keeps the shared state from
            // pointing at a closed tab.
            UpdateItemExecutionResources(state, parent.ExtractorId, active.TaskId, null);
        }
    }
}

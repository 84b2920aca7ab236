/*
 * Runs one extractor certification for an enterprise lease and turns the outcome into a hashed
 * JSON summary result. ExecuteAsync resolves the mode from the lease capabilities and opens either
 * an API runtime or a browser session as a disposable scope. It then plans the single extractor,
 * checks the plan against the lease, starts the run, waits for it and reads the execution result.
 * An accepted result with an output binding is validated, and optionally mapped, before a
 * materialization payload is built. Failures come back as results built by Failure, while a
 * cancellation requested through the token is rethrown, and the opened scope is disposed in
 * finally.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Enterprise.Node;
using Talletix.Node;
using Talletix.Semantics.Artifacts;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;
using Talletix.Services;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Executes one qualified enterprise certification lease through the node's local carriers.
/// </summary>
public sealed class NodeEnterpriseCertificationExecutor
{
    /// <summary>
    /// Quick runs get 60 seconds and coverage runs get 120 seconds, passed as TimeoutMs to both the
    /// plan request and the start request.
    /// </summary>
    private const int QuickExecutionTimeoutMs = 60_000;
    private const int CoverageExecutionTimeoutMs = 120_000;
    /// <summary>
    /// Caps items in the plan and start requests, clamps the reported item count, and bounds
    /// validation and mapping.
    /// </summary>
    private const int MaximumItems = 100;
    /// <summary>
    /// Used only in coverage mode; quick mode requests one page and one section.
    /// </summary>
    private const int MaximumCoveragePages = 50;
    private const int MaximumCoverageSections = 50;

    /// <summary>
    /// Serves every execution family other than exactly "api".
    /// </summary>
    private readonly INodeEnterpriseLeaseExecutionSessionFactory _browserExecutionSessions;
    private readonly INodeEnterpriseApiLeaseRuntimeFactory _apiLeaseRuntimes;
    private readonly NodeActivityLogService _activity;

    public NodeEnterpriseCertificationExecutor(
        INodeEnterpriseLeaseExecutionSessionFactory executionSessions,
        INodeEnterpriseApiLeaseRuntimeFactory apiLeaseRuntimes,
        NodeActivityLogService activity)
    {
        _browserExecutionSessions = executionSessions;
        _apiLeaseRuntimes = apiLeaseRuntimes;
        _activity = activity;
    }

    /// <summary>
    /// Every failure is returned as a result rather than thrown, except a cancellation requested
    /// through the token, which is rethrown after cancelling any started run.
    /// </summary>
    internal async Task<NodeEnterpriseLeaseExecutionResult> ExecuteAsync(
        EnterpriseLeaseGrant lease,
        NodeEnterpriseLeaseExecutionPreflight preflight,
        NodeEnterpriseLeaseWorkspace workspace,
        CancellationToken cancellationToken)
    {
        if (!EnterpriseExtractorCertificationCapabilities.TryResolveMode(
                lease.RequiredCapabilities,
                out var mode))
        {
            // No mode resolved, so the failure summary is labelled with "quick".
            return Failure("work-capability-contract-missing", "quick");
        }

        // Any resolved mode other than exactly "coverage" gets the quick limits.
        var executesCoverage = string.Equals(mode, "coverage", StringComparison.Ordinal);
        var timeoutMilliseconds = executesCoverage
            ? CoverageExecutionTimeoutMs
            : QuickExecutionTimeoutMs;
        var requestedPages = executesCoverage ? MaximumCoveragePages : 1;
        var requestedSections = executesCoverage ? MaximumCoverageSections : 1;
        // Declared outside the try so the cancellation catch and the finally block can reach the
        // run id, runtime and scope.
        string? runId = null;
        IAsyncDisposable? executionScope = null;
        IExtractorCertificationService? certification = null;
        var result = default(NodeEnterpriseLeaseExecutionResult);

        try
        {
            // Ordinal comparison, so "API" in another case takes the browser path.
            if (string.Equals(lease.ExecutionFamily, "api", StringComparison.Ordinal))
            {
                var opened = await _apiLeaseRuntimes
                    .OpenAsync(workspace.RootPath, cancellationToken)
                    .ConfigureAwait(false);
                if (!opened.Accepted || opened.Runtime is null)
                {
                    return Failure(opened.FailureCode ?? "api-runtime-open-failed", mode);
                }

                executionScope = opened.Runtime;
                certification = opened.Runtime.Certification;
            }
            else
            {
                var opened = await _browserExecutionSessions
                    .OpenAsync(workspace.RootPath, lease.TargetDomain, cancellationToken)
                    .ConfigureAwait(false);
                if (!opened.Accepted || opened.Session is null)
                {
                    return Failure(opened.FailureCode ?? "lease-workspace-open-failed", mode);
                }

                executionScope = opened.Session;
                certification = opened.Session.Certification;
            }

            // The scope is already assigned here, so it is still disposed in finally when
            // Certification is null.
            if (certification is null)
            {
                return Failure("certification-runtime-missing", mode);
            }

            // Carries the same limits as the later start request, and the start request sends this
            // plan's PlanHash, so the two must stay in step.
            var selectedRequest = new ExtractorCertificationPlanRequest(
                [lease.ExtractorId],
                Mode: mode,
                MaxExtractors: 1,
                TimeoutMs: timeoutMilliseconds,
                MaxItems: MaximumItems,
                MaxSampleBytes: 4096,
                MaxDiagnostics: 50,
                MaxPages: requestedPages,
                MaxSections: requestedSections,
                RequireTraversalComplete: executesCoverage,
                Input: lease.Input);
            var currentPlan = certification.Plan(selectedRequest);
            // SingleOrDefault throws if two items share the id, and that exception ends in the
            // general catch as "execution-internal".
            var selected = currentPlan.Items.SingleOrDefault(candidate =>
                string.Equals(candidate.ExtractorId, lease.ExtractorId, StringComparison.Ordinal));
            var linkedStages = selected?.LinkedStages;
            // True only when LinkedStages is non-null and non-empty.
            var hasLinkedPlan = linkedStages is { Count: > 0 };
            var declaresLinkedRuntime = lease.RequiredCapabilities.Contains(
                "linked-certification-v1",
                StringComparer.Ordinal);
            // The presence of linked stages must match the "linked-certification-v1" capability
            // both ways. A plan with linked stages fails for a lease without that capability, and
            // so does a lease with it whose plan has none.
            if (!currentPlan.WorkspaceOpen
                || !currentPlan.StoreOpen
                || currentPlan.RunnableCount != 1
                || selected is null
                || !selected.Runnable
                || hasLinkedPlan != declaresLinkedRuntime
                || !string.Equals(selected.ExecutionFamily, lease.ExecutionFamily, StringComparison.Ordinal))
            {
                return Failure("runtime-preflight-mismatch", mode);
            }
            // Confirm is true and the PlanHash ties this run to the plan checked above.
            var start = certification.Start(new ExtractorCertificationStartRequest(
                [lease.ExtractorId],
                Mode: mode,
                Confirm: true,
                MaxExtractors: 1,
                TimeoutMs: timeoutMilliseconds,
                MaxItems: MaximumItems,
                MaxSampleBytes: 4096,
                MaxDiagnostics: 50,
                MaxPages: requestedPages,
                MaxSections: requestedSections,
                RequireTraversalComplete: executesCoverage,
                Input: lease.Input,
                Provenance: ExtractorCertificationProvenance.Standalone,
                PlanHash: currentPlan.PlanHash));
            // Set before waiting so a cancellation during the wait can cancel this run.
            runId = start.RunId;
            // Polls every 10 ms, starting without delay.
            await certification.WaitForCompletionAsync(
                    runId,
                    initialDelayMilliseconds: 0,
                    pollMilliseconds: 10,
                    cancellationToken)
                .ConfigureAwait(false);
            var execution = certification.GetExecutionResult(runId, lease.ExtractorId);
            if (execution is null)
            {
                return Failure("execution-result-missing", mode);
            }

            // A null count becomes 0. A reported 250 becomes 100 and -3 becomes 0.
            var itemCount = Math.Clamp(execution.ItemCount ?? 0, 0, MaximumItems);
            var facts = EnterpriseExtractorCertificationEvidenceProjector.Project(execution.EvidenceSummary);
            var classificationAccepted = string.Equals(execution.Status, "qualified", StringComparison.Ordinal)
                || string.Equals(execution.Status, "qualified_empty", StringComparison.Ordinal);
            var healthAccepted = string.Equals(execution.HealthState, "healthy", StringComparison.Ordinal)
                || string.Equals(execution.HealthState, "stale", StringComparison.Ordinal);
            // Quick mode always counts as complete. In coverage mode a null TraversalComplete or
            // Truncated fails, because the code requires exactly true and exactly false.
            var coverageComplete = !executesCoverage
                || (facts.TraversalComplete == true && facts.Truncated == false);
            var accepted = classificationAccepted && healthAccepted && coverageComplete;
            // Coverage failure wins only when coverage is incomplete. Otherwise the status
            // decides, so status "qualified" with a rejected health state maps to
            // "extractor-unhealthy".
            var failureCode = accepted
                ? null
                : executesCoverage && !coverageComplete
                    ? "extractor-coverage-incomplete"
                    : ClassificationFailureCode(execution.Status);
            NodeEnterpriseMaterializationPayload? materializationPayload = null;
            var materializationItemCount = itemCount;
            // Any materialization check that fails returns a bare failure result, discarding the
            // execution summary.
            if (accepted && lease.OutputBinding is not null)
            {
                if (execution.Items is null)
                {
                    return Failure("materialization-execution-items-unavailable", mode);
                }

                if (execution.ItemsTruncated)
                {
                    return Failure("materialization-output-truncated", mode);
                }

                if (preflight.DataProductPipelinePlan is null)
                {
                    return Failure("materialization-plan-missing", mode);
                }

                // Serialized once and reused for validation, mapping and the payload. The payload
                // carries these raw items, not the mapped output.
                var rawBatch = JsonSerializer.SerializeToElement(execution.Items);
                var validation = PipelineValidationRuleExecutor.Execute(
                    preflight.DataProductPipelinePlan.Validation,
                    rawBatch,
                    new PipelineValidationRuleExecutionOptions(921_600, MaximumItems));
                if (!validation.Valid || validation.Truncated)
                {
                    return Failure("materialization-validation-failed", mode);
                }

                // Replaces the clamped count with the full item count. A mapper then replaces it
                // again with its output count.
                materializationItemCount = execution.Items.Count;
                if (preflight.DataProductPipelinePlan.Mapper is not null)
                {
                    var mapped = PipelineMapperExecutor.Execute(
                        preflight.DataProductPipelinePlan.Mapper,
                        rawBatch,
                        new PipelineMapperExecutionOptions(921_600, 4_194_304, 500, MaximumItems, PreserveMappingResults: true));
                    if (!mapped.Valid || mapped.Truncated || mapped.Output is null)
                    {
                        return Failure("materialization-mapping-failed", mode);
                    }

                    materializationItemCount = mapped.OutputItemCount;
                }

                // The summary and the result report the materialization count, not the clamped
                // execution count.
                itemCount = materializationItemCount;
                materializationPayload = new NodeEnterpriseMaterializationPayload(
                    CreateMaterializationBatchId(lease),
                    DateTimeOffset.UtcNow,
                    rawBatch);
            }

            // The contract is "data-product-materialization-v1" whenever an output binding exists,
            // even when the result failed.
            var summary = CreateSummary(
                accepted ? "succeeded" : "failed",
                execution.Status,
                execution.HealthState,
                itemCount,
                failureCode,
                lease.OutputBinding is not null
                    ? "data-product-materialization-v1"
                    : EnterpriseExtractorCertificationCapabilities.ContractForMode(mode),
                mode,
                facts.TraversalComplete,
                facts.Truncated);
            // The hash in the result is taken over this exact serialized string.
            var summaryJson = summary.Serialize();
            var evidence = EnterpriseExtractorCertificationEvidenceArtifact.Create(
                summary,
                execution.ItemsTruncated,
                execution.EvidenceSummary);
            _activity.Info(
                accepted
                    ? $"Enterprise {lease.ExecutionFamily} extractor lease completed with a qualified certification result."
                    : $"Enterprise {lease.ExecutionFamily} extractor lease completed with a non-qualified certification result.",
                "Enterprise");
            // A preview is built only with the "extractor-output-preview-v1" capability and
            // non-null items. Its count uses the unclamped ItemCount, falling back to Items.Count.
            return new NodeEnterpriseLeaseExecutionResult(
                accepted,
                failureCode,
                Sha256(summaryJson),
                itemCount,
                summaryJson,
                materializationPayload,
                evidence,
                lease.RequiredCapabilities.Contains("extractor-output-preview-v1", StringComparer.Ordinal)
                    && execution.Items is not null
                    ? EnterpriseExtractorPreviewArtifact.Create(
                        lease.ExtractorId,
                        DateTimeOffset.UtcNow,
                        evidence,
                        execution.Items,
                        execution.ItemCount ?? execution.Items.Count)
                    : null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancel is called only once a run has started.
            if (runId is not null)
            {
                certification?.Cancel(runId, lease.ExtractorId);
            }

            // The filter limits this to token cancellations; any other OperationCanceledException
            // falls to the general catch.
            throw;
        }
        catch
        {
            // Exceptions from planning, running, validation or mapping all become
            // "execution-internal".
            result = Failure("execution-internal", mode);
        }
        finally
        {
            if (executionScope is not null)
            {
                // Runs on early returns, the rethrow and the general catch alike.
                await executionScope.DisposeAsync().ConfigureAwait(false);
            }
        }

        // Reached only after the general catch, since every path through the try returns or
        // throws.
        return result!;
    }

    /// <summary>
    /// Unlisted statuses, including "qualified" itself, map to "extractor-unhealthy".
    /// </summary>
    private static string ClassificationFailureCode(string status)
    {
        return status switch
        {
            "source_data_bad" => "extractor-source-data-bad",
            "site_changed" => "extractor-site-changed",
            "blocked" => "extractor-blocked",
            "navigation_failed" => "extractor-navigation-failed",
            "script_bug" => "extractor-script-bug",
            "inconclusive" => "extractor-inconclusive",
            "cancelled" => "extractor-cancelled",
            _ => "extractor-unhealthy"
        };
    }
    /// <summary>
    /// Failure results carry no status or health state, zero items, and no payload, evidence or
    /// preview. The contract comes from the mode.
    /// </summary>
    private static NodeEnterpriseLeaseExecutionResult Failure(string code, string mode)
    {
        var summary = CreateSummary(
            "failed",
            null,
            null,
            0,
            code,
            EnterpriseExtractorCertificationCapabilities.ContractForMode(mode),
            mode);
        var serialized = summary.Serialize();
        return new NodeEnterpriseLeaseExecutionResult(false, code, Sha256(serialized), 0, serialized, null, null, null);
    }
    /// <summary>
    /// Traversal and truncation default to null, so Failure summaries leave them unset.
    /// </summary>
    private static EnterpriseExtractorExecutionSummary CreateSummary(
        string state,
        string? status,
        string? healthState,
        int itemCount,
        string? failureCode,
        string contract,
        string mode,
        bool? traversalComplete = null,
        bool? truncated = null)
        => new(
            1,
            contract,
            state,
            mode,
            status,
            healthState,
            itemCount,
            failureCode,
            traversalComplete,
            truncated);

    /// <summary>
    /// The id is deterministic. The same lease, attempt, work unit and pipeline always give the
    /// same batch id, while a new attempt number gives a new one. The parts are joined with '\n',
    /// and a missing pipeline artifact digest joins as an empty string.
    /// </summary>
    private static string CreateMaterializationBatchId(EnterpriseLeaseGrant lease)
    {
        ReadOnlySpan<string?> identity =
        [
            lease.LeaseId,
            lease.AttemptNumber.ToString(CultureInfo.InvariantCulture),
            lease.WorkUnitId,
            lease.OutputBinding?.PipelineArtifact.Sha256,
        ];
        var inputJson = string.Join('\n', identity);
        // The result is "materialization-" followed by 64 lowercase hex characters.
        return "materialization-" + Sha256(inputJson);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the string and lowercases the hex text, giving 64 characters.
    /// </summary>
    private static string Sha256(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
            .ToLowerInvariant();
}

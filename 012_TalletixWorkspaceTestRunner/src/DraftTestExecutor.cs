/*
 * Runs one checked draft snapshot as a single-extractor test, through an API lease runtime or a
 * browser session chosen by the source's execution family, and returns a validated result. The
 * snapshot is validated and turned into a directory, a runtime is opened on it, and a
 * certification plan is built with fixed limits. The run starts only when that plan has exactly
 * one runnable item; the method then waits for completion, projects the evidence, builds a preview
 * and maps the runtime's messages into diagnostics. The local helpers share the directory,
 * snapshot, request and stopwatch, and any opened runtime is disposed in the finally block.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Talletix.Data;
using Talletix.Enterprise.Node;
using Talletix.Services;
using Talletix.Semantics.Artifacts;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Workspace.Authoring;

namespace Talletix.Workspace.TestRunner;

/// <summary>
/// Runs one immutable checked snapshot only through the shipped enterprise lease and certification
/// services. It never reads mutable draft state or invents browser/API result rows.
/// </summary>
public sealed class DraftTestExecutor(INodeEnterpriseApiLeaseRuntimeFactory apiRuntimes, INodeEnterpriseLeaseExecutionSessionFactory browserRuntimes) : IWorkspaceDraftTestExecutor
{
    public async Task<WorkspaceDraftTestExecution> ExecuteAsync(WorkspaceDraftTestSnapshot snapshot, CancellationToken token = default)
    {
        snapshot.Validate();
        token.ThrowIfCancellationRequested();
        var watch = Stopwatch.StartNew();
        var request = snapshot.Request;
        using var directory = new DraftTestDirectory(snapshot);
        IAsyncDisposable? runtime = null;
        IExtractorCertificationService? certification = null;
        string? runId = null;
        // Coverage mode gets a 120,000 ms lease and other modes 60,000 ms.
        var previewOnly = request.Mode == "coverage";
        var leaseMilliseconds = previewOnly ? 120_000 : 60_000;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The hard deadline is the lease plus 15 s (135,000 ms for coverage), so the runtime's own
        // TimeoutMs should normally expire before this token does.
        cancellation.CancelAfter(leaseMilliseconds + 15_000);
        try
        {
            // The execution family is matched exactly; any value other than "api" or "browser"
            // fails before a runtime is opened.
            if (snapshot.Source.ExecutionFamily == "api")
            {
                var opened = await apiRuntimes.OpenAsync(directory.Root, cancellation.Token).ConfigureAwait(false);
                if (!opened.Accepted || opened.Runtime is null) return Failed("draft-test-runtime", "The API test runtime could not open this draft.");
                runtime = opened.Runtime; certification = opened.Runtime.Certification;
            }
            else if (snapshot.Source.ExecutionFamily == "browser")
            {
                var opened = await browserRuntimes.OpenAsync(directory.Root, request.TargetDomain, cancellation.Token).ConfigureAwait(false);
                if (!opened.Accepted || opened.Session is null) return Failed("draft-test-runtime", "The browser test runtime is unavailable. Check the development runner's browser.");
                runtime = opened.Session; certification = opened.Session.Certification;
            }
            else return Failed("draft-test-runtime", "This source requires an unsupported test runtime.");
            // Plan and Start receive the same limits; only coverage allows 50 pages and sections
            // and requires a complete traversal.
            var plan = certification.Plan(new([request.ExtractorId], request.Mode, MaxExtractors: 1,
                TimeoutMs: leaseMilliseconds, MaxItems: 100, MaxSamples: 5, MaxSampleBytes: 2048,
                MaxEvidenceBytes: 4096, MaxDiagnostics: 20, MaxApiConcurrency: 1,
                MaxBrowserConcurrency: 1, MaxPages: previewOnly ? 50 : 1, MaxSections: previewOnly ? 50 : 1,
                RequireTraversalComplete: previewOnly, Input: request.Input));
            // Zero or several runnable items both count as a rejected preflight. Plan and item
            // messages are merged, deduplicated and capped at 20, with a generic message when
            // there are none.
            if (plan.RunnableCount != 1)
            {
                var plannerDiagnostics = plan.Diagnostics.Concat(plan.Items.SelectMany(item => item.Diagnostics))
                    .Select(d => Diagnostic("draft-test-preflight", d.Message)).Distinct().Take(20).ToArray();
                return plannerDiagnostics.Length == 0
                    ? Failed("draft-test-preflight", "Review this source's saved configuration before running it.")
                    : Result("failed", plannerDiagnostics);
            }
            // Start receives the hash of the plan that was just checked.
            var start = certification.Start(new([request.ExtractorId], request.Mode,
                Confirm: true, MaxExtractors: 1, TimeoutMs: leaseMilliseconds, MaxItems: 100, MaxSamples: 5,
                MaxSampleBytes: 2048, MaxEvidenceBytes: 4096, MaxDiagnostics: 20, MaxApiConcurrency: 1,
                MaxBrowserConcurrency: 1, MaxPages: previewOnly ? 50 : 1, MaxSections: previewOnly ? 50 : 1,
                RequireTraversalComplete: previewOnly, Input: request.Input, PlanHash: plan.PlanHash));
            runId = start.RunId;
            // Polls every millisecond with no initial delay, under the linked token, so both the
            // caller's cancel and the deadline stop the wait.
            await certification.WaitForCompletionAsync(runId, initialDelayMilliseconds: 0, pollMilliseconds: 1, cancellation.Token).ConfigureAwait(false);
            var execution = certification.GetExecutionResult(runId, request.ExtractorId);
            if (execution is null) return Failed("draft-test-result-missing", "The runtime did not return a result for this source.");
            var evidence = EnterpriseExtractorCertificationEvidenceProjector.Project(execution.EvidenceSummary);
            // The status must be qualified or qualified_empty. In coverage mode the evidence must
            // also report a complete, untruncated traversal; the explicit comparisons make null
            // fail.
            var passed = execution.Status is "qualified" or "qualified_empty" && (!previewOnly || evidence.TraversalComplete == true && evidence.Truncated == false);
            var state = passed ? "succeeded" : "failed";
            // The item count is clamped to 0..100, so null becomes 0 and 250 becomes 100.
            var artifact = EnterpriseExtractorCertificationEvidenceArtifact.Create(new(1,
                EnterpriseExtractorCertificationCapabilities.ContractForMode(request.Mode), state, request.Mode,
                execution.Status, execution.HealthState, Math.Clamp(execution.ItemCount ?? 0, 0, 100),
                passed ? null : "draft-test-execution", evidence.TraversalComplete, evidence.Truncated), execution.ItemsTruncated,
                execution.EvidenceSummary);
            // A preview is built only when items came back, and the count falls back to the list's
            // length.
            var preview = execution.Items is null ? null :
                EnterpriseExtractorPreviewArtifact.Create(request.ExtractorId, DateTimeOffset.UtcNow, artifact, execution.Items,
                    execution.ItemCount ?? execution.Items.Count);
            // Only 19 findings are taken, so an inserted error message brings the total to at most
            // 20.
            var diagnostics = execution.Diagnostics.Take(19).Select(d => Diagnostic("draft-test-finding", d.Message)).ToList();
            if (!string.IsNullOrWhiteSpace(execution.ErrorMessage)) diagnostics.Insert(0, Diagnostic("draft-test-execution", execution.ErrorMessage));
            // A runtime "timeout" status overrides the succeeded or failed state.
            return Result(execution.Status == "timeout" ? "timed-out" : state, [.. diagnostics.DistinctBy(d => (d.Message, d.SourcePath, d.Line))], preview);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only cancellations of the linked token; a started run is also
            // cancelled in the runtime.
            if (runId is not null) certification?.Cancel(runId, request.ExtractorId);
            // The caller's token means "cancelled", otherwise the internal deadline fired and the
            // result is "timed-out".
            return Result(token.IsCancellationRequested ? "cancelled" : "timed-out", []);
        }
        finally { if (runtime is not null) await runtime.DisposeAsync().ConfigureAwait(false); }

        WorkspaceDraftTestExecution Failed(string code, string message) => Result("failed", [Diagnostic(code, message)]);
        WorkspaceDraftTestDiagnostic Diagnostic(string code, string message)
        {
            // The directory root is replaced case-insensitively, so messages do not show the local
            // path.
            var untrusted = message.Replace(directory.Root, "[draft]", StringComparison.OrdinalIgnoreCase);
            var sourcePath = snapshot.Source.ImplementationPath;
            int? line = null;
            // Two prefixes are accepted: "path:line: " and "Line N: ", with the line number
            // between 1 and 9,999,999.
            var location = Regex.Match(untrusted, "\\A(?<path>[^:\\r\\n]{1,1024}):(?<line>[1-9][0-9]{0,6}): ", RegexOptions.CultureInvariant);
            if (!location.Success) location = Regex.Match(untrusted, "\\ALine (?<line>[1-9][0-9]{0,6}): ", RegexOptions.CultureInvariant);
            if (location.Success && int.TryParse(location.Groups["line"].Value, out var parsedLine))
            {
                // Runtime compile diagnostics use the checked source path. Match exactly,
                // never by filename guess, and only expose lines inside this snapshot file.
                var owned = location.Groups["path"].Success ? location.Groups["path"].Value : snapshot.Source.ImplementationPath;
                // Only a script-module file whose path matches exactly can own the location;
                // otherwise the message and default path are kept unchanged.
                var file = snapshot.Files.FirstOrDefault(file => file.Kind == "script-module" && file.Path == owned);
                if (file is not null)
                {
                    sourcePath = file.Path;
                    untrusted = untrusted[location.Length..];
                    if (parsedLine <= file.Content.Replace("\r\n", "\n").Replace('\r', '\n').Count(c => c == '\n') + 1) line = parsedLine;
                }
            }
            // Cuts to 1,000 characters, or 999 when that would split a surrogate pair, and appends
            // an ellipsis.
            if (untrusted.Length > 1000) untrusted = untrusted[..(char.IsHighSurrogate(untrusted[999]) ? 999 : 1_000)] + "…";
            return new WorkspaceDraftTestDiagnostic(code, untrusted, sourcePath, line);
        }
        WorkspaceDraftTestExecution Result(string state, IReadOnlyList<WorkspaceDraftTestDiagnostic> diagnostics, EnterpriseExtractorPreviewArtifact? output = null)
        {
            // Elapsed time is capped at 600,000 ms, and each result is validated against the
            // request before it is returned.
            var result = new WorkspaceDraftTestExecution(state, Math.Min(watch.ElapsedMilliseconds, 600_000), diagnostics, output);
            result.Validate(request);
            return result;
        }
    }
}

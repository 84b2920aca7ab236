/*
 * Plans and runs certification of the extractors in the current workspace. Plan reads descriptors
 * and contracts, selects extractors, resolves mode and limits, and builds one plan item per
 * selection. Start re-plans from the same request, checks it, registers a CertificationRunState in
 * _runs, persists it, and launches RunCertificationAsync in the background. That method splits
 * runnable items into API and browser families, whose workers pull items from a shared cursor
 * under service-wide semaphores. GetStatus, GetExecutionResult and Cancel read or change the same
 * run state, guarding its mutable parts with state.Sync.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Extractors;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService : IExtractorCertificationService
{
  private const int DefaultMaxExtractors = 25;
  private const int AbsoluteMaxExtractors = 500;
  private const int DefaultTimeoutMs = 60000;
  private const int MaxTimeoutMs = 300000;
  private const int DefaultQuickMaxItems = 5;
  private const int DefaultCoverageMaxItems = 1000;
  private const int DefaultMaxSamples = 5;
  private const int MaxSamples = 25;
  private const int DefaultMaxSampleBytes = 2048;
  private const int MaxSampleBytes = 16384;
  private const int DefaultMaxEvidenceBytes = 4096;
  private const int MaxEvidenceBytes = 32768;
  private const int DefaultMaxDiagnostics = 100;
  private const int MaxDiagnostics = 1000;
  private const int DefaultQuickMaxPages = 1;
  private const int DefaultCoverageMaxPages = 100;
  private const int MaxPages = 1000;
  private const int DefaultQuickMaxSections = 1;
  private const int DefaultCoverageMaxSections = 100;
  private const int MaxSections = 1000;
  /// <summary>
  /// These two Max values also size _apiSlots and _browserSlots, so they cap in-flight executions
  /// across every run of this service instance, not just one run.
  /// </summary>
  private const int DefaultMaxApiConcurrency = 4;
  private const int MaxApiConcurrency = 8;
  private const int DefaultMaxBrowserConcurrency = 1;
  private const int MaxBrowserConcurrency = 2;
  private const int DefaultStatusTake = 100;
  private const int MaxStatusTake = 250;
  private const string StandaloneCertificationStatsSourceKind = "certification";
  private const string PipelineExecutionCertificationStatsSourceKind = "pipelineExecutionCertification";

  private readonly WorkspaceServiceManager _workspaceServices;
  private readonly IExtractorDescriptorService _descriptors;
  private readonly IExtractorContractService _contracts;
  private readonly IScriptContextFactory _contextFactory;
  private readonly ScriptTaskManager _taskManager;
  private readonly IFileSystem _fileSystem;
  private readonly IBrowserAutomationService _browserAutomation;
  private readonly IBrowserTabManager _tabManager;
  /// <summary>
  /// Shared by all runs. A run's own worker count can be lower, but concurrent runs together never
  /// hold more than MaxApiConcurrency API or MaxBrowserConcurrency browser slots.
  /// </summary>
  private readonly SemaphoreSlim _apiSlots = new(MaxApiConcurrency, MaxApiConcurrency);
  private readonly SemaphoreSlim _browserSlots = new(MaxBrowserConcurrency, MaxBrowserConcurrency);
  /// <summary>
  /// Serializes CompactHistory calls when several runs finish at the same time.
  /// </summary>
  private readonly object _operationsSync = new();
  /// <summary>
  /// Keys are compared ordinally, so run ids are case-sensitive. GetStatus and Cancel can add
  /// entries through TryRehydrateRun.
  /// </summary>
  private readonly ConcurrentDictionary<string, CertificationRunState> _runs = new(StringComparer.Ordinal);

  public ExtractorCertificationService(
    WorkspaceServiceManager workspaceServices,
    IExtractorDescriptorService descriptors,
    IExtractorContractService contracts,
    IScriptContextFactory contextFactory,
    ScriptTaskManager taskManager,
    IFileSystem? fileSystem = null,
    IBrowserAutomationService? browserAutomation = null,
    IBrowserTabManager? tabManager = null)
  {
    _workspaceServices = workspaceServices;
    _descriptors = descriptors;
    _contracts = contracts;
    _contextFactory = contextFactory;
    _taskManager = taskManager;
    // Browser automation and the tab manager stay null when not supplied; only the file system
    // gets a default.
    _fileSystem = fileSystem ?? new PhysicalFileSystem();
    _browserAutomation = browserAutomation;
    _tabManager = tabManager;
    _workspaceServices.WorkspaceServicesChanged += HandleWorkspaceServicesChanged;
    RehydrateResumableRuns();
  }

  /// <summary>
  /// A closed workspace does not throw here. It returns a result with the requested mode (or
  /// "quick"), resolved limits, no items and an Error diagnostic, and Start turns that into an
  /// exception.
  /// </summary>
  public ExtractorCertificationPlanResult Plan(ExtractorCertificationPlanRequest request) {
    var createdAt = DateTimeOffset.UtcNow;
    var workspace = _workspaceServices.CurrentWorkspace;
    var diagnostics = new List<ExtractorCertificationDiagnostic>();

    if (workspace is null) {
      var blockedMode = ResolveRequestedModeOrDefault(request.Mode, "quick");
      var blockedLimits = ResolveLimits(request, blockedMode);
      diagnostics.Add(new ExtractorCertificationDiagnostic(
        ExtractorCertificationDiagnosticSeverity.Error,
        "Workspace is not open."));
      return CreatePlanResult(null, null, false, false, createdAt, blockedMode, blockedLimits, 0, Array.Empty<ExtractorCertificationPlanItem>(), diagnostics, request.Input, request.Inputs);
    }

    var descriptors = _descriptors.LoadCurrentWorkspace();
    // Only issues not tied to a specific extractor become plan-level diagnostics here.
    foreach (var issue in descriptors.Issues.Where(issue => issue.ExtractorId is null)) {
      diagnostics.Add(ConvertDescriptorIssue(issue));
    }

    var contracts = _contracts.ReadCurrentWorkspace(null);
    // ToDictionary throws if two ids differ only by letter case, because the comparer is
    // case-insensitive.
    var contractsById = contracts.Contracts.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
    var descriptorsById = descriptors.Extractors.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
    var selected = SelectDescriptors(
      descriptors.Extractors,
      request.ExtractorIds,
      ResolveMaxExtractors(request),
      diagnostics);
    // The mode is resolved after selection because ResolvePlanMode is given the selected
    // descriptors and may add diagnostics about them.
    var mode = ResolvePlanMode(request.Mode, selected, diagnostics);
    var limits = ResolveLimits(request, mode);
    // A null Operations repository still yields a plan, but with storeOpen false, which Start
    // rejects.
    var storeOpen = _workspaceServices.Operations is not null;

    var items = selected
      .Select(descriptor => CreatePlanItem(
        descriptor,
        contractsById.GetValueOrDefault(descriptor.Id),
        mode,
        request,
        limits,
        storeOpen,
        descriptorsById,
        contractsById))
      .ToArray();

    return CreatePlanResult(
      workspace.Name,
      workspace.RootPath,
      true,
      storeOpen,
      createdAt,
      mode,
      limits,
      request.ExtractorIds?.Count ?? selected.Count,
      items,
      diagnostics,
      request.Input,
      request.Inputs);
  }

  public ExtractorCertificationStartResult Start(ExtractorCertificationStartRequest request) {
    // Checked before any planning or persistence, so an unconfirmed start has no side effects.
    if (!request.Confirm) {
      throw new InvalidOperationException("Certification start requires confirm=true.");
    }

    var planRequest = new ExtractorCertificationPlanRequest(
      request.ExtractorIds,
      request.Mode,
      request.MaxExtractors,
      request.TimeoutMs,
      request.MaxItems,
      request.MaxSamples,
      request.MaxSampleBytes,
      request.MaxEvidenceBytes,
      request.MaxDiagnostics,
      request.MaxApiConcurrency,
      request.MaxBrowserConcurrency,
      request.MaxPages,
      request.MaxSections,
      request.RequireTraversalComplete,
      request.Input,
      request.Inputs);
    // The plan is rebuilt from the request rather than taken from the caller, so the run reflects
    // the workspace as it is now.
    var plan = Plan(planRequest);

    if (!plan.WorkspaceOpen) {
      throw new InvalidOperationException("Workspace is not open.");
    }

    if (!plan.StoreOpen) {
      throw new InvalidOperationException("Workspace operations repository is not open; certification results cannot be persisted.");
    }

    if (plan.RunnableCount == 0) {
      throw new InvalidOperationException("No selected extractor is runnable by the certification runner.");
    }

    // The planHash check applies only when some item has linked stages. The supplied hash is
    // trimmed and must match ordinally, so a plan that changed since review is refused.
    var hasLinkedExecution = plan.Items.Any(item => item.LinkedStages is { Count: > 0 });
    if (hasLinkedExecution) {
      if (string.IsNullOrWhiteSpace(request.PlanHash)) {
        throw new InvalidOperationException("Linked extractor certification start requires the exact reviewed planHash.");
      }
      if (!string.Equals(request.PlanHash.Trim(), plan.PlanHash, StringComparison.Ordinal)) {
        throw new InvalidOperationException("Linked extractor certification planHash does not match the current plan.");
      }
    }

    // "N" format gives 32 hex digits; keeping 16 makes ids like "cert-" plus 16 hex characters. A
    // collision throws instead of overwriting an existing run.
    var runId = "cert-" + Guid.NewGuid().ToString("N")[..16];
    var provenance = NormalizeProvenance(request.Provenance);
    var state = new CertificationRunState(runId, plan, request.Input, request.Inputs, provenance);
    if (!_runs.TryAdd(runId, state)) {
      throw new InvalidOperationException($"Certification run id collision for '{runId}'.");
    }

    // The batch and run record are written before the background task starts, so a status read or
    // rehydration right after Start finds them.
    PersistInitialBatch(state);
    WriteRunRecord(state, null);
    // Not awaited. The task's own try/finally records failures and final state.
    state.BackgroundTask = Task.Run(() => RunCertificationAsync(state));

    return new ExtractorCertificationStartResult(
      runId,
      true,
      state.State,
      $"Started certification run '{runId}' for {plan.RunnableCount} extractor(s).",
      state.StartedAt,
      plan.Mode,
      plan.Limits,
      CreateStatus(state, 0, DefaultStatusTake));
  }

  public ExtractorCertificationRunStatusResult GetStatus(string runId, int skip = 0, int take = DefaultStatusTake) {
    // Runs not in memory are looked up through TryRehydrateRun with resume: false; an unknown id
    // throws KeyNotFoundException.
    if (!_runs.TryGetValue(runId, out var state) && !TryRehydrateRun(runId, resume: false, out state)) {
      throw new KeyNotFoundException($"Certification run '{runId}' was not found.");
    }
    return CreateStatus(state, skip, take);
  }

  public ExtractorCertificationExecutionResult? GetExecutionResult(string runId, string extractorId) {
    // Unlike GetStatus and Cancel, this does not rehydrate, so it returns null for runs not in
    // memory as well as for blank or unknown extractor ids.
    if (string.IsNullOrWhiteSpace(extractorId) || !_runs.TryGetValue(runId, out var state)) {
      return null;
    }

    lock (state.Sync) {
      if (!state.Materials.TryGetValue(extractorId, out var material)) {
        return null;
      }

      return new ExtractorCertificationExecutionResult(
        state.RunId,
        extractorId,
        material.State,
        material.Status,
        material.HealthState,
        material.ItemCount,
        material.ExecutionItems ?? material.ItemSamples,
        material.ExecutionItemsTruncated,
        material.ItemSamples,
        material.InputSummary,
        material.EvidenceSummary,
        material.ErrorClass,
        material.ErrorMessage,
        material.Diagnostics,
        state.Provenance,
        material.DiscoveryStage,
        material.LinkedStages);
    }
  }

  public ExtractorCertificationCancelResult Cancel(string runId, string? extractorId = null) {
    if (!_runs.TryGetValue(runId, out var state) && !TryRehydrateRun(runId, resume: false, out state)) {
      // An unknown run returns a result with all flags false and no status instead of throwing.
      return new ExtractorCertificationCancelResult(runId, extractorId, false, false, false, null);
    }

    var trimmedExtractorId = TrimToNull(extractorId);
    if (trimmedExtractorId is null) {
      // Cancelling the whole run signals the run token outside the lock; workers check it between
      // items and while waiting for slots.
      state.Cancellation.Cancel();
    }

    var taskStopped = false;
    lock (state.Sync) {
      if (trimmedExtractorId is not null) {
        // A per-extractor cancel is recorded even if the item has not started, so RunFamilyAsync
        // skips it or discards its result.
        state.CancelledExtractorIds.Add(trimmedExtractorId);
      }

      var targets = trimmedExtractorId is null
        ? state.ActiveExecutions.Values.ToArray()
        : state.ActiveExecutions.TryGetValue(trimmedExtractorId, out var active)
          ? new[] { active }
          : Array.Empty<ActiveCertificationExecution>();

      foreach (var execution in targets) {
        execution.Cancellation.Cancel();
        // Cancelling an active execution also stops its script task when it has a TaskId;
        // taskStopped becomes true if any Stop call succeeds and stays true after that.
        taskStopped |= !string.IsNullOrWhiteSpace(execution.TaskId) && _taskManager.Stop(execution.TaskId!);
      }
    }

    // Persisted after the lock is released so the stored batch reflects the cancellation.
    PersistBatch(state);
    return new ExtractorCertificationCancelResult(
      runId,
      trimmedExtractorId,
      true,
      true,
      taskStopped,
      CreateStatus(state, 0, DefaultStatusTake));
  }

  private async Task RunCertificationAsync(CertificationRunState state) {
    try {
      lock (state.Sync) {
        state.State = "running";
      }

      PersistBatch(state);
      // Items that are not runnable are written as blocked/not_certifiable without executing. The
      // terminal-state filter leaves items that already have a final result untouched.
      foreach (var item in state.Plan.Items.Where(item => !item.Runnable && !IsTerminalItemState(state.Items[item.ExtractorId].State))) {
        var now = DateTimeOffset.UtcNow;
        var material = new CertificationResultMaterial(
            "blocked",
            "not_certifiable",
            "not_certifiable",
            null,
            Array.Empty<JsonElement>(),
            null,
            "not_certifiable",
            "Extractor is not runnable by the certification runner.",
            item.Diagnostics);
        SetItemResult(state, item, material.State, material.Status, material.HealthState, material.ItemCount, material.ErrorClass, material.ErrorMessage, material.Diagnostics);
        WriteResultRecords(state, item, material, now, now);
      }

      var runnable = state.Plan.Items.Where(item => item.Runnable && !IsTerminalItemState(state.Items[item.ExtractorId].State)).ToArray();
      var apiItems = runnable.Where(item => item.ExecutionFamily == "api").ToArray();
      var browserItems = runnable.Where(item => item.ExecutionFamily == "browser").ToArray();
      // The two families run in parallel, each with its own worker count and global semaphore.
      var workers = new[] {
        RunFamilyAsync(state, apiItems, state.Plan.Limits.MaxApiConcurrency, _apiSlots),
        RunFamilyAsync(state, browserItems, state.Plan.Limits.MaxBrowserConcurrency, _browserSlots)
      };

      await Task.WhenAll(workers);

      // Workers can stop early on cancellation, so items they never reached are marked cancelled
      // here to give every item a final state.
      if (state.Cancellation.IsCancellationRequested) {
        foreach (var item in state.Plan.Items.Where(item => !IsTerminalItemState(state.Items[item.ExtractorId].State))) {
          MarkItemCancelled(state, item, "Certification batch was cancelled before this work item started.");
        }
      }

      lock (state.Sync) {
        // ??= keeps any earlier finish time already recorded.
        state.FinishedAt ??= DateTimeOffset.UtcNow;
        state.State = state.Cancellation.IsCancellationRequested
          ? "cancelled"
          : "completed";
      }
    } catch (Exception ex) {
      lock (state.Sync) {
        state.FinishedAt = DateTimeOffset.UtcNow;
        state.State = "failed";
        state.Diagnostics.Add(new ExtractorCertificationDiagnostic(
          ExtractorCertificationDiagnosticSeverity.Error,
          "Certification run failed: " + ex.Message,
          RunId: state.RunId));
      }
    } finally {
      // Runs on every outcome, so the final state and run record are always written.
      PersistBatch(state);
      WriteRunRecord(state, state.FinishedAt ?? DateTimeOffset.UtcNow);
      try {
        lock (_operationsSync) {
          _workspaceServices.Operations?.CompactHistory(OperationsRetentionPolicy.Default, true);
        }
      }
      catch (Exception ex) {
        lock (state.Sync) {
          state.Diagnostics.Add(new ExtractorCertificationDiagnostic(
            ExtractorCertificationDiagnosticSeverity.Warning,
            "Operations retention could not be applied: " + ex.Message,
            RunId: state.RunId));
        }
      }
    }
  }

  private async Task RunFamilyAsync(
    CertificationRunState state,
    IReadOnlyList<ExtractorCertificationPlanItem> items,
    int workerCount,
    SemaphoreSlim globalSlots) {
    if (items.Count == 0) {
      return;
    }

    // Workers share this cursor. Interlocked.Increment gives each worker a distinct index starting
    // at 0, so no item runs twice.
    var cursor = -1;
    // At least one worker and never more than items. For example, 3 items with workerCount 4 gives
    // 3 workers; workerCount 0 gives 1.
    var actualWorkers = Math.Min(Math.Max(1, workerCount), items.Count);
    await Task.WhenAll(Enumerable.Range(0, actualWorkers).Select(async _ => {
      while (!state.Cancellation.IsCancellationRequested) {
        var index = Interlocked.Increment(ref cursor);
        if (index >= items.Count) {
          return;
        }

        var item = items[index];
        // Items cancelled individually before they start are marked and skipped without taking a
        // slot.
        if (state.CancelledExtractorIds.Contains(item.ExtractorId)) {
          MarkItemCancelled(state, item, "Certification item was cancelled.");
          continue;
        }

        try {
          await globalSlots.WaitAsync(state.Cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
          // The worker exits after marking only this item; items it did not reach are marked later
          // by RunCertificationAsync.
          MarkItemCancelled(state, item, "Certification batch was cancelled while waiting for a worker slot.");
          return;
        }

        var startedAt = DateTimeOffset.UtcNow;
        CertificationResultMaterial result;
        try {
          result = item.ExecutionFamily == "browser"
            ? await ExecuteBrowserItemAsync(state, item).ConfigureAwait(false)
            : await ExecuteApiItemAsync(state, item).ConfigureAwait(false);
        } catch (OperationCanceledException) when (state.Cancellation.IsCancellationRequested || state.CancelledExtractorIds.Contains(item.ExtractorId)) {
          MarkItemCancelled(state, item, "Certification item was cancelled.");
          continue;
        } catch (Exception ex) {
          result = new CertificationResultMaterial(
              "failed",
              ExtractorCertificationStatuses.Inconclusive,
              ExtractorCertificationHealthStates.Inconclusive,
              0,
              Array.Empty<JsonElement>(),
              EvidenceSummary: JsonSerializer.SerializeToElement(new { phase = item.Mode, reason = ex.Message }, JsonOptions),
              ErrorClass: ex.GetType().Name,
              ErrorMessage: ex.Message,
              Diagnostics: new List<ExtractorCertificationDiagnostic> {
                new(
                  ExtractorCertificationDiagnosticSeverity.Error,
                  "Certification item failed.",
                  RunId: state.RunId,
                  ExtractorId: item.ExtractorId)
              });
        } finally {
          // Runs only after WaitAsync succeeded, and also on the continue path above, so every
          // acquired slot is released exactly once.
          globalSlots.Release();
        }

        // Checked again after execution so an item cancelled mid-run is recorded as cancelled and
        // its result is discarded.
        if (state.CancelledExtractorIds.Contains(item.ExtractorId)) {
          MarkItemCancelled(state, item, "Certification item was cancelled.");
          continue;
        }

        SetItemResult(state, item, result.State, result.Status, result.HealthState, result.ItemCount, result.ErrorClass, result.ErrorMessage, result.Diagnostics);
        // startedAt is taken after the slot was acquired, so queue wait time is excluded from the
        // recorded duration.
        WriteResultRecords(state, item, result, startedAt, DateTimeOffset.UtcNow);
      }
    }));
  }
}

/*
 * Drives a docked WPF console that shows the open workspace's workflow operations, a control-room
 * summary and a queue/ledger consistency report. It lets the operator start operations, run
 * recovery actions and drill into the queue and ledger consoles. Initialize stores the services
 * and subscribes to the operational event bus. Those events, the Refresh button and completed
 * actions call ScheduleRefresh, which feeds one RefreshAllAsync loop; the loop fetches state and
 * the consistency report on the thread pool and applies them on the UI thread through ApplyState,
 * SetControlRoomState and SetSelectedOperation. The UI-thread flags _refreshInProgress and
 * _refreshRequested fold overlapping requests into extra loop passes, and _actionBusy gates the
 * contextual buttons. Pane layout is read from a per-user file on Loaded and written back on
 * closing unless a reset is pending.
 */
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Semantics.Processes;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Talletix.Panels;

public partial class WorkflowOperationsConsoleWindow : Window
{
    /// <summary>
    /// Per-user layout file under the roaming application data folder. It is static, so every
    /// instance of this window reads and writes the same file through LoadLayout, SaveLayout and
    /// ResetLayout_Click.
    /// </summary>
    private static readonly string LayoutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Talletix",
        "workflow-operations-console.layout.xml");

    /// <summary>
    /// The service fields stay null until Initialize runs, so every handler null-checks them and
    /// returns or reports "unavailable" instead of acting. Recovery and consistency services are
    /// optional even after Initialize; when they are null, the consistency buttons stay disabled
    /// and module requeue takes the direct ledger path.
    /// </summary>
    private IWorkflowOperationsService? _operationsService;
    private IWorkflowRecoveryActionService? _recoveryService;
    private IQueueLedgerConsistencyService? _consistencyService;
    private WorkspaceServiceManager? _workspaceServices;
    private IQueueWorkerService? _workerService;
    private IConsoleLogger? _logger;
    /// <summary>
    /// The bus and its subscription are replaced only through SetOperationalEvents, which disposes
    /// the old subscription before attaching a new one.
    /// </summary>
    private IOperationalEventBus? _operationalEvents;
    private CompositeDisposable? _operationalSubscriptions;
    /// <summary>
    /// Cancelled once in Window_Closing and never recreated. After that, ScheduleRefresh returns
    /// immediately, and a refresh already in flight stops at its next token check without touching
    /// the closed window.
    /// </summary>
    private readonly CancellationTokenSource _refreshLifetime = new();
    /// <summary>
    /// Snapshot applied by the most recent successful refresh. FindConsistencyRecoveryAction reads
    /// it to scope the recovery plan to the active workflow and run, and
    /// FindOperationForControlRoomHint reads it to map a hint to an operation.
    /// </summary>
    private WorkflowOperationsState? _state;
    /// <summary>
    /// One child window of each kind is reused across drilldowns. The field is reset to null from
    /// the window's Closed event, so the next drilldown creates a fresh one.
    /// </summary>
    private QueueConsoleWindow? _queueConsoleWindow;
    private WorkflowLedgerConsoleWindow? _ledgerConsoleWindow;
    /// <summary>
    /// True while ExecuteSelectedAction is running, including the awaited worker-pool start. It
    /// disables every contextual button and makes a second ExecuteSelectedAction call return
    /// without doing anything.
    /// </summary>
    private bool _actionBusy;
    /// <summary>
    /// Set after the layout file is deleted, so that closing the window does not write the current
    /// layout back and undo the reset.
    /// </summary>
    private bool _layoutResetPending;
    /// <summary>
    /// Only one RefreshAllAsync loop runs at a time. Requests arriving while it runs set
    /// _refreshRequested instead, which makes the running loop do one more pass; two requests
    /// during one fetch still produce a single extra pass.
    /// </summary>
    private bool _refreshInProgress;
    private bool _refreshRequested;
    /// <summary>
    /// Becomes true after the first applied state. From then on, refreshes keep the existing data
    /// on screen instead of showing loading placeholders, and refresh errors no longer blank the
    /// panes.
    /// </summary>
    private bool _hasLoadedState;
    /// <summary>
    /// Copies of the consistency report and error last shown in the consistency panel; both
    /// ApplyState and SetConsistencyState write them.
    /// </summary>
    private QueueLedgerConsistencyReport? _lastConsistencyReport;
    private string? _lastConsistencyError;

    public WorkflowOperationsConsoleWindow()
    {
        InitializeComponent();
        // Layout restoration waits for Loaded, after InitializeComponent has built the docking
        // manager whose anchorables LoadLayout maps by ContentId.
        Loaded += (_, _) => LoadLayout();
    }

    /// <summary>
    /// May be called again on an already populated window. On a repeat call it shows only the busy
    /// indicator and keeps the current data; the first call shows full loading placeholders. The
    /// refresh it schedules asks for loading placeholders only when no state has been applied yet.
    /// </summary>
    public void Initialize(
        IWorkflowOperationsService operationsService,
        WorkspaceServiceManager workspaceServices,
        IQueueWorkerService workerService,
        IConsoleLogger logger,
        IOperationalEventBus? operationalEvents = null,
        IWorkflowRecoveryActionService? recoveryService = null,
        IQueueLedgerConsistencyService? consistencyService = null)
    {
        _operationsService = operationsService;
        _recoveryService = recoveryService;
        _consistencyService = consistencyService;
        _workspaceServices = workspaceServices;
        _workerService = workerService;
        _logger = logger;
        // The event subscription is swapped before the refresh is scheduled, so events from the
        // new bus can already queue follow-up passes.
        SetOperationalEvents(operationalEvents);
        if (_hasLoadedState)
        {
            SetRefreshBusy(true, "Refreshing workflow control...");
        }
        else
        {
            SetInitialLoadingState("Loading workflow control...");
        }

        ScheduleRefresh(showLoading: !_hasLoadedState);
    }

    /// <summary>
    /// Passing the same bus instance again keeps the existing subscription instead of
    /// resubscribing. Events are filtered to the relevant types and passed through
    /// CoalesceOperationalEvents with a one-second window. Each emission posts a non-loading
    /// ScheduleRefresh to the dispatcher, because ScheduleRefresh reads the refresh flags and
    /// updates controls that belong to the UI thread.
    /// </summary>
    private void SetOperationalEvents(IOperationalEventBus? operationalEvents)
    {
        if (ReferenceEquals(_operationalEvents, operationalEvents))
        {
            return;
        }

        // The old subscription is disposed before the field changes. Without this, the previous
        // bus could keep posting refreshes after a replacement or after a null bus is passed.
        _operationalSubscriptions?.Dispose();
        _operationalSubscriptions = null;
        _operationalEvents = operationalEvents;
        if (_operationalEvents is null)
        {
            return;
        }

        _operationalSubscriptions = new CompositeDisposable
        {
            _operationalEvents.ObserveAll()
                .Where(IsRelevantOperationalEvent)
                .CoalesceOperationalEvents(TimeSpan.FromSeconds(1))
                .Subscribe(_ =>
                {
                    // Once the dispatcher has begun shutting down, the event is dropped and
                    // nothing is posted to the window.
                    if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.InvokeAsync(() => ScheduleRefresh(false));
                    }
                }),
        };
    }

    /// <summary>
    /// Only these event types trigger a refresh, and any other event from the bus is ignored. A new
    /// event type that should update the console must be added to this list.
    /// </summary>
    private static bool IsRelevantOperationalEvent(IOperationalEvent evt)
        => evt is
            WorkspaceOpenedEvent or
            WorkspaceClosedEvent or
            ActiveWorkflowChangedEvent or
            QueueOperationalEvent or
            WorkerPoolStartedEvent or
            WorkerPoolStoppedEvent or
            WorkerPoolPausedEvent or
            WorkerPoolResumedEvent or
            WorkerItemStartedEvent or
            WorkerItemCompletedEvent or
            WorkerItemFailedEvent or
            ScriptTaskStartedEvent or
            ScriptTaskStatusChangedEvent or
            ScriptTasksClearedEvent or
            CapturedResultChangedEvent or
            WorkflowLedgerOperationalEvent;

    /// <summary>
    /// Relies on StartOperationButton's IsEnabled, which SetSelectedOperation derives from
    /// EntryScript and CanStart. The service's message is shown as returned, and a refresh is
    /// queued so the operation's new status appears.
    /// </summary>
    private void StartOperation_Click(object sender, RoutedEventArgs e)
    {
        if (_operationsService is null || OperationsList.SelectedItem is not WorkflowOperationState operation)
        {
            return;
        }

        var result = _operationsService.StartOperation(operation.Id);
        ActionResultText.Text = result.Message;
        ScheduleRefresh();
    }

    private void ExecuteSelectedAction_Click(object sender, RoutedEventArgs e)
    {
        ExecuteSelectedAction();
    }

    /// <summary>
    /// Declared async void because it runs directly from a click handler and a double-click
    /// handler; every exception inside is caught and shown in ActionResultText. The action's Kind
    /// string picks the behaviour, with "start"/"start-operation" and "resume"/"resume-workers" as
    /// paired aliases. Unknown kinds are reported rather than ignored.
    /// </summary>
    private async void ExecuteSelectedAction()
    {
        if (_actionBusy
            || OperationsList.SelectedItem is not WorkflowOperationState operation
            || ActionsGrid.SelectedItem is not WorkflowOperationActionState action)
        {
            return;
        }

        // A disabled action does not run. The operator sees its DisabledReason, or a generic
        // message naming the action when no reason was supplied.
        if (!action.Enabled)
        {
            ActionResultText.Text = string.IsNullOrWhiteSpace(action.DisabledReason)
                ? $"Action '{action.Title}' is unavailable."
                : action.DisabledReason;
            return;
        }

        try
        {
            // Busy is set and the buttons are recomputed before any await, so the execute button
            // is already disabled while the worker pool starts.
            _actionBusy = true;
            UpdateContextualActionButtons();

            switch (action.Kind)
            {
                case "start":
                case "start-operation":
                {
                    var result = _operationsService?.StartOperation(operation.Id);
                    ActionResultText.Text = result?.Message ?? "Workflow operations service is unavailable.";
                    ScheduleRefresh();
                    break;
                }
                case "resume":
                case "resume-workers":
                {
                    // TargetQueue may be an exact name, a recorded pattern or a '*' wildcard. When
                    // nothing matches, the operation's most relevant existing queue is used, so
                    // the result is null only when the operation has no existing queues.
                    var queueName = ResolveActionQueue(operation, action.TargetQueue);
                    if (_workerService is null)
                    {
                        ActionResultText.Text = "Worker service is unavailable.";
                        // Returning from inside the try still runs the finally block, so the busy
                        // flag is cleared on these early exits.
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(queueName))
                    {
                        ActionResultText.Text = "No matching worker queue is available for this action.";
                        return;
                    }

                    ActionResultText.Text = $"Starting worker pool for '{queueName}'...";
                    // StartPool runs on the thread pool so the window stays responsive. The await
                    // resumes on the dispatcher's context, so the following text update runs on
                    // the UI thread.
                    await Task.Run(() => _workerService.StartPool(queueName));
                    ActionResultText.Text = $"Started worker pool for '{queueName}'.";
                    ScheduleRefresh();
                    break;
                }
                case "retry-ready":
                    // "retry-ready" does not requeue anything itself; it opens the ledger console
                    // on the target stage and state with the RetryReady quick filter.
                    OpenLedgerConsole(operation, action.TargetStage, WorkflowLedgerItemQuickFilter.RetryReady, stateFilter: action.TargetState);
                    break;
                case "open-queue":
                    OpenQueueConsole(ResolveActionQueue(operation, action.TargetQueue), QueueConsoleInitialFocus.Auto);
                    break;
                case "open-ledger":
                    OpenLedgerConsole(operation, action.TargetStage, stateFilter: action.TargetState);
                    break;
                case "open-script":
                    OpenEntryScript(operation);
                    break;
                default:
                    ActionResultText.Text = $"Action kind '{action.Kind}' is not supported by Workflow Control.";
                    break;
            }
        }
        catch (Exception ex)
        {
            ActionResultText.Text = $"Action failed: {ex.Message}";
        }
        finally
        {
            // Runs on every exit path, including failures and early returns, so the contextual
            // buttons are re-enabled after each action.
            _actionBusy = false;
            UpdateContextualActionButtons();
        }
    }

    private void RequeueSelectedModule_Click(object sender, RoutedEventArgs e)
    {
        RequeueSelectedModuleRetryReady();
    }

    private void PreviewConsistencyAction_Click(object sender, RoutedEventArgs e)
    {
        PreviewSelectedConsistencyAction();
    }

    private void ExecuteConsistencyAction_Click(object sender, RoutedEventArgs e)
    {
        ExecuteSelectedConsistencyAction();
    }

    /// <summary>
    /// A recommendation row from the consistency report carries only an ActionKind. That kind is
    /// mapped to the matching action in the current recovery plan and previewed with the action's
    /// DefaultLimit. Preview only reports; it does not change state or schedule a refresh.
    /// </summary>
    private void PreviewSelectedConsistencyAction()
    {
        if (ConsistencyRecommendedActionsGrid.SelectedItem is not QueueLedgerConsistencyRecommendedAction recommendation)
        {
            return;
        }

        if (_recoveryService is null)
        {
            ActionResultText.Text = "Recovery service is unavailable.";
            return;
        }

        try
        {
            // The plan is fetched again here rather than taken from the report. A recommendation
            // whose action has disappeared since the last refresh gets the "refresh and try again"
            // message.
            var action = FindConsistencyRecoveryAction(recommendation.ActionKind);
            if (action is null)
            {
                ActionResultText.Text = $"No current recovery action is available for '{recommendation.ActionKind}'. Refresh workflow control and try again.";
                return;
            }

            var preview = _recoveryService.Preview(new WorkflowRecoveryPreviewRequest(
                action.ActionId,
                action.DefaultLimit));
            ActionResultText.Text = FormatConsistencyPreview(action, preview);
        }
        catch (Exception ex)
        {
            ActionResultText.Text = $"Consistency action preview failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs preview, confirmation and execute in that order. A preview that cannot execute is shown
    /// instead of a prompt. Cancelling the message box leaves everything untouched, and only a
    /// completed execute schedules a refresh.
    /// </summary>
    private void ExecuteSelectedConsistencyAction()
    {
        if (ConsistencyRecommendedActionsGrid.SelectedItem is not QueueLedgerConsistencyRecommendedAction recommendation)
        {
            return;
        }

        if (_recoveryService is null)
        {
            ActionResultText.Text = "Recovery service is unavailable.";
            return;
        }

        try
        {
            var action = FindConsistencyRecoveryAction(recommendation.ActionKind);
            if (action is null)
            {
                ActionResultText.Text = $"No current recovery action is available for '{recommendation.ActionKind}'. Refresh workflow control and try again.";
                return;
            }

            // The limit is captured once and used for both requests, so the item count the
            // operator confirms and the request that executes refer to the same limit.
            var limit = action.DefaultLimit;
            var preview = _recoveryService.Preview(new WorkflowRecoveryPreviewRequest(action.ActionId, limit));
            if (!preview.CanExecute)
            {
                ActionResultText.Text = FormatConsistencyPreview(action, preview);
                return;
            }

            // Confirmation text from the service wins. Otherwise the prompt is built from the
            // action title and the preview's affected count, e.g. "Execute 'X' for 12 affected
            // item(s)?".
            var confirmation = preview.ConfirmationText
                               ?? $"Execute '{action.Title}' for {preview.AffectedCount} affected item(s)?";
            if (MessageBox.Show(
                    confirmation,
                    "Workflow Consistency Recovery",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                ActionResultText.Text = "Consistency recovery action was cancelled.";
                return;
            }

            var result = _recoveryService.Execute(new WorkflowRecoveryExecuteRequest(
                action.ActionId,
                action.RequiresPreview ? preview.PreviewHash : null,
                limit));
            ActionResultText.Text = result.Message;
            ScheduleRefresh();
        }
        catch (Exception ex)
        {
            ActionResultText.Text = $"Consistency recovery action failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Matches plan actions by kind, case-insensitively. It then narrows to the active workflow and
    /// latest run from the last applied _state, and skips either filter when that value is blank.
    /// Sorting by Enabled and then Recommended, both descending, puts an enabled action first. For
    /// example, a disabled recommended action loses to an enabled unrecommended one. Returns null
    /// without a recovery service or when nothing matches.
    /// </summary>
    private WorkflowRecoveryAction? FindConsistencyRecoveryAction(string actionKind)
    {
        if (_recoveryService is null)
        {
            return null;
        }

        var activeRunId = _state?.ControlRoom.LatestRunId;
        var activeWorkflow = _state?.ActiveWorkflowName;
        return _recoveryService.GetPlan().Actions
            .Where(action => string.Equals(action.Kind, actionKind, StringComparison.OrdinalIgnoreCase))
            .Where(action => string.IsNullOrWhiteSpace(activeWorkflow) ||
                             string.Equals(action.WorkflowName, activeWorkflow, StringComparison.OrdinalIgnoreCase))
            .Where(action => string.IsNullOrWhiteSpace(activeRunId) ||
                             string.Equals(action.TargetRunId, activeRunId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(action => action.Enabled)
            .ThenByDescending(action => action.Recommended)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds a one-line result. The trailing message is the first item's message, else
    /// DisabledReason, else the first warning, else empty. An executable preview reads "ready";
    /// otherwise the service's Status is shown. For example, Status "blocked" with 10 requested and
    /// 0 affected gives "Title: blocked. Requested 10; affected 0; ...".
    /// </summary>
    private static string FormatConsistencyPreview(WorkflowRecoveryAction action, WorkflowRecoveryPreview preview)
    {
        var firstMessage = preview.Items.FirstOrDefault()?.Message
                           ?? preview.DisabledReason
                           ?? preview.Warnings.FirstOrDefault()
                           ?? "";
        var outcome = preview.CanExecute ? "ready" : preview.Status;
        return
            $"{action.Title}: {outcome}. Requested {preview.RequestedCount}; affected {preview.AffectedCount}; already satisfied {preview.AlreadySatisfiedCount}; blocked/failed eligibility {preview.FailedEligibilityCount}. {firstMessage}";
    }

    private void ConsistencyRecommendedActionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    /// <summary>
    /// Requeues one module's retry-ready ledger items for the selected operation's latest run. With
    /// a recovery service it uses the service's plan action for that module. Without one it queries
    /// the ledger directly and uses WorkflowLedgerQueueRecoveryHelper. The guards below repeat the
    /// conditions RequeueSelectedModuleButton checks, because the method can also be reached when
    /// the button state is out of date.
    /// </summary>
    private void RequeueSelectedModuleRetryReady()
    {
        if (_workspaceServices?.WorkflowLedger is null ||
            OperationsList.SelectedItem is not WorkflowOperationState operation ||
            ModuleProgressGrid.SelectedItem is not WorkflowOperationModuleProgress module)
        {
            return;
        }

        if (operation.LedgerState?.LatestRunId is null)
        {
            ActionResultText.Text = "No selected ledger run is available for module recovery.";
            return;
        }

        if (module.RetryReadyCount <= 0)
        {
            ActionResultText.Text = $"Module '{module.ModuleName}' has no retry-ready ledger items.";
            return;
        }

        try
        {
            if (_recoveryService is not null)
            {
                // The plan action must have Kind exactly "requeue-ledger-retry-ready" (ordinal
                // comparison). Its OperationId and SourceModuleId must match the selected
                // operation and module name, ignoring case.
                var action = _recoveryService.GetPlan().Actions.FirstOrDefault(item =>
                    item.Kind == "requeue-ledger-retry-ready" &&
                    string.Equals(item.OperationId, operation.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.SourceModuleId, module.ModuleName, StringComparison.OrdinalIgnoreCase));
                if (action is null)
                {
                    ActionResultText.Text = $"No recovery action is available for module '{module.ModuleName}'.";
                    return;
                }

                // This path previews and executes with the action's MaxLimit, whereas the
                // consistency actions use DefaultLimit.
                var preview = _recoveryService.Preview(new WorkflowRecoveryPreviewRequest(action.ActionId, action.MaxLimit));
                if (!preview.CanExecute)
                {
                    // With exactly one previewed item, its own message explains the block.
                    // Otherwise DisabledReason is used, and a fixed explanation when that is
                    // absent.
                    var firstReason = preview.Items.Count == 1
                        ? preview.Items[0].Message ?? ""
                        : preview.DisabledReason
                          ?? "No sampled retry-ready item has enough recorded queue metadata and queue access to create executable work.";
                    ActionResultText.Text =
                        $"{preview.RequestedCount} matching item(s): {preview.AffectedCount} recoverable, {preview.AlreadySatisfiedCount} already queued, {preview.FailedEligibilityCount} blocked. {firstReason}";
                    return;
                }

                var confirmation = preview.ConfirmationText
                                   ?? $"Requeue {preview.AffectedCount} retry-ready item(s) for module '{module.ModuleName}'?";
                // When more items match than the preview sampled, the prompt states how many will
                // be recovered. For example, MaxLimit 200 with 350 requested and 200 sampled adds
                // "Only the first 200 ...".
                if (preview.RequestedCount > preview.Items.Count)
                {
                    confirmation += $"{Environment.NewLine}{Environment.NewLine}" +
                                    $"Only the first {Math.Min(action.MaxLimit, preview.RequestedCount)} matching retry-ready item(s) will be recovered in this action.";
                }

                if (MessageBox.Show(
                        confirmation,
                        "Requeue Module Retry-Ready Items",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    ActionResultText.Text = "Module retry-ready recovery was cancelled.";
                    return;
                }

                // Unlike the consistency path, the preview hash is passed unconditionally here.
                var recovery = _recoveryService.Execute(new WorkflowRecoveryExecuteRequest(action.ActionId, preview.PreviewHash, action.MaxLimit));
                ActionResultText.Text = recovery.Message;
                ScheduleRefresh();
                return;
            }

            // Fallback without a recovery service. Items are found by searching the ledger for the
            // module name as free text within the selected workflow and latest run, limited to
            // retry-ready items and at most 1000 per action.
            var page = _workspaceServices.WorkflowLedger.QueryItemsPage(new WorkflowItemPageQuery
            {
                WorkflowName = operation.WorkflowName,
                RunId = operation.LedgerState.LatestRunId,
                SearchText = module.ModuleName,
                RetryReady = true,
                Take = 1000,
            });
            // The module row claimed retry-ready items but the ledger returned none, so a refresh
            // brings the row's counts back in line with the ledger.
            if (page.Items.Count == 0)
            {
                ActionResultText.Text = $"No retry-ready ledger items were found for module '{module.ModuleName}'.";
                ScheduleRefresh();
                return;
            }

            var requeuePreview = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(
                _workspaceServices.WorkflowLedger,
                _workspaceServices.Queue,
                page.Items);
            if (!requeuePreview.CanRequeueAny)
            {
                var firstReason = requeuePreview.Items.Count == 1
                    ? $"{requeuePreview.Items[0].ReasonText} {requeuePreview.Items[0].RecommendedActionText}"
                    : "No sampled retry-ready item has enough recorded queue metadata and queue access to create executable work.";
                ActionResultText.Text = $"{WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreviewSummary(requeuePreview)} {firstReason}";
                return;
            }

            var recoveryConfirmation = WorkflowLedgerQueueRecoveryHelper.BuildRequeueConfirmation(requeuePreview);
            // FilteredCount is the total match count and Items is the page actually taken. For
            // example, 2500 matches with Take 1000 adds "Only the first 1000 of 2500 ..." to the
            // prompt.
            if (page.FilteredCount > page.Items.Count)
            {
                recoveryConfirmation += $"{Environment.NewLine}{Environment.NewLine}" +
                                        $"Only the first {page.Items.Count} of {page.FilteredCount} matching retry-ready item(s) will be recovered in this action.";
            }

            if (MessageBox.Show(
                    recoveryConfirmation,
                    "Requeue Module Retry-Ready Items",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                ActionResultText.Text = "Module retry-ready recovery was cancelled.";
                return;
            }

            // The same page that was previewed is requeued, so the confirmation and the work refer
            // to the same items.
            var result = WorkflowLedgerQueueRecoveryHelper.RequeueAndMarkRetryReady(
                _workspaceServices.WorkflowLedger,
                _workspaceServices.Queue,
                page.Items);
            // The truncation note is repeated in the result so the operator knows to run the
            // action again for the remaining items.
            var truncated = page.FilteredCount > page.Items.Count
                ? $" Processed first {page.Items.Count} of {page.FilteredCount} matching item(s)."
                : "";
            ActionResultText.Text = WorkflowLedgerQueueRecoveryHelper.FormatRequeueResultForOperator(result) + truncated;
            ScheduleRefresh();
        }
        catch (Exception ex)
        {
            ActionResultText.Text = $"Module retry-ready recovery failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Recomputes IsEnabled for every contextual button from _actionBusy, the current grid
    /// selections and service availability. Each control is null-checked, so the method can be
    /// called before every named element is connected. Every selection handler,
    /// ExecuteSelectedAction, SetSelectedOperation and SetControlRoomState call it, so button state
    /// follows any change in those inputs.
    /// </summary>
    private void UpdateContextualActionButtons()
    {
        if (ExecuteSelectedActionButton is not null)
        {
            // Requires an action that is selected and enabled, matching the check
            // ExecuteSelectedAction makes before running.
            ExecuteSelectedActionButton.IsEnabled = !_actionBusy
                && ActionsGrid?.SelectedItem is WorkflowOperationActionState action
                && action.Enabled;
        }

        if (OpenSelectedAttentionButton is not null)
        {
            OpenSelectedAttentionButton.IsEnabled = !_actionBusy
                && GetSelectedAttention() is not null;
        }

        if (OpenSelectedAttentionDetailButton is not null)
        {
            OpenSelectedAttentionDetailButton.IsEnabled = !_actionBusy
                && GetSelectedAttention() is not null;
        }

        if (OpenSelectedControlRoomHintButton is not null)
        {
            OpenSelectedControlRoomHintButton.IsEnabled = !_actionBusy
                && GetSelectedControlRoomHint() is not null;
        }

        if (OpenSelectedPhaseLedgerButton is not null)
        {
            OpenSelectedPhaseLedgerButton.IsEnabled = !_actionBusy
                && PhasesGrid?.SelectedItem is WorkflowOperationPhaseState;
        }

        if (OpenSelectedPhaseQueueButton is not null)
        {
            // The queue button is enabled only when ResolvePhaseQueue, the same resolver used on
            // click, finds an existing queue for the selected phase.
            OpenSelectedPhaseQueueButton.IsEnabled = !_actionBusy
                && OperationsList?.SelectedItem is WorkflowOperationState operation
                && PhasesGrid?.SelectedItem is WorkflowOperationPhaseState phase
                && ResolvePhaseQueue(operation, phase) is not null;
        }

        if (OpenSelectedFocusLedgerButton is not null)
        {
            OpenSelectedFocusLedgerButton.IsEnabled = !_actionBusy
                && FocusAreasGrid?.SelectedItem is WorkflowOperationFocusAreaState;
        }

        if (OpenSelectedFocusQueueButton is not null)
        {
            OpenSelectedFocusQueueButton.IsEnabled = !_actionBusy
                && OperationsList?.SelectedItem is WorkflowOperationState operation
                && FocusAreasGrid?.SelectedItem is WorkflowOperationFocusAreaState focusArea
                && ResolveFocusAreaQueue(operation, focusArea) is not null;
        }

        if (OpenSelectedModuleButton is not null)
        {
            OpenSelectedModuleButton.IsEnabled = !_actionBusy
                && ModuleProgressGrid?.SelectedItem is WorkflowOperationModuleProgress;
        }

        if (OpenSelectedLedgerBucketButton is not null)
        {
            OpenSelectedLedgerBucketButton.IsEnabled = !_actionBusy
                && StageStateGrid?.SelectedItem is WorkflowOperationStageStateCount;
        }

        if (RequeueSelectedModuleButton is not null)
        {
            // Requires the ledger and a positive RetryReadyCount but not the recovery service,
            // because RequeueSelectedModuleRetryReady has a direct ledger path when that service
            // is absent.
            RequeueSelectedModuleButton.IsEnabled = !_actionBusy
                && _workspaceServices?.WorkflowLedger is not null
                && ModuleProgressGrid?.SelectedItem is WorkflowOperationModuleProgress module
                && module.RetryReadyCount > 0;
        }

        if (PreviewConsistencyActionButton is not null)
        {
            PreviewConsistencyActionButton.IsEnabled = !_actionBusy
                && _recoveryService is not null
                && ConsistencyRecommendedActionsGrid?.SelectedItem is QueueLedgerConsistencyRecommendedAction;
        }

        if (ExecuteConsistencyActionButton is not null)
        {
            // Preview works for any recommendation, but execute is enabled only for the kinds
            // listed in IsExecutableConsistencyAction.
            ExecuteConsistencyActionButton.IsEnabled = !_actionBusy
                && _recoveryService is not null
                && ConsistencyRecommendedActionsGrid?.SelectedItem is QueueLedgerConsistencyRecommendedAction recommendation
                && IsExecutableConsistencyAction(recommendation.ActionKind);
        }
    }

    /// <summary>
    /// Only these three recommendation kinds can be executed from the consistency panel; every
    /// other kind can only be previewed.
    /// </summary>
    private static bool IsExecutableConsistencyAction(string actionKind)
        => actionKind is "release-running-backed-by-pending-queue" or "release-expired-running-items" or "recreate-missing-queue-work";

    private void ActionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void PhasesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void AttentionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both attention grids show the same AttentionGroups list and are kept on the same row.
        // Setting the other grid's selection raises its handler, which finds the references equal
        // and stops, so the two handlers do not call each other endlessly.
        if (AttentionDetailGrid is not null && !ReferenceEquals(AttentionDetailGrid.SelectedItem, AttentionGrid.SelectedItem))
        {
            AttentionDetailGrid.SelectedItem = AttentionGrid.SelectedItem;
        }

        UpdateContextualActionButtons();
    }

    private void AttentionDetailGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AttentionGrid is not null && !ReferenceEquals(AttentionGrid.SelectedItem, AttentionDetailGrid.SelectedItem))
        {
            AttentionGrid.SelectedItem = AttentionDetailGrid.SelectedItem;
        }

        UpdateContextualActionButtons();
    }

    private void FocusAreasGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void ModuleProgressGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void StageStateGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void ControlRoomHintsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateContextualActionButtons();
    }

    private void ActionsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click goes down the same path as the button. ExecuteSelectedAction applies its
        // own busy, selection and enabled checks, so the result matches a button click.
        ExecuteSelectedAction();
    }

    private void PhasesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedPhaseLedger();
    }

    private void FocusAreasGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedFocusLedger();
    }

    private void AttentionGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedAttention();
    }

    private void AttentionDetailGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedAttention();
    }

    private void ControlRoomHintsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedControlRoomHint();
    }

    private void ModuleProgressGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedModule();
    }

    private void StageStateGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OpenSelectedLedgerBucket();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Forcing showLoading replaces the lists with loading placeholders while the fetch runs,
        // unlike event-driven refreshes that update in place.
        ScheduleRefresh(showLoading: true);
    }

    /// <summary>
    /// Deleting the file does not change the current layout; the default appears only after the
    /// window is reopened. The pending flag is set only after a successful delete, so a failed
    /// delete is logged and closing still saves the layout.
    /// </summary>
    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(LayoutPath))
            {
                File.Delete(LayoutPath);
            }

            _layoutResetPending = true;
            MessageBox.Show(
                "Close and reopen the Workflow Control Console to restore the default layout.",
                "Workflow Control Console",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger?.Log("ERROR", $"Failed to reset Workflow Control Console layout: {ex.Message}");
        }
    }

    /// <summary>
    /// Entry point for every refresh request. After closing it does nothing, and without an
    /// operations service it shows the unavailable state. All callers run on the UI thread
    /// (event-bus callbacks go through the dispatcher), so the plain bool flags need no locking.
    /// The returned task is discarded; RefreshAllAsync reports fetch failures itself.
    /// </summary>
    private void ScheduleRefresh(bool showLoading = false)
    {
        if (_refreshLifetime.IsCancellationRequested)
        {
            return;
        }

        if (_operationsService is null)
        {
            SetServiceUnavailableState();
            return;
        }

        if (_refreshInProgress)
        {
            _refreshRequested = true;
            // A request arriving during a running refresh only marks another pass and updates the
            // busy text. The loading placeholders are applied when that pass starts.
            SetRefreshBusy(true, showLoading || !_hasLoadedState
                ? "Loading workflow control..."
                : "Workflow control refresh queued...");
            return;
        }

        _ = RefreshAllAsync(showLoading);
    }

    /// <summary>
    /// Runs refresh passes until no new request arrived during the last one. Each pass captures the
    /// selected operation's Id and shows busy text or placeholders. It then fetches state and the
    /// consistency report on the thread pool and applies them on the UI thread.
    /// </summary>
    private async Task RefreshAllAsync(bool showLoading)
    {
        if (_refreshInProgress)
        {
            _refreshRequested = true;
            return;
        }

        _refreshInProgress = true;
        // The token is taken once up front; Window_Closing cancels this same source, which ends
        // the loop.
        var lifetime = _refreshLifetime;
        var token = lifetime.Token;
        try
        {
            do
            {
                token.ThrowIfCancellationRequested();
                // The flag is cleared at the start of the pass, so a request arriving during this
                // pass's fetch sets it again and causes exactly one more pass.
                _refreshRequested = false;
                var service = _operationsService;
                if (service is null)
                {
                    SetServiceUnavailableState();
                    break;
                }

                // The selected Id is read before the fetch, so ApplyState can reselect the same
                // operation after the list is replaced with new objects.
                var selectedId = (OperationsList.SelectedItem as WorkflowOperationState)?.Id;
                var showInitialLoading = showLoading || !_hasLoadedState;
                SetRefreshBusy(true, showInitialLoading ? "Loading workflow control..." : "Refreshing workflow control...");
                if (showInitialLoading)
                {
                    SetInitialLoadingState("Loading workflow control...");
                }

                WorkflowOperationsRefreshSnapshot snapshot;
                try
                {
                    // GetState and LoadConsistencyReport may block, so they run off the UI thread.
                    // The token is checked between calls, so closing the window can stop the work
                    // between the two loads.
                    snapshot = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var state = service.GetState();
                        token.ThrowIfCancellationRequested();
                        var (consistencyReport, consistencyError) = LoadConsistencyReport(state);
                        token.ThrowIfCancellationRequested();
                        return new WorkflowOperationsRefreshSnapshot(state, consistencyReport, consistencyError);
                    }, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // The pending flag is cleared so a failing fetch is not retried immediately in
                    // a tight loop; the next event or click starts a new attempt.
                    _refreshRequested = false;
                    SetRefreshErrorState(ex);
                    break;
                }

                // The window may have started closing during the await. In that case the snapshot
                // is dropped rather than applied to a closing window.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                ApplyState(snapshot.State, selectedId, snapshot.ConsistencyReport, snapshot.ConsistencyError);
                _hasLoadedState = true;
                // Only the first pass of a forced refresh shows placeholders; follow-up passes
                // update in place.
                showLoading = false;
            }
            while (_refreshRequested && !token.IsCancellationRequested);
        }
        finally
        {
            // The loop exits with a request still pending only when the window is closing. On
            // every other exit the busy indicator is hidden here.
            _refreshInProgress = false;
            if (!_refreshRequested && !_refreshLifetime.IsCancellationRequested)
            {
                SetRefreshBusy(false, "");
            }
        }
    }

    /// <summary>
    /// Cancels refresh first so an in-flight fetch is not applied, then disposes the bus
    /// subscription so no more refreshes are posted. It closes the owned child consoles and saves
    /// the layout unless a reset is pending.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        _refreshLifetime.Cancel();
        _operationalSubscriptions?.Dispose();
        _operationalSubscriptions = null;
        _queueConsoleWindow?.Close();
        _ledgerConsoleWindow?.Close();
        if (!_layoutResetPending)
        {
            SaveLayout();
        }
    }

    /// <summary>
    /// Restores pane arrangement from the saved XML. A file that does not contain the text
    /// "workflow-operations-control-room" is ignored and the XAML default layout is kept. Any
    /// failure, including duplicate ContentIds in the ToDictionary call, is caught and logged as a
    /// warning, leaving the default layout.
    /// </summary>
    private void LoadLayout()
    {
        if (!File.Exists(LayoutPath))
        {
            return;
        }

        try
        {
            var layoutXml = File.ReadAllText(LayoutPath);
            if (!layoutXml.Contains("workflow-operations-control-room", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Deserialization builds new layout models, so the content of the panes created by the
            // XAML is captured by ContentId beforehand and reattached in the callback.
            var contentById = WorkflowOperationsDockingManager.Layout.Descendents()
                .OfType<LayoutAnchorable>()
                .Where(anchorable => !string.IsNullOrWhiteSpace(anchorable.ContentId) && anchorable.Content is not null)
                .ToDictionary(anchorable => anchorable.ContentId!, anchorable => anchorable.Content!);
            var serializer = new XmlLayoutSerializer(WorkflowOperationsDockingManager);
            serializer.LayoutSerializationCallback += (_, args) =>
            {
                // Known panes get their original content back and are made non-closable.
                // SelectOperationTab still shows them again if they end up hidden.
                if (contentById.TryGetValue(args.Model.ContentId, out var content))
                {
                    args.Content = content;
                    args.Model.CanClose = false;
                    return;
                }

                // Saved panes whose ContentId no longer exists in the XAML are dropped instead of
                // being restored empty.
                args.Cancel = true;
            };
            serializer.Deserialize(LayoutPath);
        }
        catch (Exception ex)
        {
            _logger?.Log("WARN", $"Failed to load Workflow Control Console layout: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the folder first because the file is written only on close and the folder may not
    /// exist yet. Failures are logged as warnings and do not stop the window from closing.
    /// </summary>
    private void SaveLayout()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            var serializer = new XmlLayoutSerializer(WorkflowOperationsDockingManager);
            serializer.Serialize(LayoutPath);
        }
        catch (Exception ex)
        {
            _logger?.Log("WARN", $"Failed to save Workflow Control Console layout: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the thread pool inside RefreshAllAsync. Missing services, no open workspace, or no
    /// active workflow or latest run return (null, null), which the panel shows as "unavailable
    /// until ...". An exception is logged, and its message is returned for display instead of
    /// failing the whole refresh. Scans are capped at 5000 queue rows and 5000 ledger items, with
    /// 25 samples.
    /// </summary>
    private (QueueLedgerConsistencyReport? Report, string? Error) LoadConsistencyReport(WorkflowOperationsState state)
    {
        if (_consistencyService is null ||
            _workspaceServices?.CurrentWorkspace is null ||
            _workspaceServices.Queue is null ||
            _workspaceServices.WorkflowLedger is null ||
            string.IsNullOrWhiteSpace(state.ActiveWorkflowName) ||
            string.IsNullOrWhiteSpace(state.ControlRoom.LatestRunId))
        {
            return (null, null);
        }

        try
        {
            return (
                _consistencyService.GetReport(new QueueLedgerConsistencyRequest
                {
                    WorkflowName = state.ActiveWorkflowName,
                    RunId = state.ControlRoom.LatestRunId,
                    QueueNames = ResolveConsistencyQueues(state),
                    QueueScanLimit = 5000,
                    LedgerScanLimit = 5000,
                    SampleLimit = 25,
                }),
                null);
        }
        catch (Exception ex)
        {
            _logger?.Log("WARN", $"Failed to load queue/ledger consistency report: {ex.Message}");
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Collects candidate queue names from the control room's queues and workers and from every
    /// operation of the active workflow. Expected queues containing '*' are skipped because they
    /// are patterns, not names. Blank names are dropped, the rest are trimmed and de-duplicated
    /// ignoring case, and the result is sorted. For example, "Fetch", " fetch " and "Index" give
    /// ["Fetch", "Index"].
    /// </summary>
    private static IReadOnlyList<string> ResolveConsistencyQueues(WorkflowOperationsState state)
    {
        var names = new List<string>();
        names.AddRange(state.ControlRoom.Queues.Select(queue => queue.Name));
        names.AddRange(state.ControlRoom.Workers.Select(worker => worker.Queue));
        foreach (var operation in state.Operations.Where(operation =>
                     string.Equals(operation.WorkflowName, state.ActiveWorkflowName, StringComparison.OrdinalIgnoreCase)))
        {
            names.AddRange(operation.QueueStates.Select(queue => queue.Name));
            names.AddRange(operation.RelatedQueues);
            names.AddRange(operation.ExpectedQueues.Where(queue => !queue.Contains('*', StringComparison.Ordinal)));
        }

        return names
            .Where(queue => !string.IsNullOrWhiteSpace(queue))
            .Select(queue => queue.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(queue => queue, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Header text. For example, "Ws | active workflow: Crawl | &lt;manifest path&gt;", with the
    /// manifest part replaced by "missing workflows/workflow-operations.json" when the manifest is
    /// absent.
    /// </summary>
    private static string BuildContextText(WorkflowOperationsState state)
    {
        if (!state.WorkspaceOpen)
        {
            return state.EmptyStateText ?? "No workspace open.";
        }

        var manifestText = state.ManifestExists
            ? state.ManifestPath
            : "missing workflows/workflow-operations.json";
        var activeWorkflow = string.IsNullOrWhiteSpace(state.ActiveWorkflowName)
            ? "no active workflow"
            : $"active workflow: {state.ActiveWorkflowName}";
        return $"{state.WorkspaceName} | {activeWorkflow} | {manifestText}";
    }

    /// <summary>
    /// Prefers the service's EmptyStateText for a closed workspace or missing manifest; otherwise
    /// shows the operation count.
    /// </summary>
    private static string BuildOperationsSummary(WorkflowOperationsState state)
    {
        if (!state.WorkspaceOpen)
        {
            return state.EmptyStateText ?? "No workspace open";
        }

        if (!state.ManifestExists)
        {
            return state.EmptyStateText ?? "No manifest";
        }

        return $"{state.Operations.Count} operation(s)";
    }

    /// <summary>
    /// The click path returns silently without a resolved path. OpenEntryScript, called directly
    /// from actions, reports that case instead.
    /// </summary>
    private void OpenEntryScript_Click(object sender, RoutedEventArgs e)
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            string.IsNullOrWhiteSpace(operation.ResolvedEntryScriptPath))
        {
            return;
        }

        OpenEntryScript(operation);
    }

    /// <summary>
    /// Hands the resolved path to the Windows shell via UseShellExecute, which opens it with the
    /// associated application. Shell failures are shown as "Could not open script".
    /// </summary>
    private void OpenEntryScript(WorkflowOperationState operation)
    {
        if (string.IsNullOrWhiteSpace(operation.ResolvedEntryScriptPath))
        {
            ActionResultText.Text = "No resolved entry script is available.";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(operation.ResolvedEntryScriptPath) { UseShellExecute = true });
            ActionResultText.Text = $"Opened {Path.GetFileName(operation.ResolvedEntryScriptPath)}.";
        }
        catch (Exception ex)
        {
            ActionResultText.Text = $"Could not open script: {ex.Message}";
        }
    }

    private void OpenQueueConsole_Click(object sender, RoutedEventArgs e)
    {
        // With no operation selected, ResolveActionQueue returns null and the queue console opens
        // with no queue preselected.
        var operation = OperationsList.SelectedItem as WorkflowOperationState;
        OpenQueueConsole(ResolveActionQueue(operation, null));
    }

    /// <summary>
    /// Reuses a single owned queue console and initializes it again on every call with the new
    /// queue and focus. A visible console is activated instead of shown again. Without a queue
    /// repository nothing happens; OpenQueueConsoleButton is disabled in that case.
    /// </summary>
    private void OpenQueueConsole(string? selectedQueueName, QueueConsoleInitialFocus initialFocus = QueueConsoleInitialFocus.Auto)
    {
        if (_workspaceServices?.Queue is null)
        {
            return;
        }

        if (_queueConsoleWindow is null)
        {
            _queueConsoleWindow = new QueueConsoleWindow { Owner = this };
            // Clearing the field on Closed makes the next drilldown create a new window instead of
            // reusing a closed one.
            _queueConsoleWindow.Closed += (_, _) => _queueConsoleWindow = null;
        }

        _queueConsoleWindow.Initialize(
            _workspaceServices.Queue,
            _workerService,
            _workspaceServices.WorkflowLedger,
            _logger,
            selectedQueueName,
            _workspaceServices.WorkflowLedgerDisplayConfig,
            _operationalEvents,
            initialFocus);
        if (_queueConsoleWindow.IsVisible)
        {
            _queueConsoleWindow.Activate();
        }
        else
        {
            _queueConsoleWindow.Show();
        }

        ActionResultText.Text = BuildQueueOpenResultText(selectedQueueName, initialFocus);
    }

    private void OpenLedgerConsole_Click(object sender, RoutedEventArgs e)
    {
        OpenLedgerConsole(OperationsList.SelectedItem as WorkflowOperationState);
    }

    /// <summary>
    /// Same reuse pattern as the queue console. The run shown is the operation's latest ledger run,
    /// or null when no operation or ledger state is available. Stage, state, quick-filter and
    /// search values are passed as initial filters on every call, replacing whatever filters the
    /// console had.
    /// </summary>
    private void OpenLedgerConsole(
        WorkflowOperationState? operation,
        string? stageFilter = null,
        WorkflowLedgerItemQuickFilter quickFilters = WorkflowLedgerItemQuickFilter.None,
        string? searchText = null,
        string? stateFilter = null)
    {
        if (_workspaceServices?.WorkflowLedger is null)
        {
            return;
        }

        var runId = operation?.LedgerState?.LatestRunId;
        if (_ledgerConsoleWindow is null)
        {
            _ledgerConsoleWindow = new WorkflowLedgerConsoleWindow { Owner = this };
            _ledgerConsoleWindow.Closed += (_, _) => _ledgerConsoleWindow = null;
        }

        _ledgerConsoleWindow.Initialize(
            _workspaceServices.WorkflowLedger,
            _logger,
            runId,
            displayConfigProvider: _workspaceServices.WorkflowLedgerDisplayConfig,
            queueRepository: _workspaceServices.Queue,
            operationalEvents: _operationalEvents,
            initialStageFilter: stageFilter,
            initialStateFilter: stateFilter,
            initialQuickFilters: quickFilters,
            initialSearchText: searchText);
        if (_ledgerConsoleWindow.IsVisible)
        {
            _ledgerConsoleWindow.Activate();
        }
        else
        {
            _ledgerConsoleWindow.Show();
        }

        ActionResultText.Text = BuildLedgerOpenResultText(stageFilter, quickFilters, searchText, stateFilter);
    }

    private void OpenSelectedAttention_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedAttention();
    }

    private void OpenSelectedControlRoomHint_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedControlRoomHint();
    }

    private void OpenSelectedPhaseLedger_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedPhaseLedger();
    }

    private void OpenSelectedPhaseQueue_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedPhaseQueue();
    }

    private void OpenSelectedFocusLedger_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedFocusLedger();
    }

    private void OpenSelectedFocusQueue_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedFocusQueue();
    }

    private void OpenSelectedLedgerBucket_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedLedgerBucket();
    }

    /// <summary>
    /// The stage filter is the phase's first non-blank stage, and the quick filter comes from its
    /// counts. The ledger does not open when both are empty. For example, stages ["", "fetch"] with
    /// RetryReadyCount 3 and no problems open stage 'fetch' with RetryReady.
    /// </summary>
    private void OpenSelectedPhaseLedger()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            PhasesGrid.SelectedItem is not WorkflowOperationPhaseState phase)
        {
            return;
        }

        var stageFilter = FirstOrDefaultNonBlank(phase.Stages);
        var quickFilter = QuickFiltersForPhase(phase);
        if (!HasMeaningfulLedgerDrilldown(stageFilter, quickFilter))
        {
            ActionResultText.Text = $"Phase '{phase.Title}' has no stage, state, quick filter, or search term for a useful Ledger drilldown.";
            return;
        }

        OpenLedgerConsole(operation, stageFilter, quickFilter);
    }

    private void OpenSelectedPhaseQueue()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            PhasesGrid.SelectedItem is not WorkflowOperationPhaseState phase)
        {
            return;
        }

        // The queue may resolve to null, in which case the console opens without a selected queue
        // but with the focus derived from the phase counts.
        OpenQueueConsole(ResolvePhaseQueue(operation, phase), QueueFocusForPhase(phase));
    }

    private void OpenSelectedFocusLedger()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            FocusAreasGrid.SelectedItem is not WorkflowOperationFocusAreaState focusArea)
        {
            return;
        }

        // Same rules as the phase drilldown, using the focus area's stages and counts.
        var stageFilter = FirstOrDefaultNonBlank(focusArea.Stages);
        var quickFilter = QuickFiltersForFocusArea(focusArea);
        if (!HasMeaningfulLedgerDrilldown(stageFilter, quickFilter))
        {
            ActionResultText.Text = $"Focus area '{focusArea.Title}' has no stage, state, quick filter, or search term for a useful Ledger drilldown.";
            return;
        }

        OpenLedgerConsole(operation, stageFilter, quickFilter);
    }

    private void OpenSelectedFocusQueue()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            FocusAreasGrid.SelectedItem is not WorkflowOperationFocusAreaState focusArea)
        {
            return;
        }

        OpenQueueConsole(ResolveFocusAreaQueue(operation, focusArea), QueueFocusForFocusArea(focusArea));
    }

    private void OpenSelectedLedgerBucket()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            StageStateGrid.SelectedItem is not WorkflowOperationStageStateCount bucket)
        {
            return;
        }

        // A stage/state bucket opens the ledger with both its stage and its exact state, plus a
        // quick filter derived from the state and problem count.
        OpenLedgerConsole(operation, bucket.Stage, QuickFiltersForStageStateBucket(bucket), stateFilter: bucket.State);
    }

    /// <summary>
    /// Routes an attention group by its TargetConsole, trimmed and lower-cased: "queue", "ledger"
    /// or "modules". Any other value shows the recommended action with a note that no direct
    /// drilldown exists.
    /// </summary>
    private void OpenSelectedAttention()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            GetSelectedAttention() is not WorkflowOperationAttentionGroup attention)
        {
            return;
        }

        var console = attention.TargetConsole?.Trim().ToLowerInvariant();
        if (console == "queue")
        {
            OpenQueueConsole(ResolveActionQueue(operation, attention.TargetQueue), QueueFocusForTargetFilter(attention.TargetFilter));
            return;
        }

        if (console == "ledger")
        {
            OpenLedgerConsole(operation, attention.TargetStage, QuickFiltersForAttention(attention));
            return;
        }

        if (console == "modules")
        {
            // For "modules", the Modules pane is brought forward and the first module row matching
            // the target filter is selected.
            SelectOperationTab("Modules");
            SelectModuleForAttention(operation, attention);
            ActionResultText.Text = attention.RecommendedAction;
            return;
        }

        ActionResultText.Text = string.IsNullOrWhiteSpace(attention.RecommendedAction)
            ? "This attention group has no direct Queue or Ledger drilldown."
            : $"This attention group has no direct Queue or Ledger drilldown. {attention.RecommendedAction}";
    }

    /// <summary>
    /// Selects the hint's operation first. That raises OperationsList_SelectionChanged, so the
    /// detail panes and grids reflect that operation before the drilldown. It then routes by
    /// TargetConsole to the queue or ledger console, or to the Modules, Control Room &gt; Results
    /// or Operations panes.
    /// </summary>
    private void OpenSelectedControlRoomHint()
    {
        var hint = GetSelectedControlRoomHint();
        if (hint is null)
        {
            return;
        }

        var operation = FindOperationForControlRoomHint(hint);
        if (operation is not null)
        {
            OperationsList.SelectedItem = operation;
        }

        var console = hint.TargetConsole?.Trim().ToLowerInvariant();
        if (console == "queue")
        {
            // An explicit TargetQueue on the hint is used as given; only when it is null is a
            // queue resolved from the operation.
            OpenQueueConsole(hint.TargetQueue ?? ResolveActionQueue(operation, null), QueueFocusForTargetFilter(hint.TargetFilter));
            return;
        }

        if (console == "ledger")
        {
            OpenLedgerConsole(operation, hint.TargetStage, QuickFiltersForControlRoomHint(hint));
            return;
        }

        if (console == "modules")
        {
            SelectOperationTab("Modules");
            ActionResultText.Text = hint.Reason;
            return;
        }

        if (console == "results")
        {
            SelectOperationTab("Control Room");
            SelectControlRoomDetailTab("Results");
            ActionResultText.Text = hint.Reason;
            return;
        }

        if (console == "operations")
        {
            SelectOperationTab("Operations");
            ActionResultText.Text = hint.Reason;
            return;
        }

        ActionResultText.Text = string.IsNullOrWhiteSpace(hint.Reason)
            ? "This control-room hint has no direct drilldown."
            : hint.Reason;
    }

    /// <summary>
    /// A hint with a TargetOperationId matching an operation maps to that operation. Otherwise it
    /// maps to the first operation of the control room's active workflow, or null when there is
    /// none.
    /// </summary>
    private WorkflowOperationState? FindOperationForControlRoomHint(WorkflowControlRoomHint hint)
    {
        if (_state is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(hint.TargetOperationId))
        {
            var targeted = _state.Operations.FirstOrDefault(operation =>
                string.Equals(operation.Id, hint.TargetOperationId, StringComparison.OrdinalIgnoreCase));
            if (targeted is not null)
            {
                return targeted;
            }
        }

        return _state.Operations.FirstOrDefault(operation =>
            string.Equals(operation.WorkflowName, _state.ControlRoom.ActiveWorkflowName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches tab headers by their text, ignoring case; with no matching tab the selection is left
    /// unchanged.
    /// </summary>
    private void SelectControlRoomDetailTab(string header)
    {
        if (ControlRoomDetailTabs is null)
        {
            return;
        }

        foreach (var item in ControlRoomDetailTabs.Items.OfType<TabItem>())
        {
            if (string.Equals(item.Header?.ToString(), header, StringComparison.OrdinalIgnoreCase))
            {
                ControlRoomDetailTabs.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Finds the docking pane by its Title, so the header strings passed in ("Modules", "Control
    /// Room", "Operations") must match the pane titles in the XAML. Hidden panes are shown first so
    /// selecting them has a visible effect.
    /// </summary>
    private void SelectOperationTab(string header)
    {
        var anchorable = WorkflowOperationsDockingManager.Layout.Descendents()
            .OfType<LayoutAnchorable>()
            .FirstOrDefault(item => string.Equals(item.Title, header, StringComparison.OrdinalIgnoreCase));
        if (anchorable is null)
        {
            return;
        }

        if (anchorable.IsHidden)
        {
            anchorable.Show();
        }

        anchorable.IsSelected = true;
        anchorable.IsActive = true;
    }

    private void SelectModuleForAttention(WorkflowOperationState operation, WorkflowOperationAttentionGroup attention)
    {
        // "not-attempted" selects the first module with zero attempts and "problems" the first
        // with problems. Any other filter leaves the module selection as it is.
        var row = attention.TargetFilter?.Trim().ToLowerInvariant() switch
        {
            "not-attempted" => operation.ModuleProgressRows.FirstOrDefault(row => row.AttemptedCount == 0),
            "problems" => operation.ModuleProgressRows.FirstOrDefault(row => row.ProblemCount > 0),
            _ => null,
        };
        if (row is null)
        {
            return;
        }

        ModuleProgressGrid.SelectedItem = row;
        ModuleProgressGrid.ScrollIntoView(row);
    }

    private void OpenSelectedModule_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedModule();
    }

    private void OpenSelectedModule()
    {
        if (OperationsList.SelectedItem is not WorkflowOperationState operation ||
            ModuleProgressGrid.SelectedItem is not WorkflowOperationModuleProgress module)
        {
            return;
        }

        // A module with no attempts has no ledger records in the run, so a search would return
        // nothing; the operator gets an explanation instead.
        if (module.AttemptedCount <= 0)
        {
            ActionResultText.Text = $"Module '{module.ModuleName}' has no ledger records in the selected run; there is no useful Ledger drilldown for this module yet.";
            return;
        }

        // The ledger is searched by module name as free text, narrowed to problem items when the
        // module has any.
        var quickFilter = module.ProblemCount > 0
            ? WorkflowLedgerItemQuickFilter.Problems
            : WorkflowLedgerItemQuickFilter.None;
        OpenLedgerConsole(operation, searchText: module.ModuleName, quickFilters: quickFilter);
    }

    /// <summary>
    /// Unrecognized or missing target filters open the ledger with no quick filter.
    /// </summary>
    private static WorkflowLedgerItemQuickFilter QuickFiltersForAttention(WorkflowOperationAttentionGroup attention)
    {
        return attention.TargetFilter?.Trim().ToLowerInvariant() switch
        {
            "retry-ready" => WorkflowLedgerItemQuickFilter.RetryReady,
            "leased" => WorkflowLedgerItemQuickFilter.Leased,
            "problems" => WorkflowLedgerItemQuickFilter.Problems,
            _ => WorkflowLedgerItemQuickFilter.None,
        };
    }

    /// <summary>
    /// Hints accept more spellings than attention groups: "attention" and "failed" also map to the
    /// Problems quick filter.
    /// </summary>
    private static WorkflowLedgerItemQuickFilter QuickFiltersForControlRoomHint(WorkflowControlRoomHint hint)
    {
        return hint.TargetFilter?.Trim().ToLowerInvariant() switch
        {
            "retry-ready" => WorkflowLedgerItemQuickFilter.RetryReady,
            "leased" => WorkflowLedgerItemQuickFilter.Leased,
            "problems" or "attention" or "failed" => WorkflowLedgerItemQuickFilter.Problems,
            _ => WorkflowLedgerItemQuickFilter.None,
        };
    }

    private WorkflowOperationAttentionGroup? GetSelectedAttention()
    {
        // The two attention grids are kept on the same row, so the detail grid is read first and
        // the summary grid only when the detail grid has no selection.
        return AttentionDetailGrid?.SelectedItem as WorkflowOperationAttentionGroup
            ?? AttentionGrid?.SelectedItem as WorkflowOperationAttentionGroup;
    }

    private WorkflowControlRoomHint? GetSelectedControlRoomHint()
    {
        return ControlRoomHintsGrid?.SelectedItem as WorkflowControlRoomHint;
    }

    private static QueueConsoleInitialFocus QueueFocusForTargetFilter(string? targetFilter)
    {
        // Accepts several spellings for dead-letter and pending. Anything else, including null,
        // lets the queue console choose its own focus.
        return targetFilter?.Trim().ToLowerInvariant() switch
        {
            "dead-letter" or "deadletter" or "dead" => QueueConsoleInitialFocus.DeadLetter,
            "pending" or "queued" => QueueConsoleInitialFocus.Pending,
            "attention" or "problems" => QueueConsoleInitialFocus.Attention,
            _ => QueueConsoleInitialFocus.Auto,
        };
    }

    /// <summary>
    /// Priority is dead letters, then pending, then problems. For example, DeadLetterCount 0,
    /// PendingCount 4 and ProblemCount 2 give Pending.
    /// </summary>
    private static QueueConsoleInitialFocus QueueFocusForPhase(WorkflowOperationPhaseState phase)
    {
        if (phase.DeadLetterCount > 0)
        {
            return QueueConsoleInitialFocus.DeadLetter;
        }

        if (phase.PendingCount > 0)
        {
            return QueueConsoleInitialFocus.Pending;
        }

        return phase.ProblemCount > 0 ? QueueConsoleInitialFocus.Attention : QueueConsoleInitialFocus.Auto;
    }

    /// <summary>
    /// Focus areas carry no dead-letter step, so pending comes first, then problems.
    /// </summary>
    private static QueueConsoleInitialFocus QueueFocusForFocusArea(WorkflowOperationFocusAreaState focusArea)
    {
        if (focusArea.PendingCount > 0)
        {
            return QueueConsoleInitialFocus.Pending;
        }

        return focusArea.ProblemCount > 0 ? QueueConsoleInitialFocus.Attention : QueueConsoleInitialFocus.Auto;
    }

    /// <summary>
    /// Priority is problems, retry-ready, running, then dead letters mapped to Terminal. A phase
    /// with no such counts gets None, which makes the phase drilldown depend on a stage filter
    /// alone.
    /// </summary>
    private static WorkflowLedgerItemQuickFilter QuickFiltersForPhase(WorkflowOperationPhaseState phase)
    {
        if (phase.ProblemCount > 0)
        {
            return WorkflowLedgerItemQuickFilter.Problems;
        }

        if (phase.RetryReadyCount > 0)
        {
            return WorkflowLedgerItemQuickFilter.RetryReady;
        }

        if (phase.RunningCount > 0)
        {
            return WorkflowLedgerItemQuickFilter.Running;
        }

        return phase.DeadLetterCount > 0 ? WorkflowLedgerItemQuickFilter.Terminal : WorkflowLedgerItemQuickFilter.None;
    }

    private static WorkflowLedgerItemQuickFilter QuickFiltersForFocusArea(WorkflowOperationFocusAreaState focusArea)
    {
        if (focusArea.ProblemCount > 0)
        {
            return WorkflowLedgerItemQuickFilter.Problems;
        }

        if (focusArea.RunningCount > 0)
        {
            return WorkflowLedgerItemQuickFilter.Running;
        }

        return WorkflowLedgerItemQuickFilter.None;
    }

    /// <summary>
    /// Problem detection comes first, so a "dead" bucket, which counts as both problem and
    /// terminal, gets Problems. The retry state is matched as "retry_ready" with an underscore,
    /// unlike the hyphenated target filters elsewhere.
    /// </summary>
    private static WorkflowLedgerItemQuickFilter QuickFiltersForStageStateBucket(WorkflowOperationStageStateCount bucket)
    {
        if (bucket.ProblemCount > 0 || IsProblemState(bucket.State))
        {
            return WorkflowLedgerItemQuickFilter.Problems;
        }

        if (string.Equals(bucket.State, "retry_ready", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowLedgerItemQuickFilter.RetryReady;
        }

        if (string.Equals(bucket.State, "running", StringComparison.OrdinalIgnoreCase))
        {
            return WorkflowLedgerItemQuickFilter.Running;
        }

        return IsTerminalState(bucket.State) ? WorkflowLedgerItemQuickFilter.Terminal : WorkflowLedgerItemQuickFilter.None;
    }

    /// <summary>
    /// Explicit phase queues are tried in phase order and must exist in the operation's queue
    /// states; the state row's name is returned, so its casing wins. Otherwise existing queues
    /// whose name contains any phase stage or any space-separated title word are ranked by pending
    /// plus checked-out plus dead-letter count, then by name. For example, title "Fetch Pages"
    /// matches "fetch-main" (3 pending) and "pages-out" (5 dead), and "pages-out" wins.
    /// </summary>
    private static string? ResolvePhaseQueue(
        WorkflowOperationState operation,
        WorkflowOperationPhaseState phase)
    {
        foreach (var queueName in phase.Queues.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            var stateRow = operation.QueueStates.FirstOrDefault(queue =>
                queue.Exists &&
                string.Equals(queue.Name, queueName, StringComparison.OrdinalIgnoreCase));
            if (stateRow is not null)
            {
                return stateRow.Name;
            }
        }

        var inferred = operation.QueueStates
            .Where(queue => queue.Exists)
            .Where(queue =>
                phase.Stages.Any(stage => queue.Name.Contains(stage, StringComparison.OrdinalIgnoreCase)) ||
                phase.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(word => queue.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(queue => queue.PendingCount + queue.CheckedOutCount + queue.DeadLetterCount)
            .ThenBy(queue => queue.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        return inferred?.Name;
    }

    /// <summary>
    /// Same resolution rules as ResolvePhaseQueue, applied to the focus area's queues, stages and
    /// title.
    /// </summary>
    private static string? ResolveFocusAreaQueue(
        WorkflowOperationState operation,
        WorkflowOperationFocusAreaState focusArea)
    {
        foreach (var queueName in focusArea.Queues.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            var stateRow = operation.QueueStates.FirstOrDefault(queue =>
                queue.Exists &&
                string.Equals(queue.Name, queueName, StringComparison.OrdinalIgnoreCase));
            if (stateRow is not null)
            {
                return stateRow.Name;
            }
        }

        var inferred = operation.QueueStates
            .Where(queue => queue.Exists)
            .Where(queue =>
                focusArea.Stages.Any(stage => queue.Name.Contains(stage, StringComparison.OrdinalIgnoreCase)) ||
                focusArea.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(word => queue.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(queue => queue.PendingCount + queue.CheckedOutCount + queue.DeadLetterCount)
            .ThenBy(queue => queue.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        return inferred?.Name;
    }

    /// <summary>
    /// Only queues that exist are considered. A non-blank pattern matches a queue by exact name, by
    /// its recorded Pattern, or as a '*' wildcard. When nothing matches, or no pattern is given,
    /// the most relevant of all existing queues is used. For example, "fetch-*" against existing
    /// "Fetch-A" and "Index" picks "Fetch-A".
    /// </summary>
    private static string? ResolveActionQueue(WorkflowOperationState? operation, string? queuePattern)
    {
        if (operation is null)
        {
            return null;
        }

        var existingQueues = operation.QueueStates.Where(queue => queue.Exists).ToList();
        if (!string.IsNullOrWhiteSpace(queuePattern))
        {
            var matches = existingQueues.Where(queue =>
                    string.Equals(queue.Name, queuePattern, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(queue.Pattern, queuePattern, StringComparison.OrdinalIgnoreCase) ||
                    IsPatternMatch(queuePattern, queue.Name))
                .ToList();
            if (matches.Count > 0)
            {
                return PickMostRelevantQueue(matches)?.Name;
            }
        }

        return PickMostRelevantQueue(existingQueues)?.Name;
    }

    /// <summary>
    /// Most pending first, then most dead letters, then name. For example, A (0 pending, 9 dead)
    /// loses to B (1 pending, 0 dead).
    /// </summary>
    private static WorkflowOperationQueueState? PickMostRelevantQueue(IReadOnlyList<WorkflowOperationQueueState> queues)
    {
        return queues
            .OrderByDescending(queue => queue.PendingCount)
            .ThenByDescending(queue => queue.DeadLetterCount)
            .ThenBy(queue => queue.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    private static string BuildQueueOpenResultText(string? selectedQueueName, QueueConsoleInitialFocus initialFocus)
    {
        // Each focus phrase starts with a space so it joins "focused on" directly, e.g. "Opened
        // Queue Console for 'fetch' focused on pending items."
        var focusText = initialFocus switch
        {
            QueueConsoleInitialFocus.Pending => " pending items",
            QueueConsoleInitialFocus.DeadLetter => " dead-letter items",
            QueueConsoleInitialFocus.Attention => " queue attention",
            _ => "",
        };

        if (string.IsNullOrWhiteSpace(selectedQueueName))
        {
            return string.IsNullOrWhiteSpace(focusText)
                ? "Opened Queue Console."
                : $"Opened Queue Console focused on{focusText}.";
        }

        return string.IsNullOrWhiteSpace(focusText)
            ? $"Opened Queue Console for '{selectedQueueName}'."
            : $"Opened Queue Console for '{selectedQueueName}' focused on{focusText}.";
    }

    /// <summary>
    /// Supports only '*' as a wildcard. The pattern is regex-escaped, each escaped star becomes
    /// ".*", and the result is anchored and matched ignoring case. For example, "fetch-*" becomes
    /// ^fetch-.*$ and matches "Fetch-Main", while "?" and other characters match only literally.
    /// </summary>
    private static bool IsPatternMatch(string pattern, string value)
    {
        if (string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!pattern.Contains('*'))
        {
            return false;
        }

        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static string? FirstOrDefaultNonBlank(IEnumerable<string?> values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    private static bool IsProblemState(string? state)
    {
        // Ledger states counted as problems; "dead" also appears in IsTerminalState, and
        // QuickFiltersForStageStateBucket checks this method first.
        return string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(state, "dead", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(state, "error", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTerminalState(string? state)
    {
        return string.Equals(state, "completed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(state, "skipped", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(state, "dead", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(state, "cancelled", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildLedgerOpenResultText(
        string? stageFilter,
        WorkflowLedgerItemQuickFilter quickFilters,
        string? searchText,
        string? stateFilter = null)
    {
        // Parts are listed in the order stage, state, quick filter, search. For example, "Opened
        // Workflow Ledger Console with stage 'fetch', filter RetryReady."
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(stageFilter))
        {
            parts.Add($"stage '{stageFilter}'");
        }

        if (!string.IsNullOrWhiteSpace(stateFilter))
        {
            parts.Add($"state '{stateFilter}'");
        }

        if (quickFilters != WorkflowLedgerItemQuickFilter.None)
        {
            parts.Add($"filter {quickFilters}");
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            parts.Add($"search '{searchText}'");
        }

        return parts.Count == 0
            ? "Opened Workflow Ledger Console."
            : $"Opened Workflow Ledger Console with {string.Join(", ", parts)}.";
    }

    private static bool HasMeaningfulLedgerDrilldown(
        string? stageFilter,
        WorkflowLedgerItemQuickFilter quickFilters,
        string? stateFilter = null,
        string? searchText = null)
    {
        // Any single non-blank filter or a quick filter other than None is enough to open the
        // ledger.
        return !string.IsNullOrWhiteSpace(stageFilter) ||
               !string.IsNullOrWhiteSpace(stateFilter) ||
               !string.IsNullOrWhiteSpace(searchText) ||
               quickFilters != WorkflowLedgerItemQuickFilter.None;
    }

    /// <summary>
    /// Stores the snapshot and fills the top-level lists and the control room. It then reselects
    /// the previously selected operation by Id, ignoring case, falling back to the first operation
    /// or null. SetSelectedOperation is called explicitly so the detail panes update even when
    /// assigning SelectedItem raises no SelectionChanged.
    /// </summary>
    private void ApplyState(
        WorkflowOperationsState state,
        string? selectedId,
        QueueLedgerConsistencyReport? consistencyReport = null,
        string? consistencyError = null)
    {
        _state = state;
        _lastConsistencyReport = consistencyReport;
        _lastConsistencyError = consistencyError;
        ConsoleContextLabel.Text = BuildContextText(state);
        OperationsSummaryLabel.Text = BuildOperationsSummary(state);
        ManifestIssuesGrid.ItemsSource = state.Issues;
        OperationsList.ItemsSource = state.Operations;
        SetControlRoomState(state.ControlRoom, consistencyReport, consistencyError);

        var next = state.Operations.FirstOrDefault(operation =>
                       string.Equals(operation.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                   ?? state.Operations.FirstOrDefault();
        OperationsList.SelectedItem = next;
        SetSelectedOperation(next);
    }

    /// <summary>
    /// Holds the results of one background fetch so state and consistency data are applied together
    /// on the UI thread.
    /// </summary>
    private sealed record WorkflowOperationsRefreshSnapshot(
        WorkflowOperationsState State,
        QueueLedgerConsistencyReport? ConsistencyReport,
        string? ConsistencyError);

    /// <summary>
    /// Blanks every list and detail pane and shows loading text. It is used only before the first
    /// state is applied or when a refresh explicitly asks for placeholders.
    /// </summary>
    private void SetInitialLoadingState(string message)
    {
        SetRefreshBusy(true, message);
        ConsoleContextLabel.Text = message;
        OperationsSummaryLabel.Text = "Loading...";
        OperationsList.ItemsSource = Array.Empty<WorkflowOperationState>();
        ManifestIssuesGrid.ItemsSource = Array.Empty<WorkflowOperationsManifestIssue>();
        SetControlRoomState(WorkflowControlRoomState.NoWorkspace(), null, null);
        SetSelectedOperation(null);
        OperationTitleText.Text = "Loading workflow control...";
        OperationDescriptionText.Text = "Reading workflow manifests, queue state, worker state, and workflow ledger aggregates.";
    }

    private void SetServiceUnavailableState()
    {
        SetRefreshBusy(false, "");
        ConsoleContextLabel.Text = "Workflow operations service is unavailable.";
        OperationsSummaryLabel.Text = "Service unavailable";
        SetControlRoomState(WorkflowControlRoomState.NoWorkspace(), null, null);
        SetSelectedOperation(null);
    }

    /// <summary>
    /// Once data has been loaded, a failed refresh keeps it on screen and only reports the error.
    /// Before that, the panes are replaced with error text so they do not show a stale loading
    /// message.
    /// </summary>
    private void SetRefreshErrorState(Exception ex)
    {
        SetRefreshBusy(false, "");
        ActionResultText.Text = $"Workflow Control refresh failed: {ex.Message}";
        if (_hasLoadedState)
        {
            return;
        }

        ConsoleContextLabel.Text = "Workflow Control refresh failed.";
        OperationsSummaryLabel.Text = "Refresh failed";
        SetControlRoomState(WorkflowControlRoomState.NoWorkspace(), null, null);
        SetSelectedOperation(null);
        OperationTitleText.Text = "Workflow Control refresh failed";
        OperationDescriptionText.Text = ex.Message;
    }

    private void SetRefreshBusy(bool busy, string message)
    {
        // The progress bar and status text are shown and hidden together, and the text is cleared
        // whenever busy is false.
        RefreshProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshStatusText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshStatusText.Text = busy ? message : "";
    }

    private void OperationsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SetSelectedOperation(OperationsList.SelectedItem as WorkflowOperationState);
    }

    /// <summary>
    /// Fills every detail pane and grid for one operation, or clears them for null. The description
    /// falls back from Summary to Description to the state's EmptyStateText. Default grid
    /// selections favour rows that need attention. Each assignment can raise a SelectionChanged
    /// handler, and the final UpdateContextualActionButtons settles all button states.
    /// </summary>
    private void SetSelectedOperation(WorkflowOperationState? operation)
    {
        OperationTitleText.Text = operation?.Title ?? "No operation selected";
        OperationDescriptionText.Text = operation?.Summary ?? operation?.Description ?? _state?.EmptyStateText ?? "";
        OperationStatusText.Text = operation?.StatusText ?? "";
        CurrentRecommendationText.Text = operation?.CurrentRecommendation ?? "";
        WorkflowNameText.Text = operation?.WorkflowName ?? "";
        EntryScriptText.Text = operation?.EntryScript ?? "";
        QueueSummaryText.Text = operation?.QueueSummaryText ?? "";
        WorkerSummaryText.Text = operation?.WorkerSummaryText ?? "";
        RelatedWorkflowsText.Text = operation?.RelatedWorkflowSummaryText ?? "";
        RelatedQueuesText.Text = operation?.RelatedQueueSummaryText ?? "";
        RelatedLedgerStagesText.Text = operation?.RelatedLedgerStageSummaryText ?? "";
        LedgerSummaryText.Text = operation?.LedgerSummaryText ?? "";
        PhaseSummaryText.Text = operation?.PhaseSummaryText ?? "";
        ModuleProgressSummaryText.Text = operation?.ModuleProgressSummaryText ?? "";
        AttentionSummaryText.Text = operation?.AttentionSummaryText ?? "";
        RelatedConsolesText.Text = operation is null ? "" : FormatList(operation.RelatedConsoles);
        TagsText.Text = operation is null ? "" : FormatList(operation.Tags);
        LatestRunText.Text = BuildLatestRunText(operation?.LedgerState);
        LedgerDetailText.Text = BuildLedgerDetailText(operation?.LedgerState);
        ReconciliationText.Text = BuildReconciliationText(operation?.LedgerState?.Reconciliation);
        SetWorkflowMapContext(operation?.MapContext);
        SetRunbook(operation);

        PreflightGrid.ItemsSource = operation?.PreflightChecks;
        PhasesGrid.ItemsSource = operation?.PhaseStates;
        ActionsGrid.ItemsSource = operation?.ActionStates;
        FocusAreasGrid.ItemsSource = operation?.FocusAreas;
        ModuleProgressGrid.ItemsSource = operation?.ModuleProgressRows;
        QueuesGrid.ItemsSource = operation?.QueueStates;
        WorkersGrid.ItemsSource = operation?.WorkerStates;
        StageStateGrid.ItemsSource = operation?.LedgerState?.StageStateCounts;
        HandoffsGrid.ItemsSource = operation?.Handoffs;
        AttentionGrid.ItemsSource = operation?.AttentionGroups;
        AttentionDetailGrid.ItemsSource = operation?.AttentionGroups;
        // The preselected action is the first that is enabled and recommended, then the first
        // enabled one, then the first row.
        ActionsGrid.SelectedItem = operation?.ActionStates.FirstOrDefault(action => action.Enabled && action.Recommended)
                                   ?? operation?.ActionStates.FirstOrDefault(action => action.Enabled)
                                   ?? operation?.ActionStates.FirstOrDefault();
        // Phases with problems are preselected first, then phases with pending or running work,
        // then the first phase.
        PhasesGrid.SelectedItem = operation?.PhaseStates.FirstOrDefault(phase => phase.ProblemCount > 0)
                                  ?? operation?.PhaseStates.FirstOrDefault(phase => phase.PendingCount > 0 || phase.RunningCount > 0)
                                  ?? operation?.PhaseStates.FirstOrDefault();
        FocusAreasGrid.SelectedItem = operation?.FocusAreas.FirstOrDefault(focusArea => focusArea.ProblemCount > 0)
                                      ?? operation?.FocusAreas.FirstOrDefault(focusArea => focusArea.PendingCount > 0 || focusArea.RunningCount > 0)
                                      ?? operation?.FocusAreas.FirstOrDefault();
        AttentionGrid.SelectedItem = operation?.AttentionGroups.FirstOrDefault();
        AttentionDetailGrid.SelectedItem = AttentionGrid.SelectedItem;
        // Modules with problems are preselected first, then any attempted module, then the first
        // row.
        ModuleProgressGrid.SelectedItem = operation?.ModuleProgressRows.FirstOrDefault(row => row.ProblemCount > 0)
                                          ?? operation?.ModuleProgressRows.FirstOrDefault(row => row.AttemptedCount > 0)
                                          ?? operation?.ModuleProgressRows.FirstOrDefault();
        StageStateGrid.SelectedItem = operation?.LedgerState?.StageStateCounts.FirstOrDefault(count => count.ProblemCount > 0)
                                      ?? operation?.LedgerState?.StageStateCounts.FirstOrDefault();

        // Start and open-script buttons appear only when the operation names an entry script.
        // Start also needs CanStart, and open needs a resolved path.
        var hasEntryScript = !string.IsNullOrWhiteSpace(operation?.EntryScript);
        StartOperationButton.Visibility = hasEntryScript ? Visibility.Visible : Visibility.Collapsed;
        StartOperationButton.IsEnabled = hasEntryScript && (operation?.CanStart ?? false);
        OpenEntryScriptButton.Visibility = hasEntryScript ? Visibility.Visible : Visibility.Collapsed;
        OpenEntryScriptButton.IsEnabled = hasEntryScript && operation?.ResolvedEntryScriptPath is not null;
        OpenQueueConsoleButton.IsEnabled = _workspaceServices?.Queue is not null;
        OpenLedgerConsoleButton.IsEnabled = _workspaceServices?.WorkflowLedger is not null;
        UpdateContextualActionButtons();
    }

    /// <summary>
    /// A null control room falls back to the no-workspace state. The status is prefixed with the
    /// active workflow name when there is one. The results grid shows counts by queue when any
    /// exist, else counts by status. The first hint is preselected.
    /// </summary>
    private void SetControlRoomState(
        WorkflowControlRoomState controlRoom,
        QueueLedgerConsistencyReport? consistencyReport,
        string? consistencyError)
    {
        controlRoom ??= WorkflowControlRoomState.NoWorkspace();
        ControlRoomStatusText.Text = string.IsNullOrWhiteSpace(controlRoom.ActiveWorkflowName)
            ? controlRoom.Status
            : $"{controlRoom.ActiveWorkflowName}: {controlRoom.Status}";
        ControlRoomSummaryText.Text = controlRoom.SummaryText;
        ControlRoomRunText.Text = controlRoom.RunText;
        ControlRoomOutcomesText.Text = controlRoom.OutcomesText;
        ControlRoomResultsText.Text = controlRoom.ResultsText;
        ControlRoomHintsGrid.ItemsSource = controlRoom.Hints;
        ControlRoomQueuesGrid.ItemsSource = controlRoom.Queues;
        ControlRoomDeadLettersGrid.ItemsSource = controlRoom.DeadLetterSamples;
        ControlRoomWorkersGrid.ItemsSource = controlRoom.Workers;
        ControlRoomLedgerGrid.ItemsSource = controlRoom.StageStateCounts;
        ControlRoomOutcomesGrid.ItemsSource = controlRoom.OutcomeGroups;
        ControlRoomFailuresGrid.ItemsSource = controlRoom.RecentFailures;
        ControlRoomResultsGrid.ItemsSource = controlRoom.CapturedResults.CountsByQueue.Count > 0
            ? controlRoom.CapturedResults.CountsByQueue
            : controlRoom.CapturedResults.CountsByStatus;
        ControlRoomFailedResultsGrid.ItemsSource = controlRoom.CapturedResults.FailedSamples;
        SetConsistencyState(consistencyReport, consistencyError);
        ControlRoomHintsGrid.SelectedItem = controlRoom.Hints.FirstOrDefault();
        UpdateContextualActionButtons();
    }

    /// <summary>
    /// Grids get empty arrays rather than null when there is no report, so old rows are cleared,
    /// and the first recommendation is preselected. An error message takes precedence over the
    /// "unavailable" text. The issue count is the sum of bucket counts: buckets of 3 and 2 give "5
    /// queue/ledger issue(s) across 2 bucket(s)".
    /// </summary>
    private void SetConsistencyState(QueueLedgerConsistencyReport? report, string? error)
    {
        _lastConsistencyReport = report;
        _lastConsistencyError = error;
        ConsistencyBucketsGrid.ItemsSource = report?.Buckets ?? Array.Empty<QueueLedgerConsistencyBucket>();
        ConsistencyIssuesGrid.ItemsSource = report?.Issues ?? Array.Empty<QueueLedgerConsistencyIssue>();
        ConsistencyRecommendedActionsGrid.ItemsSource = report?.RecommendedActions ?? Array.Empty<QueueLedgerConsistencyRecommendedAction>();
        ConsistencyRecommendedActionsGrid.SelectedItem = report?.RecommendedActions.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(error))
        {
            ConsistencySummaryText.Text = $"Consistency diagnostics unavailable: {error}";
            return;
        }

        if (report is null)
        {
            ConsistencySummaryText.Text = "Consistency diagnostics are unavailable until a workflow run, queue repository, and workflow ledger are open.";
            return;
        }

        var issueCount = report.Buckets.Sum(bucket => bucket.Count);
        var queueSummary = FormatConsistencyQueueSummary(report.QueueNames);
        ConsistencySummaryText.Text = issueCount == 0
            ? $"No queue/ledger drift detected. Scanned {report.QueueRowsScanned} queue row(s), {report.LedgerItemsScanned} ledger item(s), {queueSummary}."
            : $"{issueCount} queue/ledger issue(s) across {report.Buckets.Count} bucket(s). Scanned {report.QueueRowsScanned} queue row(s), {report.LedgerItemsScanned} ledger item(s), {queueSummary}.";
    }

    /// <summary>
    /// With no operation the runbook shows the empty help. Prerequisites come from the operation
    /// itself, not from its help, and default to "Not specified.".
    /// </summary>
    private void SetRunbook(WorkflowOperationState? operation)
    {
        var help = operation?.Help ?? WorkflowOperationHelpState.Empty;
        RunbookPurposeText.Text = help.PurposeText;
        RunbookWhenToRunText.Text = help.WhenToRunText;
        RunbookWhatItDoesText.Text = help.WhatItDoesText;
        RunbookPrerequisitesText.Text = operation?.PrerequisitesText ?? "Not specified.";
        RunbookInputsText.Text = help.InputsAndAssumptionsText;
        RunbookExpectedOutcomeText.Text = help.ExpectedOutcomeText;
        RunbookWarningsText.Text = help.WarningsText;
        RunbookTroubleshootingText.Text = help.TroubleshootingText;
    }

    private void SetWorkflowMapContext(WorkflowOperationMapContext? context)
    {
        MapSystemText.Text = context?.SystemTitle ?? "No Workflow Map context for this operation.";
        MapPipelineText.Text = context?.PipelineTitle ?? "";
        MapPipelineWorkflowText.Text = context?.WorkflowName ?? "";
        MapLedgerWorkflowText.Text = context?.LedgerWorkflowName ?? "";
        MapModuleGroupsText.Text = context is null ? "" : string.Join(", ", context.ModuleGroups.Select(group => group.Title));
        MapModuleSummaryText.Text = context is null ? "" : $"{context.MatchedModuleCount} module(s) in {context.ModuleGroups.Count} group(s)";
        // Sample workflow names are followed by ", ..." when more modules matched than were
        // sampled.
        MapModuleSampleText.Text = context is null ? "" : string.Join(", ", context.SampleWorkflowNames) + (context.HasMoreMatchedModules ? ", ..." : "");
        MapQueueSummaryText.Text = context is null ? "" : $"{context.Queues.Count} queue(s): {string.Join(", ", context.Queues)}";
        MapWorkerSummaryText.Text = context is null ? "" : $"{context.Workers.Count} worker(s): {string.Join(", ", context.Workers)}";
        MapModuleGroupsGrid.ItemsSource = context?.ModuleGroups;
        MapHandoffsGrid.ItemsSource = context?.Handoffs;
        MapQueuesGrid.ItemsSource = context?.Queues;
        MapWorkersGrid.ItemsSource = context?.Workers;
        MapIssuesGrid.ItemsSource = context?.Issues;
    }

    /// <summary>
    /// An error takes precedence, then a missing run. Otherwise the text reads "runId | status from
    /// source | started &lt;time&gt;", with the start time converted to local time in the current
    /// culture's short general format, or "unknown time" when absent.
    /// </summary>
    private static string BuildLatestRunText(WorkflowOperationLedgerState? ledger)
    {
        if (ledger is null)
        {
            return "";
        }

        if (ledger.Error is not null)
        {
            return ledger.Error;
        }

        if (ledger.LatestRunId is null)
        {
            return "No run found";
        }

        var source = string.IsNullOrWhiteSpace(ledger.LatestRunSource) ? "" : $" from {ledger.LatestRunSource}";
        var started = ledger.LatestRunStartedAt?.ToLocalTime().ToString("g") ?? "unknown time";
        return $"{ledger.LatestRunId} | {ledger.LatestRunStatus}{source} | started {started}";
    }

    /// <summary>
    /// A null ledger state and a ledger error produce different messages; otherwise the run and
    /// item totals and lease and attention counts are listed on one line.
    /// </summary>
    private static string BuildLedgerDetailText(WorkflowOperationLedgerState? ledger)
    {
        if (ledger is null)
        {
            return "Ledger unavailable.";
        }

        if (ledger.Error is not null)
        {
            return $"Ledger error: {ledger.Error}";
        }

        return $"Runs: {ledger.TotalRuns}; items: {ledger.TotalItems}; retry-ready: {ledger.RetryReadyCount}; active leases: {ledger.ActiveLeaseCount}; expired leases: {ledger.ExpiredLeaseCount}; attention: {ledger.AttentionCount}.";
    }

    /// <summary>
    /// Summarizes fetch outcomes followed by parse/index queued and completed counts, or a
    /// placeholder when the operation has no reconciliation data.
    /// </summary>
    private static string BuildReconciliationText(WorkflowOperationReconciliationState? reconciliation)
    {
        if (reconciliation is null)
        {
            return "No reconciliation data for the selected operation.";
        }

        return
            $"Fetch processed {reconciliation.FetchProcessedCount}, " +
            $"skipped {reconciliation.FetchSkippedCount}, dead {reconciliation.FetchDeadCount}, " +
            $"retry-ready {reconciliation.FetchRetryReadyCount}, running {reconciliation.FetchRunningCount}, " +
            $"leased {reconciliation.FetchLeasedCount}. Parse/index queued " +
            $"{reconciliation.ParseIndexQueuedCount}, completed {reconciliation.ParseIndexCompletedCount}.";
    }

    private static string FormatList(IEnumerable<string> values)
    {
        // Blank entries are dropped before joining, so a list of only blanks yields an empty
        // string.
        var items = values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        return items.Count == 0 ? "" : string.Join(", ", items);
    }

    /// <summary>
    /// Duplicates are removed ignoring case. An empty list reads "all queues", five or fewer names
    /// are listed in full, and longer lists show the first five and a count. For example, seven
    /// names give "a, b, c, d, e, and 2 more queue(s)".
    /// </summary>
    private static string FormatConsistencyQueueSummary(IReadOnlyList<string> queueNames)
    {
        var names = queueNames
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (names.Length == 0)
        {
            return "all queues";
        }

        if (names.Length <= 5)
        {
            return string.Join(", ", names);
        }

        return $"{string.Join(", ", names.Take(5))}, and {names.Length - 5} more queue(s)";
    }
}

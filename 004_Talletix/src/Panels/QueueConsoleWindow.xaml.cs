/*
 * Shows one queue's pending and dead-lettered items, a summary line and attention hints, all built
 * by the display-model factory from repository data and, when a worker service is given, the
 * worker status and definition. Initialize must be called first; until then the repository is null
 * and refreshes do nothing. RefreshItems rebuilds every list from scratch on a queue change, on
 * Refresh, after each action through Report, and when operational events arrive. Actions work on
 * the items selected in the lists.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

/// <summary>
/// Inspects one queue at a time: pending and dead-lettered items, attention hints and the
/// selected item's payload, with retry, dead-letter and delete actions.
/// </summary>
public partial class QueueConsoleWindow : Window
{
    /// <summary>
    /// Each refresh reads at most 500 pending and 500 dead-lettered items, starting at offset 0, so
    /// a longer queue is only partly listed.
    /// </summary>
    private const int PageSize = 500;
    private IScriptQueueRepository? _repo;
    private IQueueWorkerService? _workers;
    private IWorkflowLedgerRepository? _ledger;
    private IWorkflowLedgerDisplayConfigProvider? _displayConfig;
    private IConsoleLogger? _logger;
    private IDisposable? _eventSubscription;
    /// <summary>
    /// True while Initialize fills the combo box, so the selection change this causes does not
    /// start a refresh of its own; Initialize refreshes once itself afterwards.
    /// </summary>
    private bool _loading;

    public QueueConsoleWindow()
    {
        InitializeComponent();
        // Disposing the subscription on close stops throttled refreshes from reaching a closed
        // window.
        Closed += (_, _) => _eventSubscription?.Dispose();
    }

    /// <summary>
    /// Selects the named queue (or the first one) and opens the tab the focus asks for; Auto
    /// opens dead letter when the queue has any, otherwise pending.
    /// </summary>
    public void Initialize(
        IScriptQueueRepository repository,
        IQueueWorkerService? workerService,
        IWorkflowLedgerRepository? workflowLedger,
        IConsoleLogger? logger,
        string? selectedQueueName,
        IWorkflowLedgerDisplayConfigProvider? displayConfig,
        IOperationalEventBus? operationalEvents,
        QueueConsoleInitialFocus initialFocus)
    {
        _repo = repository;
        _workers = workerService;
        _ledger = workflowLedger;
        _logger = logger;
        _displayConfig = displayConfig;
        // A repeated Initialize drops the previous subscription first. Rx Throttle waits for one
        // quiet second, so a steady stream of events delays the refresh. Its timer does not run on
        // the UI thread, which is why the refresh is posted to the Dispatcher.
        _eventSubscription?.Dispose();
        // Queue and worker events arrive in bursts, so refreshes are coalesced to one per second.
        _eventSubscription = operationalEvents?.ObserveAll()
            .Throttle(TimeSpan.FromSeconds(1))
            .Subscribe(_ => Dispatcher.BeginInvoke(RefreshItems));

        var names = repository.GetQueueNames().OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        _loading = true;
        QueueCombo.ItemsSource = names;
        // A case-insensitive match picks the requested queue. With no match or no name, the first
        // queue is chosen; with no queues, nothing is selected.
        QueueCombo.SelectedItem = names.FirstOrDefault(name => string.Equals(name, selectedQueueName, StringComparison.OrdinalIgnoreCase))
            ?? names.FirstOrDefault();
        _loading = false;
        RefreshItems();

        // This comes after RefreshItems because Auto reads the dead-letter list it fills. With no
        // queue selected the lists stay empty, so Auto opens Pending.
        SectionTabs.SelectedItem = initialFocus switch
        {
            QueueConsoleInitialFocus.Pending => PendingTab,
            QueueConsoleInitialFocus.DeadLetter => DeadLetterTab,
            QueueConsoleInitialFocus.Attention => AttentionTab,
            _ => DeadLetterList.Items.Count > 0 ? DeadLetterTab : PendingTab
        };
    }

    private string? QueueName => QueueCombo.SelectedItem as string;

    private void RefreshItems()
    {
        // Without a repository or a selected queue, the lists keep whatever they showed before.
        if (_repo is null || QueueName is not { } name)
        {
            return;
        }

        var pending = _repo.List(name, 0, PageSize)
            .Select((item, i) => QueueConsoleDisplayModelFactory.CreatePendingItemDisplay(item, i + 1)).ToList();
        var dead = _repo.GetDeadLetterItems(name, 0, PageSize)
            .Select((item, i) => QueueConsoleDisplayModelFactory.CreateDeadLetterDisplay(item, i + 1)).ToList();
        var status = _workers?.GetStatus().FirstOrDefault(s => s.Queue == name);
        var definition = _workers?.GetDefinition(name);
        var overview = QueueConsoleDisplayModelFactory.CreateOverview(name, _repo.CountByState(name), status, definition);

        PendingList.ItemsSource = pending;
        DeadLetterList.ItemsSource = dead;
        AttentionList.ItemsSource = QueueConsoleDisplayModelFactory.CreateAttention(overview, pending, dead, status, definition, DateTime.UtcNow);
        OverviewText.Text = $"{overview.PendingCount} pending, {overview.CheckedOutCount} checked out, {overview.DeadLetterCount} dead-lettered  |  workers: {overview.WorkerText}"
            + (string.IsNullOrWhiteSpace(overview.ScriptName) ? "" : $"  |  script: {overview.ScriptName}");
        // The lists now hold new display objects, so the old selection is gone and its detail text
        // is cleared to match.
        DetailText.Text = "";
    }

    private void QueueCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading)
        {
            RefreshItems();
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshItems();

    /// <summary>
    /// Shows the payload and, when the payload links a workflow item, that item's ledger state.
    /// </summary>
    private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The list is taken from sender, so one handler can serve both the pending and dead-letter
        // lists. A cleared selection leaves the detail text as it is.
        if ((sender as ListView)?.SelectedItem is not QueueItemDisplay item)
        {
            return;
        }

        var text = $"{item.FullIdentityText}\n{item.StateText}  attempts {item.AttemptsText}\n";
        if (!string.IsNullOrWhiteSpace(item.LastErrorText))
        {
            text += $"Error: {item.LastErrorText}\n";
        }

        // The ledger is only asked when the payload carries a non-empty workflow item id. A
        // missing ledger or an unknown id adds nothing.
        if (item.LinkedWorkflow.WorkflowItemId is { Length: > 0 } itemId && _ledger?.GetItemById(itemId) is { } linked)
        {
            var display = new WorkflowLedgerItemDisplay(linked, _displayConfig);
            text += $"Workflow item: {display.DisplayTitle} ({display.StageStateText})\n";
        }

        DetailText.Text = text + "\n" + QueueConsoleDisplayModelFactory.FormatJson(item.Item.JsonData);
    }

    private void RetryDeadLetter_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied before any call. The message counts the selected items, whatever
        // each retry does.
        var selected = DeadLetterList.SelectedItems.OfType<QueueItemDisplay>().ToList();
        foreach (var item in selected)
        {
            _repo?.RetryDeadLetterItem(item.Id);
        }

        Report($"Retried {selected.Count} dead-lettered item(s).");
    }

    /// <summary>
    /// The null-forgiving _repo is only reached through MutatePending, which returns early when the
    /// repository is null.
    /// </summary>
    private void DeadLetterSelected_Click(object sender, RoutedEventArgs e) =>
        MutatePending("Dead-lettered", QueueConsoleMutationHelper.BuildBulkDeadLetterConfirmation,
            (name, item) => _repo!.DeadLetterPendingItem(name, item, QueueConsoleMutationHelper.DefaultDeadLetterReason));

    private void DeleteSelected_Click(object sender, RoutedEventArgs e) =>
        MutatePending("Deleted", QueueConsoleMutationHelper.BuildBulkDeleteConfirmation,
            (name, item) => _repo!.DeletePendingItem(name, item));

    private void MutatePending(string operation, Func<string, int, string> confirmation, Func<string, QueueItem, bool> mutate)
    {
        var selected = PendingList.SelectedItems.OfType<QueueItemDisplay>().ToList();
        // Nothing happens with no repository, no queue, no selected pending item, or any answer
        // but Yes.
        if (_repo is null || QueueName is not { } name || selected.Count == 0 ||
            MessageBox.Show(confirmation(name, selected.Count), "Queue Console", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Count calls mutate once per item and counts the calls that returned true. For example, 5
        // selected with 4 true reports 4 succeeded and 1 failed.
        var succeeded = selected.Count(item => mutate(name, item.Item));
        Report(QueueConsoleMutationHelper.FormatBulkMutationResult(operation, selected.Count, succeeded, selected.Count - succeeded));
    }

    private void Report(string message)
    {
        StatusText.Text = message;
        _logger?.Log("INFO", $"[Queue Console] {message}");
        RefreshItems();
    }
}

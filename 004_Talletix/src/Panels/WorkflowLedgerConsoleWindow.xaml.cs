/*
 * Hosts a dockable WPF console for browsing workflow ledger runs and their items, inspecting one
 * item in detail, and applying run and item actions such as finish, fail, cancel, dead-letter,
 * mark retry-ready and requeue. After construction, Initialize stores the repository and optional
 * services, applies any starting item filters, subscribes to operational events and calls
 * RefreshAll. Selecting a run drives RefreshSelectedRun, which fills the overview tiles, the
 * attention list, the stage/state matrix with a paged item list, and the transition graph.
 * Selecting an item drives RefreshSelectedItem and UpdateItemActionState. Actions go through the
 * repository or the recovery helper, then reload the run and show a result banner. The docking
 * layout is read from a per-user XML file when the window loads and written back when it closes.
 */
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Talletix.Data;
using Talletix.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talletix.Panels;

public partial class WorkflowLedgerConsoleWindow : Window
{
    /// <summary>
    /// Load, save and reset all use this single path under the user's application data folder, so
    /// deleting the file makes the next opened window fall back to the layout defined in XAML.
    /// </summary>
    private static readonly string LayoutPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Talletix",
        "workflow-ledger-console.layout.xml");

    /// <summary>
    /// Set only by Initialize. Handlers that fire earlier, including those raised by the
    /// constructor's SelectedIndex assignments, find it null and return before querying.
    /// </summary>
    private IWorkflowLedgerRepository _repo = null!;
    /// <summary>
    /// Optional; passed straight to the queue recovery helper, which receives null when no queue
    /// repository was supplied.
    /// </summary>
    private IScriptQueueRepository? _queueRepository;
    private IWorkflowLedgerDisplayConfigProvider? _displayConfigProvider;
    /// <summary>
    /// Run whose panes are shown. It is kept even when the run list is rebound and loses its
    /// selection, which is why GetSelectedRun falls back to looking this id up in the repository.
    /// </summary>
    private string? _selectedRunId;
    /// <summary>
    /// Item to reselect after the item page is rebuilt; LoadItemsPage reads it before rebinding,
    /// because rebinding clears the list selection and RefreshSelectedItem then resets this field
    /// to null.
    /// </summary>
    private string? _selectedItemId;
    /// <summary>
    /// Stage and state filters come from matrix double-clicks, graph node clicks or Initialize;
    /// null means the query does not filter on that column.
    /// </summary>
    private string? _stageFilter;
    private string? _stateFilter;
    /// <summary>
    /// Zero-based offset of the current item page; a reset returns it to 0, and after each query it
    /// takes the value the repository reports back.
    /// </summary>
    private int _itemsSkip;
    /// <summary>
    /// True while RefreshAll rebinds and reselects the run list, so RunsListView_SelectionChanged
    /// does not treat that programmatic selection as a user choice and wipe the item filters.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by ResetLayout_Click so that Window_Closing skips saving; otherwise closing would write
    /// the current layout straight back to the file that was just deleted.
    /// </summary>
    private bool _layoutResetPending;
    /// <summary>
    /// Set while code writes to the search box and quick-filter check boxes, so each assignment
    /// does not start its own item query through the change handlers.
    /// </summary>
    private bool _suppressItemFilterRefresh;
    private IOperationalEventBus? _operationalEvents;
    private CompositeDisposable? _operationalSubscriptions;
    /// <summary>
    /// 0 or 1 flag, changed with Interlocked, so that at most one operational refresh waits on the
    /// dispatcher at a time.
    /// </summary>
    private int _operationalRefreshScheduled;
    private readonly WorkflowTransitionGraphRenderer _transitionGraphRenderer = new();
    /// <summary>
    /// Ids named in the latest result banner; the "select affected items" button selects them in
    /// the item list.
    /// </summary>
    private IReadOnlyList<string> _recoveryResultItemIds = Array.Empty<string>();
    /// <summary>
    /// Page size for item queries. The page-size combo box and the Take value echoed back by the
    /// repository both overwrite this starting value.
    /// </summary>
    private int _itemsTake = 250;
    /// <summary>
    /// UTC time of the last run-list query; ScheduleOperationalRefresh uses it to throttle run-list
    /// reloads while a run is selected.
    /// </summary>
    private DateTime _lastRunsRefreshAt = DateTime.MinValue;

    public IConsoleLogger? Logger { get; set; }

    /// <summary>
    /// Selecting the default status and page size here fires their change handlers before
    /// Initialize. With no repository set, those handlers only reset control state, and the
    /// page-size tag may replace the default _itemsTake. The layout is loaded on Loaded, when the
    /// docking manager exists. The event subscription is disposed on Closed.
    /// </summary>
    public WorkflowLedgerConsoleWindow()
    {
        InitializeComponent();
        RunStatusFilter.SelectedIndex = 0;
        ItemsPageSizeComboBox.SelectedIndex = 1;
        UpdateRunActionState(null);
        UpdateItemActionState();
        Loaded += (_, _) => LoadLayout();
        Closed += (_, _) => _operationalSubscriptions?.Dispose();
    }

    /// <summary>
    /// Must run once before the window shows data. When only itemId is given, the run comes from
    /// that item, e.g. itemId "i7" whose RunId is "r2" selects run r2. Filters are applied before
    /// RefreshAll so that the first item query already uses them; the _refreshing guard keeps the
    /// run-list selection made during RefreshAll from clearing them.
    /// </summary>
    public void Initialize(
        IWorkflowLedgerRepository repository,
        IConsoleLogger logger,
        string? runId = null,
        string? itemId = null,
        IWorkflowLedgerDisplayConfigProvider? displayConfigProvider = null,
        IScriptQueueRepository? queueRepository = null,
        IOperationalEventBus? operationalEvents = null,
        string? initialStageFilter = null,
        string? initialStateFilter = null,
        WorkflowLedgerItemQuickFilter initialQuickFilters = WorkflowLedgerItemQuickFilter.None,
        string? initialSearchText = null)
    {
        _repo = repository;
        _queueRepository = queueRepository;
        _displayConfigProvider = displayConfigProvider;
        Logger = logger;
        var selectedItem = itemId is null ? null : _repo.GetItemById(itemId);
        _selectedRunId = runId ?? selectedItem?.RunId;
        _selectedItemId = itemId;
        ApplyInitialItemFilters(initialStageFilter, initialStateFilter, initialQuickFilters, initialSearchText);
        SetOperationalEvents(operationalEvents);
        RefreshAll();
    }

    /// <summary>
    /// Blank or whitespace stage and state become null; other values are trimmed. Each quick-filter
    /// box is checked when its flag is present, so None leaves all five unchecked. The suppression
    /// flag is reset in finally, so an exception cannot leave filter changes ignored for good.
    /// </summary>
    private void ApplyInitialItemFilters(
        string? stageFilter,
        string? stateFilter,
        WorkflowLedgerItemQuickFilter quickFilters,
        string? searchText)
    {
        _stageFilter = string.IsNullOrWhiteSpace(stageFilter) ? null : stageFilter.Trim();
        _stateFilter = string.IsNullOrWhiteSpace(stateFilter) ? null : stateFilter.Trim();
        _itemsSkip = 0;
        _suppressItemFilterRefresh = true;
        try
        {
            if (ItemsSearchTextBox is not null)
                ItemsSearchTextBox.Text = string.IsNullOrWhiteSpace(searchText) ? "" : searchText.Trim();

            if (ProblemsFilterCheckBox is not null)
                ProblemsFilterCheckBox.IsChecked = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Problems);
            if (RetryReadyFilterCheckBox is not null)
                RetryReadyFilterCheckBox.IsChecked = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.RetryReady);
            if (RunningFilterCheckBox is not null)
                RunningFilterCheckBox.IsChecked = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Running);
            if (LeasedFilterCheckBox is not null)
                LeasedFilterCheckBox.IsChecked = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Leased);
            if (TerminalFilterCheckBox is not null)
                TerminalFilterCheckBox.IsChecked = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Terminal);
        }
        finally
        {
            _suppressItemFilterRefresh = false;
        }
    }

    /// <summary>
    /// Passing the same bus again is a no-op. A different bus or null disposes the old subscription
    /// first, so events are never handled twice. The callback only schedules work on the
    /// dispatcher: relevant events go through CoalesceOperationalEvents with a one-second span
    /// before a refresh is requested.
    /// </summary>
    private void SetOperationalEvents(IOperationalEventBus? operationalEvents)
    {
        if (ReferenceEquals(_operationalEvents, operationalEvents))
            return;

        _operationalSubscriptions?.Dispose();
        _operationalSubscriptions = null;
        _operationalEvents = operationalEvents;

        if (_operationalEvents is null)
            return;

        _operationalSubscriptions = new CompositeDisposable
        {
            _operationalEvents.ObserveAll()
                .Where(IsRelevantOperationalEvent)
                .CoalesceOperationalEvents(TimeSpan.FromSeconds(1))
                .Subscribe(_ => ScheduleOperationalRefresh())
        };
    }

    /// <summary>
    /// Exchange returns the previous value, so when a refresh is already queued this call returns
    /// at once. Events that arrive in the meantime need no refresh of their own, because the queued
    /// refresh reads current repository state. The flag is cleared in finally, so a failed refresh
    /// still lets later events schedule another. Background priority lets input and rendering go
    /// first.
    /// </summary>
    private void ScheduleOperationalRefresh()
    {
        if (Interlocked.Exchange(ref _operationalRefreshScheduled, 1) != 0)
            return;

        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // With no run selected, the run list reloads on every event. With a run selected,
                // it reloads at most every five seconds; for example, an event three seconds after
                // the last reload refreshes only the selected run's panes. Rebinding the list
                // clears its selection, and the handler ignores a null selection, so
                // _selectedRunId keeps driving the panes.
                if (_selectedRunId is null || DateTime.UtcNow - _lastRunsRefreshAt >= TimeSpan.FromSeconds(5))
                    RefreshRuns();
                if (_selectedRunId is not null)
                    RefreshSelectedRun();
            }
            finally
            {
                Volatile.Write(ref _operationalRefreshScheduled, 0);
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Ledger-changed events always count. A workflow event counts when no run is selected, when it
    /// carries no run id, or when its run id matches the selected one ignoring case. Any other
    /// event type is dropped before coalescing.
    /// </summary>
    private bool IsRelevantOperationalEvent(IOperationalEvent evt)
    {
        return evt switch
        {
            WorkflowLedgerChangedEvent => true,
            WorkflowLedgerOperationalEvent workflow =>
                string.IsNullOrWhiteSpace(_selectedRunId)
                || string.IsNullOrWhiteSpace(workflow.RunId)
                || string.Equals(workflow.RunId, _selectedRunId, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Order matters: the run list is rebuilt first so SelectRunInList can find the selected run
    /// among the new rows, and the panes are filled last. _refreshing is cleared in finally so a
    /// failed query does not leave run selection changes ignored.
    /// </summary>
    private void RefreshAll()
    {
        if (_repo is null) return;
        _refreshing = true;
        try
        {
            RefreshRuns();
            if (_selectedRunId is not null)
                SelectRunInList(_selectedRunId);
            RefreshSelectedRun();
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Search text is trimmed, with blank meaning no search. The status comes from the selected
    /// combo item's string Tag, with an empty tag meaning every status. At most the first 500
    /// matching runs are listed, and the context label shows that count. RefreshSelectedRun
    /// overwrites the label when a run is selected.
    /// </summary>
    private void RefreshRuns()
    {
        if (_repo is null) return;

        var searchText = string.IsNullOrWhiteSpace(WorkflowFilterTextBox.Text) ? null : WorkflowFilterTextBox.Text.Trim();
        var status = RunStatusFilter.SelectedItem is ComboBoxItem { Tag: string statusTag } && !string.IsNullOrWhiteSpace(statusTag)
            ? statusTag
            : null;

        var runs = _repo.ListRuns(searchText, status, 0, 500)
            .Select(WorkflowLedgerDisplayModelFactory.CreateRunDisplay)
            .ToList();
        _lastRunsRefreshAt = DateTime.UtcNow;

        RunsListView.ItemsSource = runs;
        ConsoleContextLabel.Text = $"{runs.Count} run(s)";
    }

    /// <summary>
    /// The run is read fresh from the repository on each call; a null id or a run that no longer
    /// exists clears every run pane instead. The four pane refreshes after it each take the same
    /// run record.
    /// </summary>
    private void RefreshSelectedRun()
    {
        if (_repo is null) return;

        var run = _selectedRunId is not null ? _repo.GetRun(_selectedRunId) : null;
        if (run is null)
        {
            ClearRunPanes();
            return;
        }

        Title = $"Workflow Ledger Console - {run.WorkflowName}";
        ConsoleTitleLabel.Text = "Workflow Ledger Console";
        // ShortId keeps the first 12 characters, so a 36-character id shows as its 12-character
        // prefix.
        ConsoleContextLabel.Text = $"{run.WorkflowName} / {run.Status} / {ShortId(run.Id)}";
        RunTitleLabel.Text = $"{run.WorkflowName} / {run.Status}";
        RunMetaLabel.Text = $"Run {run.Id}  |  Source: {run.Source ?? "-"}  |  Started: {WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(run.StartedAt)}";
        RunMetaLabel.ToolTip = $"Started UTC: {WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(run.StartedAt)}";
        UpdateRunActionState(run);

        RefreshRunOverview(run);
        RefreshAttention(run);
        RefreshItems(run);
        RefreshTransitionGraph(run);
    }

    /// <summary>
    /// This overview query asks for 100 attention entries, but only the tiles built from it are
    /// used here.
    /// </summary>
    private void RefreshRunOverview(WorkflowRun run)
    {
        if (_repo is null)
            return;

        var overview = _repo.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            NowUtc = DateTime.UtcNow,
            AttentionTake = 100
        });
        RunOverviewTilesItemsControl.ItemsSource = WorkflowLedgerDisplayModelFactory.CreateOverviewTiles(overview);
    }

    /// <summary>
    /// A second overview with up to 200 attention entries feeds the attention list. Up to 1000 of
    /// the run's items are loaded so each entry can be paired with its full item; entries whose
    /// item is beyond those 1000, or that have no item id, get null. Item ids must be unique
    /// ignoring case, since ToDictionary throws on a duplicate key.
    /// </summary>
    private void RefreshAttention(WorkflowRun run)
    {
        if (_repo is null)
            return;

        var overview = _repo.GetOverview(new WorkflowLedgerOverviewQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            NowUtc = DateTime.UtcNow,
            AttentionTake = 200
        });
        var items = _repo.QueryItems(new WorkflowItemQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            Take = 1000
        });
        var itemById = items.ToDictionary(static item => item.Id, StringComparer.OrdinalIgnoreCase);
        var attention = overview.AttentionItems
            .Select(attention => WorkflowLedgerDisplayModelFactory.CreateAttentionDisplay(
                attention,
                attention.ItemId is not null && itemById.TryGetValue(attention.ItemId, out var item) ? item : null,
                _displayConfigProvider))
            .ToList();
        AttentionListView.ItemsSource = attention;
        AttentionSummaryLabel.Text = attention.Count == 0
            ? "No attention items for this run"
            : $"{attention.Count} attention item(s) for this run";
    }

    /// <summary>
    /// The stage/state matrix counts every item in the run regardless of the item filters. The item
    /// list itself always restarts at the first page.
    /// </summary>
    private void RefreshItems(WorkflowRun run)
    {
        if (_repo is null)
            return;

        StageStateMatrixListView.ItemsSource = WorkflowLedgerDisplayModelFactory.CreateStageStateDisplays(
            _repo.CountStageStates(new WorkflowStageStateCountQuery
            {
                WorkflowName = run.WorkflowName,
                RunId = run.Id
            }));

        LoadItemsPage(run, resetPage: true);
    }

    /// <summary>
    /// Up to 1000 transitions are requested. The renderer draws onto the canvas and calls back into
    /// this window when a node or edge is clicked, which links the graph to filtering and
    /// navigation.
    /// </summary>
    private void RefreshTransitionGraph(WorkflowRun run)
    {
        if (_repo is null)
            return;

        var graph = _repo.GetTransitionGraph(new WorkflowTransitionGraphQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            Take = 1000
        });
        var display = WorkflowLedgerDisplayModelFactory.CreateTransitionGraphDisplay(graph);
        TransitionGraphSummaryLabel.Text = display.SummaryText;
        TransitionGraphSchemaLabel.Text = display.SchemaText;
        _transitionGraphRenderer.Render(
            TransitionGraphCanvas,
            graph,
            this,
            OnTransitionNodeClicked,
            OnTransitionEdgeClicked);
    }

    /// <summary>
    /// Works from the list's current SelectedItem, not from _selectedItemId, and sets that field to
    /// match. With an item, it loads the first 200 events, uses them to build queue linkage and
    /// requeue eligibility through the recovery helper, then loads artifacts. With no item, every
    /// detail field is blanked and prompt text is shown in place of the event and artifact lists.
    /// </summary>
    private void RefreshSelectedItem()
    {
        if (_repo is null) return;

        if (ItemsListView.SelectedItem is WorkflowLedgerItemDisplay selected)
        {
            _selectedItemId = selected.Item.Id;
            SelectedItemLabel.Text = selected.DisplayTitle;
            SelectedItemLabel.ToolTip = selected.FullIdentityText;
            SelectedItemSubtitleLabel.Text = selected.DisplaySubtitle;
            // The context suffix is added only when present; for example, stage "parse" and state
            // "failed" with no context show "parse / failed".
            SelectedItemContextLabel.Text = string.IsNullOrWhiteSpace(selected.DisplayContext)
                ? $"{selected.Stage} / {selected.State}"
                : $"{selected.Stage} / {selected.State}  |  {selected.DisplayContext}";
            SelectedItemRawIdentityLabel.Text =
                $"Item ID: {selected.Item.Id}  |  Run ID: {selected.Item.RunId ?? "-"}\nKey: {selected.Item.ItemKey}";
            var diagnosis = WorkflowLedgerDisplayModelFactory.CreateDiagnosisDisplay(selected.Item, DateTime.UtcNow);
            DiagnosisStatusLabel.Text = diagnosis.StatusText;
            DiagnosisOperationalLabel.Text = diagnosis.OperationalText;
            DiagnosisErrorLabel.Text = diagnosis.ErrorText;
            var events = _repo.GetEventsForItem(selected.Item.Id, 0, 200);
            var linkage = WorkflowLedgerQueueRecoveryHelper.BuildLinkage(selected.Item, events, _queueRepository);
            var eligibility = WorkflowLedgerQueueRecoveryHelper.BuildEligibility(_repo, selected.Item, events, _queueRepository);
            ExecutionRecoveryStatusLabel.Text = eligibility.StatusText;
            // The eligibility status picks a theme brush in GetRecoveryStatusBrush, so the status
            // text is colored as well as worded.
            ExecutionRecoveryStatusLabel.Foreground = GetRecoveryStatusBrush(eligibility.Status);
            ExecutionRecoveryReasonLabel.Text = eligibility.ReasonText;
            ExecutionRecoveryRecommendationLabel.Text = $"Recommended action: {eligibility.RecommendedActionText}";
            QueueLinkageLabel.Text = WorkflowLedgerQueueRecoveryHelper.BuildLinkageDetailText(linkage);

            MetadataTextBox.Text = WorkflowLedgerDisplayModelFactory.FormatJson(selected.Item.MetadataJson);
            EventsListView.ItemsSource = events.Select(WorkflowLedgerDisplayModelFactory.CreateEventDisplay).ToList();
            // The empty-list text and its visibility are set together, so the message shows only
            // when there is nothing to list.
            EventsEmptyLabel.Text = events.Count == 0 ? "No events have been recorded for this item." : "";
            EventsEmptyLabel.Visibility = events.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            var artifacts = _repo.GetArtifactsForItem(selected.Item.Id)
                .Select(WorkflowLedgerDisplayModelFactory.CreateArtifactDisplay)
                .ToList();
            ArtifactsListView.ItemsSource = artifacts;
            ArtifactsEmptyLabel.Text = artifacts.Count == 0 ? "No artifacts are attached to this item." : "";
            ArtifactsEmptyLabel.Visibility = artifacts.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        else
        {
            _selectedItemId = null;
            SelectedItemLabel.Text = "No item selected";
            SelectedItemSubtitleLabel.Text = "";
            SelectedItemContextLabel.Text = "";
            SelectedItemRawIdentityLabel.Text = "";
            DiagnosisStatusLabel.Text = "";
            DiagnosisOperationalLabel.Text = "";
            DiagnosisErrorLabel.Text = "";
            ExecutionRecoveryStatusLabel.Text = "";
            ExecutionRecoveryReasonLabel.Text = "";
            ExecutionRecoveryRecommendationLabel.Text = "";
            QueueLinkageLabel.Text = "";
            MetadataTextBox.Text = "";
            EventsListView.ItemsSource = null;
            ArtifactsListView.ItemsSource = null;
            EventsEmptyLabel.Text = "Select an item to inspect its event timeline.";
            EventsEmptyLabel.Visibility = System.Windows.Visibility.Visible;
            ArtifactsEmptyLabel.Text = "Select an item to inspect attached artifacts.";
            ArtifactsEmptyLabel.Visibility = System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Resets item filters without running a query, because there is no run to query.
    /// RefreshSelectedItem runs last: with ItemsSource null the list has no selection, so the item
    /// details are blanked too.
    /// </summary>
    private void ClearRunPanes()
    {
        Title = "Workflow Ledger Console";
        ConsoleContextLabel.Text = "Select a run";
        RunTitleLabel.Text = "No run selected";
        RunMetaLabel.Text = "";
        UpdateRunActionState(null);
        ClearItemFilters(updateItems: false);
        RunOverviewTilesItemsControl.ItemsSource = null;
        StageStateMatrixListView.ItemsSource = null;
        AttentionListView.ItemsSource = null;
        AttentionSummaryLabel.Text = "Select a run to inspect attention";
        ItemsListView.ItemsSource = null;
        ItemsSummaryLabel.Text = "";
        PreviousItemsPageButton.IsEnabled = false;
        NextItemsPageButton.IsEnabled = false;
        TransitionGraphCanvas.Children.Clear();
        TransitionGraphSummaryLabel.Text = "";
        TransitionGraphSchemaLabel.Text = "";
        RefreshSelectedItem();
    }

    /// <summary>
    /// Matching uses ordinal, case-sensitive string equality; when the run is not among the listed
    /// runs, the selection becomes null.
    /// </summary>
    private void SelectRunInList(string runId)
    {
        RunsListView.SelectedItem = RunsListView.Items
            .OfType<WorkflowLedgerRunDisplay>()
            .FirstOrDefault(display => display.Run.Id == runId);
    }

    /// <summary>
    /// Only rows on the loaded page can match; an item on another page leaves the list with no
    /// selection.
    /// </summary>
    private void SelectItemInList(string itemId)
    {
        ItemsListView.SelectedItem = ItemsListView.Items
            .OfType<WorkflowLedgerItemDisplay>()
            .FirstOrDefault(display => display.Item.Id == itemId);
    }

    /// <summary>
    /// The target run comes from the attention entry, or else from the item's own record. Switching
    /// runs clears the old run's filters so they cannot hide the target item, then reloads
    /// everything before the item is selected.
    /// </summary>
    private void NavigateToAttention(WorkflowLedgerAttentionItem attention)
    {
        if (_repo is null) return;
        var targetRunId = attention.RunId ?? (attention.ItemId is not null ? _repo.GetItemById(attention.ItemId)?.RunId : null);
        if (targetRunId is not null && targetRunId != _selectedRunId)
        {
            _selectedRunId = targetRunId;
            ClearItemFilters(updateItems: false);
            RefreshAll();
        }
        if (attention.ItemId is not null)
            NavigateToItem(attention.ItemId);
    }

    /// <summary>
    /// Unknown item ids do nothing. An item from another run switches to that run first. If the
    /// item is not on the first loaded page, SelectItemInList finds no row and the details then
    /// show no selection.
    /// </summary>
    private void NavigateToItem(string itemId)
    {
        if (_repo is null) return;
        var item = _repo.GetItemById(itemId);
        if (item is null) return;

        if (item.RunId is not null && item.RunId != _selectedRunId)
        {
            _selectedRunId = item.RunId;
            ClearItemFilters(updateItems: false);
            RefreshAll();
        }

        _selectedItemId = item.Id;
        SelectItemInList(item.Id);
        RefreshSelectedItem();
    }

    /// <summary>
    /// Ignored while RefreshAll is running and when the selection is null, e.g. after the list is
    /// rebound. A user's run choice drops the selected item, the result banner and all item
    /// filters, then refreshes only the run panes, leaving the run list as it is.
    /// </summary>
    private void RunsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || RunsListView.SelectedItem is not WorkflowLedgerRunDisplay selected) return;
        _selectedRunId = selected.Run.Id;
        _selectedItemId = null;
        ClearRecoveryResultBanner();
        ClearItemFilters(updateItems: false);
        RefreshSelectedRun();
    }

    /// <summary>
    /// Fires for every selection change, including those caused by rebinding the item list, so
    /// details and action buttons follow each change.
    /// </summary>
    private void ItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshSelectedItem();
        UpdateItemActionState();
    }

    private void AttentionListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AttentionListView.SelectedItem is WorkflowLedgerAttentionDisplay display)
            NavigateToAttention(display.Attention);
    }

    /// <summary>
    /// Double-clicking a matrix row filters the items to that exact stage and state and reloads
    /// from the first page; the search box and quick filters stay as they are.
    /// </summary>
    private void StageStateMatrixListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (StageStateMatrixListView.SelectedItem is not WorkflowLedgerStageStateDisplay display)
            return;

        _stageFilter = display.Stage;
        _stateFilter = display.State;
        ApplyItemFilters();
    }

    private void OnTransitionNodeClicked(WorkflowTransitionNode node)
    {
        _stageFilter = node.Stage;
        _stateFilter = node.State;
        ApplyItemFilters();
    }

    /// <summary>
    /// Clicking an edge opens the sample item recorded for that transition, if the edge has one.
    /// </summary>
    private void OnTransitionEdgeClicked(WorkflowTransitionEdge edge)
    {
        if (edge.SampleItemId is not null)
            NavigateToItem(edge.SampleItemId);
    }

    /// <summary>
    /// The run search is applied only when Enter is pressed, not on each keystroke.
    /// </summary>
    private void WorkflowFilterTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            RefreshRuns();
    }

    /// <summary>
    /// The null check keeps this handler from touching the run list before that control is
    /// connected.
    /// </summary>
    private void RunStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RunsListView is not null)
            RefreshRuns();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RefreshAll();

    /// <summary>
    /// Only deletes the saved file and marks the reset; the current window keeps its layout until
    /// it is reopened. A failure to delete is logged and the pending flag stays unset, so the
    /// layout is saved again on close.
    /// </summary>
    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(LayoutPath))
                File.Delete(LayoutPath);
            _layoutResetPending = true;
            MessageBox.Show(
                "Close and reopen the Workflow Ledger Console to restore the default layout.",
                "Workflow Ledger Console",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Logger?.Log("ERROR", $"Failed to reset Workflow Ledger Console layout: {ex.Message}");
        }
    }

    private void ClearStageStateFilter_Click(object sender, RoutedEventArgs e)
    {
        ClearItemFilters(updateItems: true);
    }

    /// <summary>
    /// Re-queries on every text change, starting again from the first page, unless the change comes
    /// from code that has set the suppression flag.
    /// </summary>
    private void ItemsSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_suppressItemFilterRefresh && ItemsListView is not null)
            ApplyItemFilters();
    }

    /// <summary>
    /// Escape clears a non-empty search box; Clear raises TextChanged, which reloads the items.
    /// Marking the key handled stops it from reaching other handlers.
    /// </summary>
    private void ItemsSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || string.IsNullOrEmpty(ItemsSearchTextBox.Text))
            return;

        ItemsSearchTextBox.Clear();
        e.Handled = true;
    }

    private void QuickItemFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!_suppressItemFilterRefresh && ItemsListView is not null)
            ApplyItemFilters();
    }

    /// <summary>
    /// Steps back one page but never below zero; for example, skip 100 with take 250 goes to 0, not
    /// -150.
    /// </summary>
    private void PreviousItemsPage_Click(object sender, RoutedEventArgs e)
    {
        var run = GetSelectedRun();
        if (run is null)
            return;

        _itemsSkip = Math.Max(0, _itemsSkip - _itemsTake);
        LoadItemsPage(run, resetPage: false);
    }

    /// <summary>
    /// No upper bound is checked here. The button is enabled only when the last page reported
    /// HasMore, and the repository's returned Skip is written back after the query.
    /// </summary>
    private void NextItemsPage_Click(object sender, RoutedEventArgs e)
    {
        var run = GetSelectedRun();
        if (run is null)
            return;

        _itemsSkip += _itemsTake;
        LoadItemsPage(run, resetPage: false);
    }

    /// <summary>
    /// A tag that is not a number leaves the page size unchanged. Either way the items reload from
    /// the first page once the list exists.
    /// </summary>
    private void ItemsPageSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemsPageSizeComboBox?.SelectedItem is ComboBoxItem { Tag: string tagText })
        {
            if (int.TryParse(tagText, out var take))
                _itemsTake = take;
        }

        if (ItemsListView is not null)
            ApplyItemFilters();
    }

    /// <summary>
    /// Pass false when the caller reloads the items itself, which avoids an extra query against the
    /// old run.
    /// </summary>
    private void ClearItemFilters(bool updateItems)
    {
        _stageFilter = null;
        _stateFilter = null;
        _itemsSkip = 0;
        _suppressItemFilterRefresh = true;
        try
        {
            if (ItemsSearchTextBox is not null)
                ItemsSearchTextBox.Text = "";
            SetQuickFilterChecks(false);
        }
        finally
        {
            _suppressItemFilterRefresh = false;
        }

        if (updateItems)
            ApplyItemFilters();
    }

    private void SetQuickFilterChecks(bool isChecked)
    {
        if (ProblemsFilterCheckBox is not null)
            ProblemsFilterCheckBox.IsChecked = isChecked;
        if (RetryReadyFilterCheckBox is not null)
            RetryReadyFilterCheckBox.IsChecked = isChecked;
        if (RunningFilterCheckBox is not null)
            RunningFilterCheckBox.IsChecked = isChecked;
        if (LeasedFilterCheckBox is not null)
            LeasedFilterCheckBox.IsChecked = isChecked;
        if (TerminalFilterCheckBox is not null)
            TerminalFilterCheckBox.IsChecked = isChecked;
    }

    /// <summary>
    /// Filter changes always restart at the first page; with no run, the list shows an empty set
    /// and the action buttons are recomputed for no selection.
    /// </summary>
    private void ApplyItemFilters()
    {
        var run = GetSelectedRun();
        if (run is not null)
            LoadItemsPage(run, resetPage: true);
        else
        {
            ItemsListView.ItemsSource = Array.Empty<WorkflowLedgerItemDisplay>();
            ItemsSummaryLabel.Text = "No run selected";
            UpdateItemActionState();
        }
    }

    /// <summary>
    /// Builds one page query from the stage and state filters, the search text, the five
    /// quick-filter flags and the paging fields. It then updates the list, the summary, the paging
    /// buttons and the selection.
    /// </summary>
    private void LoadItemsPage(WorkflowRun run, bool resetPage)
    {
        if (_repo is null)
            return;

        if (resetPage)
            _itemsSkip = 0;

        // Read before the query: assigning ItemsSource clears the selection, whose handler sets
        // _selectedItemId to null.
        var selectedItemId = _selectedItemId;
        var searchText = ItemsSearchTextBox?.Text;
        var quickFilters = GetQuickFilters();
        var page = _repo.QueryItemsPage(new WorkflowItemPageQuery
        {
            WorkflowName = run.WorkflowName,
            RunId = run.Id,
            Stage = _stageFilter,
            State = _stateFilter,
            SearchText = searchText,
            Problems = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Problems),
            RetryReady = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.RetryReady),
            Running = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Running),
            Leased = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Leased),
            Terminal = quickFilters.HasFlag(WorkflowLedgerItemQuickFilter.Terminal),
            Skip = _itemsSkip,
            Take = _itemsTake,
        });
        // The repository's skip and take are kept as returned, so later paging continues from the
        // values it actually used.
        _itemsSkip = page.Skip;
        _itemsTake = page.Take;

        var items = page.Items.Select(item => WorkflowLedgerDisplayModelFactory.CreateItemDisplay(item, _displayConfigProvider)).ToList();
        ItemsListView.ItemsSource = items;

        // Range shown as 1-based positions; for example, skip 250 with 40 rows and 290 filtered
        // gives 251 to 290, and an empty result shows first as 0.
        var firstDisplayed = page.FilteredCount == 0 ? 0 : page.Skip + 1;
        var lastDisplayed = page.Skip + items.Count;
        ItemsSummaryLabel.Text = WorkflowLedgerDisplayModelFactory.BuildPagedItemsSummary(
            firstDisplayed,
            lastDisplayed,
            page.FilteredCount,
            page.TotalCount,
            _stageFilter,
            _stateFilter,
            searchText,
            quickFilters);
        PreviousItemsPageButton.IsEnabled = page.Skip > 0;
        NextItemsPageButton.IsEnabled = page.HasMore;

        // The previously selected item is kept when it is on this page; otherwise the first row is
        // selected, and an empty page leaves nothing selected.
        WorkflowLedgerItemDisplay? selectedItem = null;
        if (!string.IsNullOrWhiteSpace(selectedItemId))
            selectedItem = items.FirstOrDefault(display => display.Item.Id == selectedItemId);
        selectedItem ??= items.FirstOrDefault();
        ItemsListView.SelectedItem = selectedItem;

        // Called directly because assigning SelectedItem may raise no SelectionChanged, for
        // example when the page is empty and the selection stays null.
        RefreshSelectedItem();
        UpdateItemActionState();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so only a definite true sets a flag; an unchecked or
    /// indeterminate box adds nothing.
    /// </summary>
    private WorkflowLedgerItemQuickFilter GetQuickFilters()
    {
        var filters = WorkflowLedgerItemQuickFilter.None;
        if (ProblemsFilterCheckBox?.IsChecked == true)
            filters |= WorkflowLedgerItemQuickFilter.Problems;
        if (RetryReadyFilterCheckBox?.IsChecked == true)
            filters |= WorkflowLedgerItemQuickFilter.RetryReady;
        if (RunningFilterCheckBox?.IsChecked == true)
            filters |= WorkflowLedgerItemQuickFilter.Running;
        if (LeasedFilterCheckBox?.IsChecked == true)
            filters |= WorkflowLedgerItemQuickFilter.Leased;
        if (TerminalFilterCheckBox?.IsChecked == true)
            filters |= WorkflowLedgerItemQuickFilter.Terminal;
        return filters;
    }

    /// <summary>
    /// Terminal runs are skipped even if the button was left enabled. After the user confirms, the
    /// run is finished and every pane reloads so the new status shows in the list and the header.
    /// </summary>
    private void FinishRun_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || GetSelectedRun() is not { } run || IsTerminalRun(run))
            return;

        if (MessageBox.Show(
                WorkflowLedgerMutationHelper.BuildFinishRunConfirmation(run),
                "Finish Workflow Run",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _repo.FinishRun(run.Id, null);
        Logger?.Log("INFO", $"Finished workflow run '{run.WorkflowName}/{run.Id}'");
        RefreshAll();
    }

    /// <summary>
    /// The dialog requires a reason, and a reason that normalizes to null also aborts without
    /// changing the run.
    /// </summary>
    private void FailRun_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || GetSelectedRun() is not { } run || IsTerminalRun(run))
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(
            "Fail Workflow Run",
            WorkflowLedgerMutationHelper.BuildFailRunPrompt(run),
            "Fail Run",
            requireReason: true)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        var reason = WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason);
        if (reason is null)
            return;

        _repo.FailRun(run.Id, reason, null);
        Logger?.Log("INFO", $"Failed workflow run '{run.WorkflowName}/{run.Id}'");
        RefreshAll();
    }

    /// <summary>
    /// Unlike failing a run, cancelling accepts no reason; a null normalized reason is passed on as
    /// is.
    /// </summary>
    private void CancelRun_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || GetSelectedRun() is not { } run || IsTerminalRun(run))
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(
            "Cancel Workflow Run",
            WorkflowLedgerMutationHelper.BuildCancelRunPrompt(run),
            "Cancel Run",
            false)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        var reason = WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason);
        _repo.CancelRun(run.Id, reason, null);
        Logger?.Log("INFO", $"Cancelled workflow run '{run.WorkflowName}/{run.Id}'");
        RefreshAll();
    }

    /// <summary>
    /// A requeue preview decides whether a ledger-only retry is allowed. When it is not, nothing
    /// changes, a warning banner lists every selected item and a warning is logged. Otherwise the
    /// user confirms, with a single-item or bulk message, and the items get a retry time of now.
    /// </summary>
    private void MarkRetryReadyItems_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null)
            return;

        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems.Count == 0)
            return;

        var preview = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(
            _repo,
            _queueRepository,
            selectedItems);
        if (!WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(preview))
        {
            var blockedItemIds = selectedItems.Select(static item => item.Id).ToList();
            ShowRecoveryResultBanner(
                "Cannot mark retry-ready safely",
                WorkflowLedgerQueueRecoveryHelper.BuildUnsafeMarkRetryReadyDetail(preview),
                RecoveryResultSeverity.Warning,
                blockedItemIds);
            Logger?.Log("WARN", "Blocked Mark Retry Ready because selected workflow item(s) are queue-backed and would become orphaned without queue work.");
            return;
        }

        if (MessageBox.Show(
                selectedItems.Count == 1
                    ? WorkflowLedgerMutationHelper.BuildMarkRetryReadyConfirmation(selectedItems[0])
                    : WorkflowLedgerMutationHelper.BuildBulkMarkRetryReadyConfirmation(selectedItems),
                "Mark Workflow Items Retry Ready",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _repo.BulkRetryItems(new WorkflowBulkMutationRequest
        {
            ItemIds = selectedItems.Select(item => item.Id).ToList(),
            NextRetryAt = DateTime.UtcNow,
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult("Marked workflow item(s) retry-ready", result));
        CompleteBulkMutation("Marked retry-ready", "marked retry-ready", result, successNote: "Mark Retry Ready only changes ledger state; it does not create queue work.");
    }

    /// <summary>
    /// When no selected item can be requeued, a warning banner explains why and nothing changes; a
    /// single item gets its own reason and advice. Otherwise the helper requeues the eligible items
    /// and marks them retry-ready. The result is logged as WARN when any item failed, lacked
    /// metadata, had no queue or had its transition rejected, and as INFO otherwise.
    /// </summary>
    private void RequeueItems_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null)
            return;

        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems.Count == 0)
            return;

        var preview = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(
            _repo,
            _queueRepository,
            selectedItems);
        if (!preview.CanRequeueAny)
        {
            var summary = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreviewSummary(preview);
            var detail = preview.Items.Count == 1
                ? $"{preview.Items[0].ReasonText} {preview.Items[0].RecommendedActionText}"
                : "No selected item has enough recorded queue metadata and queue access to create executable work.";
            ShowRecoveryResultBanner(
                "No items can be requeued",
                $"{summary} {detail}",
                RecoveryResultSeverity.Warning,
                selectedItems.Select(static item => item.Id).ToList());
            Logger?.Log("WARN", summary);
            return;
        }

        // A confirmation is needed only for several items or any problem count; for example, one
        // item with every problem count at 0 is requeued without a dialog.
        if (selectedItems.Count > 1 || preview.AlreadyQueued > 0 || preview.MissingMetadata > 0 || preview.QueueUnavailable > 0 || preview.TransitionRejected > 0)
        {
            if (MessageBox.Show(
                    WorkflowLedgerQueueRecoveryHelper.BuildRequeueConfirmation(preview),
                    "Requeue and Retry Workflow Items",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var result = WorkflowLedgerQueueRecoveryHelper.RequeueAndMarkRetryReady(
            _repo,
            _queueRepository,
            selectedItems);
        Logger?.Log(
            result.Failed > 0 || result.MissingMetadata > 0 || result.QueueUnavailable > 0 || result.TransitionRejected > 0 ? "WARN" : "INFO",
            WorkflowLedgerQueueRecoveryHelper.FormatRequeueResult(result));

        // Items that were not requeued come first for the new selection and the banner's affected
        // list, so problems are shown first; when all succeeded, the first returned item is
        // selected.
        var resultItemIds = result.Items
            .Where(static item => item.Status != WorkflowLedgerRequeueStatus.Requeued)
            .Select(static item => item.ItemId)
            .ToList();
        var firstRequeuedItem = result.Items
            .FirstOrDefault(static result => result.Item is not null)?.Item;
        _selectedItemId = resultItemIds.FirstOrDefault() ?? firstRequeuedItem?.Id ?? _selectedItemId;
        // The run is reloaded before the banner so that the banner's item-selector check sees the
        // new list and selection.
        RefreshSelectedRun();
        ShowRecoveryResultBanner(
            BuildRecoveryResultTitle(result),
			WorkflowLedgerQueueRecoveryHelper.FormatRequeueResultForOperator(result),
			result.Failed > 0 || result.MissingMetadata > 0 || result.QueueUnavailable > 0 || result.TransitionRejected > 0
				? RecoveryResultSeverity.Warning
				: RecoveryResultSeverity.Success,
            resultItemIds);
    }

    /// <summary>
    /// No reason is passed, so CancelSelectedItems asks for its own confirmation.
    /// </summary>
    private void CancelItems_Click(object sender, RoutedEventArgs e) => CancelSelectedItems(reason: null);
    /// <summary>
    /// The dialog serves as the confirmation. If the normalized reason is null, CancelSelectedItems
    /// falls back to asking again with its own confirmation box.
    /// </summary>
    private void CancelItemsWithReason_Click(object sender, RoutedEventArgs e)
    {
        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems is not { Count: > 0 })
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(
            "Cancel Workflow Items",
            WorkflowLedgerMutationHelper.BuildBulkCancelPrompt(selectedItems),
            "Cancel Items",
            false)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
            CancelSelectedItems(WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason));
    }
    /// <summary>
    /// Uses a fixed reason and asks for confirmation before dead-lettering.
    /// </summary>
    private void DeadLetterItems_Click(object sender, RoutedEventArgs e) => DeadLetterSelectedItems("manual dead-letter from Workflow Ledger Console", confirmOnly: true);
    /// <summary>
    /// A reason is required; confirmOnly is false because the dialog already confirmed, and a
    /// reason that normalizes to null cancels the action.
    /// </summary>
    private void DeadLetterItemsWithReason_Click(object sender, RoutedEventArgs e)
    {
        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems is not { Count: > 0 })
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(
            "Dead Letter Workflow Items",
            WorkflowLedgerMutationHelper.BuildBulkDeadLetterPrompt(selectedItems),
            "Dead Letter Items",
            requireReason: true)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true)
        {
            var reason = WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason);
            if (reason is not null)
                DeadLetterSelectedItems(reason, confirmOnly: false);
        }
    }

    /// <summary>
    /// Recovery takes precedence when an entry allows both; both paths mark the item retry-ready
    /// and differ only in dialog title. An entry allowing neither does nothing.
    /// </summary>
    private void PrimaryAttentionAction_Click(object sender, RoutedEventArgs e)
    {
        if (GetAttentionFromSender(sender) is not { } display)
            return;

        if (display.CanRecover)
            MarkAttentionItemRetryReady(display, "Recover Workflow Item", "Marked workflow item retry-ready");
        else if (display.CanRetry)
            MarkAttentionItemRetryReady(display, "Mark Workflow Item Retry Ready", "Marked workflow item retry-ready");
    }

    private void OpenAttention_Click(object sender, RoutedEventArgs e)
    {
        if (GetAttentionFromSender(sender) is { } display)
            NavigateToAttention(display.Attention);
    }

    /// <summary>
    /// Acts on the one item behind the attention entry. Entries without an item id, or whose item
    /// no longer exists, do nothing.
    /// </summary>
    private void CancelAttention_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || GetAttentionFromSender(sender)?.Attention.ItemId is not { } itemId)
            return;

        var item = _repo.GetItemById(itemId);
        if (item is null)
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(
            "Cancel Workflow Item",
            $"Cancel workflow item '{item.WorkflowName}/{item.ItemKey}'?\n\nOptional reason:",
            "Cancel Item",
            false)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        var reason = WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason);
        var result = _repo.BulkCancelItems(new WorkflowBulkMutationRequest
        {
            ItemIds = new[] { item.Id },
            Reason = reason,
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult("Cancelled workflow item", result));
        CompleteBulkMutation("Cancelled", "cancelled", result);
    }

    /// <summary>
    /// Same single-item flow as cancel, but the dialog is built from the item and a null normalized
    /// reason aborts.
    /// </summary>
    private void DeadLetterAttention_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null || GetAttentionFromSender(sender)?.Attention.ItemId is not { } itemId)
            return;

        var item = _repo.GetItemById(itemId);
        if (item is null)
            return;

        var dialog = new WorkflowLedgerDeadLetterDialog(item) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;

        var reason = WorkflowLedgerMutationHelper.NormalizeDeadLetterReason(dialog.Reason);
        if (reason is null)
            return;

        var result = _repo.BulkDeadLetterItems(new WorkflowBulkMutationRequest
        {
            ItemIds = new[] { item.Id },
            Reason = reason,
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult("Dead-lettered workflow item", result));
        CompleteBulkMutation("Dead-lettered", "dead-lettered", result);
    }

    /// <summary>
    /// Applies the same queue safety check as the bulk action to one item, so a queue-backed item
    /// is not left retry-ready without queue work to pick it up.
    /// </summary>
    private void MarkAttentionItemRetryReady(WorkflowLedgerAttentionDisplay display, string title, string logPrefix)
    {
        if (_repo is null || display.Attention.ItemId is not { } itemId)
            return;

        var item = _repo.GetItemById(itemId);
        if (item is null)
            return;

        var preview = WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(
            _repo,
            _queueRepository,
            new[] { item });
        if (!WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(preview))
        {
            ShowRecoveryResultBanner(
                "Cannot mark retry-ready safely",
                WorkflowLedgerQueueRecoveryHelper.BuildUnsafeMarkRetryReadyDetail(preview),
                RecoveryResultSeverity.Warning,
                new[] { item.Id });
            Logger?.Log("WARN", "Blocked attention Mark Retry Ready because the workflow item is queue-backed and would become orphaned without queue work.");
            return;
        }

        if (MessageBox.Show(
                WorkflowLedgerMutationHelper.BuildMarkRetryReadyConfirmation(item),
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _repo.BulkRetryItems(new WorkflowBulkMutationRequest
        {
            ItemIds = new[] { item.Id },
            NextRetryAt = DateTime.UtcNow,
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult(logPrefix, result));
        CompleteBulkMutation("Marked retry-ready", "marked retry-ready", result, successNote: "Mark Retry Ready only changes ledger state; it does not create queue work.");
    }

    /// <summary>
    /// Used by buttons inside attention rows: an element's Tag wins over its DataContext, and
    /// anything else yields null.
    /// </summary>
    private static WorkflowLedgerAttentionDisplay? GetAttentionFromSender(object sender)
    {
        return sender is FrameworkElement { Tag: WorkflowLedgerAttentionDisplay tagged }
            ? tagged
            : sender is FrameworkElement { DataContext: WorkflowLedgerAttentionDisplay dataContext }
                ? dataContext
                : null;
    }

    /// <summary>
    /// The list's selected row wins over the clicked element, so copy commands act on the
    /// highlighted entry.
    /// </summary>
    private WorkflowLedgerAttentionDisplay? GetSelectedAttentionFromSender(object sender)
    {
        return AttentionListView.SelectedItem as WorkflowLedgerAttentionDisplay
            ?? GetAttentionFromSender(sender);
    }

    /// <summary>
    /// Blank or missing values are not copied, leaving the clipboard unchanged.
    /// </summary>
    private void CopyAttentionItemKey_Click(object sender, RoutedEventArgs e)
    {
        var attention = GetSelectedAttentionFromSender(sender)?.Attention;
        if (!string.IsNullOrWhiteSpace(attention?.ItemKey))
            Clipboard.SetText(attention.ItemKey);
    }

    private void CopyAttentionItemId_Click(object sender, RoutedEventArgs e)
    {
        var attention = GetSelectedAttentionFromSender(sender)?.Attention;
        if (!string.IsNullOrWhiteSpace(attention?.ItemId))
            Clipboard.SetText(attention.ItemId);
    }

    private void CopyAttentionRunId_Click(object sender, RoutedEventArgs e)
    {
        var attention = GetSelectedAttentionFromSender(sender)?.Attention;
        if (!string.IsNullOrWhiteSpace(attention?.RunId))
            Clipboard.SetText(attention.RunId);
    }

    private void CopyRunId_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedRun() is { } run)
            Clipboard.SetText(run.Id);
    }

    /// <summary>
    /// Copies the run metadata after FormatJson has formatted it.
    /// </summary>
    private void CopyRunMetadata_Click(object sender, RoutedEventArgs e)
    {
        if (GetSelectedRun() is { } run)
            Clipboard.SetText(WorkflowLedgerDisplayModelFactory.FormatJson(run.MetadataJson));
    }

    private void CopyItemId_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsListView.SelectedItem is WorkflowLedgerItemDisplay selected)
            Clipboard.SetText(selected.Item.Id);
    }

    private void CopyItemKey_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsListView.SelectedItem is WorkflowLedgerItemDisplay selected)
            Clipboard.SetText(selected.Item.ItemKey);
    }

    /// <summary>
    /// After a reset the layout is not saved, so the next window opens with the XAML default.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_layoutResetPending)
            return;
        SaveLayout();
    }

    /// <summary>
    /// The content of each pane is collected by ContentId before deserializing, because
    /// deserializing replaces the layout model. The callback then reattaches that content and makes
    /// the pane non-closable. Saved panes whose id matches no current content are dropped. Any
    /// failure is logged and the window carries on.
    /// </summary>
    private void LoadLayout()
    {
        if (!File.Exists(LayoutPath))
            return;

        try
        {
            var contentById = LedgerDockingManager.Layout.Descendents()
                .OfType<LayoutAnchorable>()
                .Where(anchorable => !string.IsNullOrWhiteSpace(anchorable.ContentId) && anchorable.Content is not null)
                .ToDictionary(anchorable => anchorable.ContentId!, anchorable => anchorable.Content!);

            var serializer = new XmlLayoutSerializer(LedgerDockingManager);
            serializer.LayoutSerializationCallback += (_, args) =>
            {
                if (contentById.TryGetValue(args.Model.ContentId!, out var content))
                {
                    args.Content = content;
                    args.Model.CanClose = false;
                    return;
                }

                args.Cancel = true;
            };
            serializer.Deserialize(LayoutPath);
        }
        catch (Exception ex)
        {
            Logger?.Log("WARN", $"Failed to load Workflow Ledger Console layout: {ex.Message}");
        }
    }

    /// <summary>
    /// The folder is created first because the first save may come before it exists; failures are
    /// logged, not raised, so closing still proceeds.
    /// </summary>
    private void SaveLayout()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            var serializer = new XmlLayoutSerializer(LedgerDockingManager);
            serializer.Serialize(LayoutPath);
        }
        catch (Exception ex)
        {
            Logger?.Log("WARN", $"Failed to save Workflow Ledger Console layout: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared by both cancel commands. The confirmation box appears only when no reason is given,
    /// because a supplied reason means a dialog already confirmed the action.
    /// </summary>
    private void CancelSelectedItems(string? reason)
    {
        if (_repo is null)
            return;

        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems.Count == 0)
            return;

        if (reason is null && MessageBox.Show(
                WorkflowLedgerMutationHelper.BuildBulkCancelConfirmation(selectedItems),
                "Cancel Workflow Items",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _repo.BulkCancelItems(new WorkflowBulkMutationRequest
        {
            ItemIds = selectedItems.Select(item => item.Id).ToList(),
            Reason = reason
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult("Cancelled workflow item(s)", result));
        CompleteBulkMutation("Cancelled", "cancelled", result);
    }

    /// <summary>
    /// confirmOnly controls whether a confirmation box appears; the reason-dialog path passes false
    /// because its dialog already confirmed.
    /// </summary>
    private void DeadLetterSelectedItems(string? reason, bool confirmOnly)
    {
        if (_repo is null)
            return;

        var selectedItems = GetSelectedWorkflowItems();
        if (selectedItems.Count == 0)
            return;

        if (confirmOnly && MessageBox.Show(
                WorkflowLedgerMutationHelper.BuildBulkDeadLetterConfirmation(selectedItems, reason),
                "Dead Letter Workflow Items",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var result = _repo.BulkDeadLetterItems(new WorkflowBulkMutationRequest
        {
            ItemIds = selectedItems.Select(item => item.Id).ToList(),
            Reason = reason
        });
        Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatBulkResult("Dead-lettered workflow item(s)", result));
        CompleteBulkMutation("Dead-lettered", "dead-lettered", result);
    }

    /// <summary>
    /// Passes the list's multi-selection to the helper, which returns the workflow items to act on.
    /// </summary>
    private IReadOnlyList<WorkflowItem> GetSelectedWorkflowItems()
    {
        return WorkflowLedgerMutationHelper.GetSelectedItems(
            ItemsListView.SelectedItems.Cast<object?>());
    }

    /// <summary>
    /// Prefers the list row; otherwise reads the run by _selectedRunId, which covers a run outside
    /// the current list filter or a list whose selection was cleared by rebinding.
    /// </summary>
    private WorkflowRun? GetSelectedRun()
    {
        if (RunsListView.SelectedItem is WorkflowLedgerRunDisplay display)
            return display.Run;

        return _repo is not null && _selectedRunId is not null
            ? _repo.GetRun(_selectedRunId)
            : null;
    }

    /// <summary>
    /// Finish, fail and cancel need a run that is not terminal, while the copy commands only need a
    /// run, so terminal runs can still be copied.
    /// </summary>
    private void UpdateRunActionState(WorkflowRun? run)
    {
        var hasRun = run is not null;
        var mutable = run is not null && !IsTerminalRun(run);

        FinishRunButton.IsEnabled = mutable;
        FailRunButton.IsEnabled = mutable;
        CancelRunButton.IsEnabled = mutable;
        CopyRunIdButton.IsEnabled = hasRun;
        CopyRunMetadataButton.IsEnabled = hasRun;

        FinishRunMenuItem.IsEnabled = mutable;
        FailRunMenuItem.IsEnabled = mutable;
        CancelRunMenuItem.IsEnabled = mutable;
        CopyRunIdMenuItem.IsEnabled = hasRun;
        CopyRunMetadataMenuItem.IsEnabled = hasRun;
    }

    /// <summary>
    /// Builds a requeue preview for the current selection on every call, which means repository and
    /// queue lookups per selection change; with no selection or repository, an empty preview is
    /// used. Cancel and dead-letter are enabled when at least one selected item is not in a
    /// terminal state.
    /// </summary>
    private void UpdateItemActionState()
    {
        var selectedCount = ItemsListView.SelectedItems.Count;
        var hasSelection = selectedCount > 0;
        var selectedItems = hasSelection
            ? GetSelectedWorkflowItems()
            : Array.Empty<WorkflowItem>();
        var requeuePreview = _repo is not null && selectedItems.Count > 0
            ? WorkflowLedgerQueueRecoveryHelper.BuildRequeuePreview(_repo, _queueRepository, selectedItems)
            : new WorkflowLedgerRequeuePreview(Array.Empty<WorkflowLedgerRequeueEligibility>());
        var requeueEligible = requeuePreview.CanRequeueAny;
        var markRetryReadyEligible = WorkflowLedgerQueueRecoveryHelper.CanMarkLedgerOnlyRetryReady(requeuePreview);
        var mutable = selectedItems.Any(static item => !IsTerminalItemState(item.State));
        RequeueItemsButton.IsEnabled = requeueEligible;
        DetailsRequeueItemsButton.IsEnabled = requeueEligible;
        RequeueItemsContextMenuItem.IsEnabled = requeueEligible;
		var requeueToolTip = WorkflowLedgerQueueRecoveryHelper.BuildRequeueActionToolTip(requeuePreview);
		RequeueItemsButton.ToolTip = requeueToolTip;
		DetailsRequeueItemsButton.ToolTip = requeueToolTip;
		RequeueItemsContextMenuItem.ToolTip = requeueToolTip;
		var markRetryReadyToolTip = WorkflowLedgerQueueRecoveryHelper.BuildMarkRetryReadyActionToolTip(requeuePreview);
        MarkRetryReadyItemsButton.IsEnabled = markRetryReadyEligible;
        MarkRetryReadyItemsContextMenuItem.IsEnabled = markRetryReadyEligible;
        DetailsMarkRetryReadyItemsButton.IsEnabled = markRetryReadyEligible;
        MarkRetryReadyItemsButton.ToolTip = markRetryReadyToolTip;
        MarkRetryReadyItemsContextMenuItem.ToolTip = markRetryReadyToolTip;
        DetailsMarkRetryReadyItemsButton.ToolTip = markRetryReadyToolTip;
        CancelItemsButton.IsEnabled = mutable;
        CancelItemsWithReasonButton.IsEnabled = mutable;
        DeadLetterItemsButton.IsEnabled = mutable;
        DeadLetterItemsWithReasonButton.IsEnabled = mutable;

        // One or no selection shows "Selected", while four show "Selected (4)".
        var selectedHeader = selectedCount <= 1 ? "Selected" : $"Selected ({selectedCount})";
        // An eligible selection of 3 shows "Requeue and Retry (3)". A selection that cannot be
        // requeued shows "Cannot Requeue". No selection shows the plain label.
        RequeueItemsButton.Content = requeueEligible
            ? selectedCount <= 1 ? "Requeue and Retry" : $"Requeue and Retry ({selectedCount})"
            : hasSelection ? "Cannot Requeue" : selectedCount <= 1 ? "Requeue and Retry" : $"Requeue and Retry ({selectedCount})";
        DetailsRequeueItemsButton.Content = requeueEligible
            ? selectedCount <= 1 ? "Requeue and Retry Selected" : $"Requeue and Retry Selected ({selectedCount})"
            : hasSelection ? "Cannot Requeue Selected" : selectedCount <= 1 ? "Requeue and Retry Selected" : $"Requeue and Retry Selected ({selectedCount})";
        RequeueItemsContextMenuItem.Header = requeueEligible
            ? selectedCount <= 1 ? "Requeue and Retry Selected" : $"Requeue and Retry Selected ({selectedCount})"
            : hasSelection ? "Cannot Requeue Selected" : selectedCount <= 1 ? "Requeue and Retry Selected" : $"Requeue and Retry Selected ({selectedCount})";
        // The toolbar header always keeps the action wording, while the context and details
        // headers switch to "Cannot Mark Retry Ready" when not allowed.
        MarkRetryReadyItemsButton.Header = $"Mark {selectedHeader} Retry Ready";
        MarkRetryReadyItemsContextMenuItem.Header = markRetryReadyEligible ? $"Mark {selectedHeader} Retry Ready" : "Cannot Mark Retry Ready";
        DetailsMarkRetryReadyItemsButton.Header = markRetryReadyEligible ? $"Mark {selectedHeader} Retry Ready" : "Cannot Mark Retry Ready";
        CancelItemsButton.Header = $"Cancel {selectedHeader}";
        CancelItemsWithReasonButton.Header = $"Cancel {selectedHeader} with Reason...";
        DeadLetterItemsButton.Header = $"Dead Letter {selectedHeader}";
        DeadLetterItemsWithReasonButton.Header = $"Dead Letter {selectedHeader} with Reason...";
    }

    /// <summary>
    /// Brushes are named by severity plus suffix; for example, Warning with "Bg" looks up
    /// "AccentOrangeBg". The affected ids are stored without blanks and without duplicates ignoring
    /// case. The select button is shown only when the helper, given the current selection and
    /// visible rows, says it is useful.
    /// </summary>
    private void ShowRecoveryResultBanner(
        string title,
        string detail,
        RecoveryResultSeverity severity,
        IReadOnlyList<string>? affectedItemIds = null)
    {
        RecoveryResultTitleLabel.Text = title;
        RecoveryResultDetailLabel.Text = detail;
        RecoveryResultBanner.Background = GetSeverityResource(severity, "Bg");
        RecoveryResultBanner.BorderBrush = GetSeverityResource(severity, "Border");
        RecoveryResultTitleLabel.Foreground = GetSeverityResource(severity, "Text");
        _recoveryResultItemIds = affectedItemIds is null
            ? Array.Empty<string>()
            : affectedItemIds
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        SelectRecoveryResultItemsButton.Visibility = ShouldShowSelectAffectedItems(_recoveryResultItemIds)
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecoveryResultBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The helper builds the banner text and the affected ids. The first affected id, or else the
    /// first returned item, becomes the selection to restore. The run is reloaded before the banner
    /// so the selector check sees the reloaded list.
    /// </summary>
    private void CompleteBulkMutation(
        string completedVerb,
        string passiveVerb,
        WorkflowBulkMutationResult result,
        string? successNote = null,
        string? failureHint = null)
    {
        var feedback = WorkflowLedgerMutationHelper.BuildBulkActionFeedback(
            completedVerb,
            passiveVerb,
            result,
            successNote,
            failureHint);
        _selectedItemId = feedback.AffectedItemIds.FirstOrDefault()
            ?? result.Items.FirstOrDefault()?.Id
            ?? _selectedItemId;
        RefreshSelectedRun();
        ShowRecoveryResultBanner(
            feedback.Title,
            feedback.Detail,
            feedback.HasFailures ? RecoveryResultSeverity.Warning : RecoveryResultSeverity.Success,
            feedback.AffectedItemIds);
    }

    /// <summary>
    /// Hides the banner and forgets its ids, so the select button cannot act on a stale result.
    /// </summary>
    private void ClearRecoveryResultBanner()
    {
        RecoveryResultBanner.Visibility = Visibility.Collapsed;
        RecoveryResultTitleLabel.Text = "";
        RecoveryResultDetailLabel.Text = "";
        _recoveryResultItemIds = Array.Empty<string>();
        SelectRecoveryResultItemsButton.Visibility = Visibility.Collapsed;
    }

    private void DismissRecoveryResult_Click(object sender, RoutedEventArgs e)
    {
        ClearRecoveryResultBanner();
    }

    private void SelectRecoveryResultItems_Click(object sender, RoutedEventArgs e)
    {
        if (_recoveryResultItemIds.Count == 0)
            return;

        SelectItemsInList(_recoveryResultItemIds);
    }

    /// <summary>
    /// Only rows on the loaded page can be selected, with ids matched ignoring case. The first
    /// match is scrolled into view and shown in the details. When nothing matches, the cleared
    /// selection stays empty.
    /// </summary>
    private void SelectItemsInList(IReadOnlyCollection<string> itemIds)
    {
        if (itemIds.Count == 0)
            return;

        var idSet = itemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        ItemsListView.SelectedItems.Clear();

        WorkflowLedgerItemDisplay? firstVisibleMatch = null;
        foreach (var display in ItemsListView.Items.OfType<WorkflowLedgerItemDisplay>())
        {
            if (!idSet.Contains(display.Item.Id))
                continue;

            ItemsListView.SelectedItems.Add(display);
            firstVisibleMatch ??= display;
        }

        if (firstVisibleMatch is null)
            return;

        ItemsListView.ScrollIntoView(firstVisibleMatch);
        _selectedItemId = firstVisibleMatch.Item.Id;
        RefreshSelectedItem();
        UpdateItemActionState();
    }

    /// <summary>
    /// The helper receives the affected ids along with the selected and visible item ids, and
    /// decides whether offering selection adds anything.
    /// </summary>
    private bool ShouldShowSelectAffectedItems(IReadOnlyList<string> itemIds)
    {
        var selectedIds = ItemsListView.SelectedItems
            .OfType<WorkflowLedgerItemDisplay>()
            .Select(display => display.Item.Id)
            .ToList();
        var visibleIds = ItemsListView.Items
            .OfType<WorkflowLedgerItemDisplay>()
            .Select(display => display.Item.Id)
            .ToList();

        return WorkflowLedgerMutationHelper.ShouldShowAffectedItemSelector(
            itemIds,
            selectedIds,
            visibleIds);
    }

    /// <summary>
    /// Ready, already queued, missing metadata and queue unavailable get green, blue, orange and
    /// red text; any other status uses the primary text brush.
    /// </summary>
    private Brush GetRecoveryStatusBrush(WorkflowLedgerRequeueEligibilityStatus status)
    {
        return status switch
        {
            WorkflowLedgerRequeueEligibilityStatus.Ready => (Brush)FindResource("AccentGreenText"),
            WorkflowLedgerRequeueEligibilityStatus.AlreadyQueued => (Brush)FindResource("AccentBlueText"),
            WorkflowLedgerRequeueEligibilityStatus.MissingMetadata => (Brush)FindResource("AccentOrangeText"),
            WorkflowLedgerRequeueEligibilityStatus.QueueUnavailable => (Brush)FindResource("AccentRedText"),
            _ => (Brush)FindResource("TextPrimary"),
        };
    }

    /// <summary>
    /// Success, warning and error map to green, orange and red; any other value maps to blue.
    /// </summary>
    private Brush GetSeverityResource(RecoveryResultSeverity severity, string suffix)
    {
        var severityName = severity switch
        {
            RecoveryResultSeverity.Success => "AccentGreen",
            RecoveryResultSeverity.Warning => "AccentOrange",
            RecoveryResultSeverity.Error => "AccentRed",
            _ => "AccentBlue"
        };
        return (Brush)FindResource($"{severityName}{suffix}");
    }

    /// <summary>
    /// For example, 2 requeued and 1 failed gives "Requeue partially complete", and 0 requeued
    /// gives "No items were requeued" whatever else happened.
    /// </summary>
    private static string BuildRecoveryResultTitle(WorkflowLedgerRequeueBatchResult batch)
    {
        if (batch.Requeued > 0 && batch.MissingMetadata + batch.QueueUnavailable + batch.TransitionRejected + batch.Failed == 0)
            return "Requeue complete";
        if (batch.Requeued > 0)
            return "Requeue partially complete";
        return "No items were requeued";
    }

    /// <summary>
    /// Comparison is exact and case-sensitive, so a status such as "Completed" does not count as
    /// terminal.
    /// </summary>
    private static bool IsTerminalRun(WorkflowRun run) =>
        run.Status is "completed" or "failed" or "cancelled";

    /// <summary>
    /// Used to enable cancel and dead-letter: items in these exact states cannot be cancelled or
    /// dead-lettered.
    /// </summary>
    private static bool IsTerminalItemState(string state) =>
        state is "completed" or "cancelled" or "dead" or "skipped";

    private static string ShortId(string id) => id.Length > 12 ? id[..12] : id;

    /// <summary>
    /// Picks the brush family that GetSeverityResource uses for the result banner.
    /// </summary>
    private enum RecoveryResultSeverity
    {
        Success,
        Warning,
        Error
    }
}

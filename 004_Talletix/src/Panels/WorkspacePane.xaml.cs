/*
 * Shows an open workspace and lets the user manage its workflow folders, browse its files and see
 * a flow graph of the active workflow. The host injects services through the Set* methods and the
 * Show* delegates. It feeds state in through DisplayWorkspace, SetActiveWorkflow and
 * SetViewConfigs, and listens to the events this pane raises after each change on disk.
 * RefreshTree rebuilds the list and tree and then calls RefreshFlow, which redraws the graph and
 * counters from whichever services are set so far. All views stay empty until DisplayWorkspace
 * supplies a workspace, and ClearWorkspaceDisplay returns the pane to that state.
 */
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Talletix.Data;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels;

/// <summary>
/// OldName is read from the workflow before its folder is moved; NewName is the validated text from
/// the name box.
/// </summary>
public sealed record WorkflowRenamedEventArgs(string OldName, string NewName);

/// <summary>
/// IsEnabled is the state after the toggle, the negation of what the workflow reported before it.
/// </summary>
public sealed record WorkflowToggledEventArgs(string Name, bool IsEnabled);

/// <summary>
/// The open workspace: opening and closing it (through the runtime controller, whose events the
/// window follows), its workflows (create, rename, enable/disable, delete, import), its files
/// (double-click opens one) and the active workflow's flow graph with links to the workers, queues
/// and queue views.
/// </summary>
public partial class WorkspacePane : UserControl
{
    /// <summary>
    /// OpenWorkspace and CloseWorkspace only start this controller's tasks; _workspace itself
    /// changes only in DisplayWorkspace and ClearWorkspaceDisplay.
    /// </summary>
    private readonly IWorkspaceRuntimeController _runtime;
    /// <summary>
    /// One renderer lives as long as the pane, and its click events are wired once in the
    /// constructor.
    /// </summary>
    private readonly WorkflowFlowRenderer _renderer = new();
    /// <summary>
    /// These services stay null until their setters run; the counters in RefreshFlow show 0 for a
    /// missing one.
    /// </summary>
    private RecentWorkspacesRepository? _recentWorkspaces;
    private ScriptEventDispatcher? _eventDispatcher;
    private QueueWorkerService? _workerService;
    private StrategyRegistry? _strategyRegistry;
    private WorkspaceServiceManager? _workspaceServices;
    private WorkspaceToolRegistry? _toolRegistry;
    /// <summary>
    /// Kept so that a later SetOperationalEvents call can drop the previous subscription.
    /// </summary>
    private IDisposable? _operationalSubscription;
    private Workspace? _workspace;
    private WorkflowDefinition? _activeWorkflow;
    /// <summary>
    /// Kept apart from _activeWorkflow.Path because the caller may pass another path; it is null
    /// whenever no workflow is active.
    /// </summary>
    private string? _activeWorkflowPath;
    /// <summary>
    /// Replaced as a whole and never edited in place; the keys are the view names that the view
    /// buttons pass on.
    /// </summary>
    private Dictionary<string, QueueViewConfig> _viewConfigs = new();

    public event EventHandler<string>? FileOpened;
    public event EventHandler? NewScratchpadRequested;
    public event EventHandler? TreeRefreshed;
    public event EventHandler<string>? WorkflowCreated;
    public event EventHandler<string>? WorkflowDeleted;
    public event EventHandler<WorkflowRenamedEventArgs>? WorkflowRenamed;
    public event EventHandler<WorkflowToggledEventArgs>? WorkflowToggled;
    public event EventHandler<string>? WorkflowImported;
    public event EventHandler<WorkflowFlowLedgerNavigationRequest>? WorkflowLedgerEvidenceRequested;

    /// <summary>
    /// Set by the host; each is called with ?. so an unset one makes its button do nothing.
    /// </summary>
    public Action? ShowWorkersPane { get; set; }
    public Action? ShowQueuePane { get; set; }
    public Action<string>? ShowQueueProcessorWithView { get; set; }

    public WorkspacePane(IWorkspaceRuntimeController runtime)
    {
        InitializeComponent();
        _runtime = runtime;
        // A node without a path raises no FileOpened.
        _renderer.NodeClicked += (_, path) => { if (!string.IsNullOrEmpty(path)) FileOpened?.Invoke(this, path); };
        _renderer.LedgerEvidenceClicked += (_, request) => WorkflowLedgerEvidenceRequested?.Invoke(this, request);
    }

    public void SetRecentWorkspacesRepository(RecentWorkspacesRepository repository)
    {
        _recentWorkspaces = repository;
        LoadRecent();
    }

    /// <summary>
    /// These setters only store the service; nothing redraws until the next RefreshFlow, for
    /// example from RefreshTree or SetActiveWorkflow.
    /// </summary>
    public void SetEventDispatcher(ScriptEventDispatcher dispatcher) => _eventDispatcher = dispatcher;
    public void SetWorkerService(QueueWorkerService workerService) => _workerService = workerService;
    public void SetStrategyRegistry(StrategyRegistry registry) => _strategyRegistry = registry;
    public void SetWorkspaceServices(WorkspaceServiceManager services) => _workspaceServices = services;
    public void SetToolRegistry(WorkspaceToolRegistry registry) => _toolRegistry = registry;

    /// <summary>Operational events (tasks, queues, ledger) refresh the flow graph, at most every two seconds.</summary>
    public void SetOperationalEvents(IOperationalEventBus events)
    {
        // Without this, each call would add another subscription and refresh once per bus.
        _operationalSubscription?.Dispose();
        // Rx Throttle forwards an event only after two seconds pass with no newer one, and it
        // emits on a timer thread, so the refresh is marshalled onto the UI Dispatcher.
        _operationalSubscription = events.ObserveAll()
            .Throttle(TimeSpan.FromSeconds(2))
            .Subscribe(_ => Dispatcher.BeginInvoke(RefreshFlow));
    }

    /// <summary>Opens the folder as the workspace; the outcome arrives through the runtime controller's events.</summary>
    public void OpenWorkspace(string path) => _ = _runtime.OpenWorkspaceAsync(path);

    /// <summary>
    /// The task is discarded, so this returns before the workspace is closed.
    /// </summary>
    public void CloseWorkspace() => _ = _runtime.CloseWorkspaceAsync();

    public void DisplayWorkspace(Workspace workspace)
    {
        _workspace = workspace;
        WorkspaceNameText.Text = workspace.Name;
        WorkspaceNameText.ToolTip = workspace.RootPath;
        WorkspaceContent.Visibility = Visibility.Visible;
        // The recent list is reloaded and its selection cleared, so picking the same entry again
        // later still raises SelectionChanged.
        LoadRecent();
        RefreshTree();
    }

    public void ClearWorkspaceDisplay()
    {
        _workspace = null;
        _activeWorkflow = null;
        _activeWorkflowPath = null;
        // A fresh empty dictionary rather than null, so later reads of Count need no check.
        _viewConfigs = new();
        WorkspaceNameText.Text = "No workspace open";
        WorkspaceNameText.ToolTip = null;
        ActiveWorkflowText.Text = "";
        WorkspaceContent.Visibility = Visibility.Collapsed;
        WorkflowList.ItemsSource = null;
        FileTree.Items.Clear();
        FlowCanvas.Children.Clear();
    }

    public void SetActiveWorkflow(WorkflowDefinition? workflow, string? workflowPath = null)
    {
        _activeWorkflow = workflow;
        // An explicit path wins over workflow.Path, and a null workflow clears both; for example,
        // SetActiveWorkflow(null, "x") leaves the path null.
        _activeWorkflowPath = workflow == null ? null : workflowPath ?? workflow.Path;
        ActiveWorkflowText.Text = workflow == null ? "" : $"Workflow: {workflow.Name} ({workflow.GetSummary()})";
        RefreshFlow();
    }

    /// <summary>The queue views of the workspace and active workflow, each with a button that opens it.</summary>
    public void SetViewConfigs(Dictionary<string, QueueViewConfig> views)
    {
        _viewConfigs = views;
        ViewButtons.Items.Clear();
        // Sorted ignoring case, so "alpha", "Beta" and "gamma" appear in that order whatever the
        // dictionary order is.
        foreach (var name in views.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var button = new Button { Content = "📋 " + name, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 2) };
            // Each button captures its own name, since the foreach variable is fresh on every
            // iteration.
            button.Click += (_, _) => ShowQueueProcessorWithView?.Invoke(name);
            ViewButtons.Items.Add(button);
        }
        RefreshFlow();
    }

    /// <summary>Rebuilds the workflow list, the file tree, the summary and the flow graph.</summary>
    public void RefreshTree()
    {
        // Without a workspace nothing is rebuilt and TreeRefreshed is not raised.
        if (_workspace == null) return;
        // Disabled workflows stay listed at half opacity; Tag keeps the definition that
        // SelectedWorkflow reads back.
        WorkflowList.ItemsSource = _workspace.GetWorkflows()
            .Select(w => new ListBoxItem { Content = $"{w.Name}  ({w.GetSummary()})", Tag = w, Opacity = w.Enabled ? 1 : 0.5 })
            .ToList();
        FileTree.Items.Clear();
        foreach (var item in BuildFileItems(_workspace.RootPath))
            FileTree.Items.Add(item);
        RefreshFlow();
        // Raised after the flow graph is redrawn, so listeners see the new list and tree.
        TreeRefreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Selects the file's node in the tree (the active editor's file); null leaves the tree as it is.</summary>
    public void HighlightFile(string? filePath)
    {
        if (filePath == null) return;
        // The path is made absolute to match the Tags, which come from directory listings of the
        // root; the match ignores case.
        var item = FindItem(FileTree.Items, Path.GetFullPath(filePath));
        if (item == null) return;
        // Every ancestor is expanded first; otherwise BringIntoView has no visible container to
        // scroll to.
        for (var parent = item.Parent as TreeViewItem; parent != null; parent = parent.Parent as TreeViewItem)
            parent.IsExpanded = true;
        item.IsSelected = true;
        item.BringIntoView();
    }

    private static TreeViewItem? FindItem(ItemCollection items, string path)
    {
        // Searches depth-first; the cast holds because the tree only receives TreeViewItems built
        // by BuildFileItems.
        foreach (TreeViewItem item in items)
        {
            if (string.Equals(item.Tag as string, path, StringComparison.OrdinalIgnoreCase)) return item;
            if (FindItem(item.Items, path) is { } found) return found;
        }
        return null;
    }

    /// <summary>Folders first, then files; hidden entries and the workspace databases are left out.</summary>
    private static IEnumerable<TreeViewItem> BuildFileItems(string folder)
    {
        // A hidden folder is skipped together with all its contents; Order uses the default string
        // comparer.
        foreach (var dir in Directory.GetDirectories(folder).Where(d => !Path.GetFileName(d).StartsWith('.')).Order())
        {
            // Folder nodes carry their path in Tag too, which is why the double-click handler
            // checks File.Exists.
            var item = new TreeViewItem { Header = "📁 " + Path.GetFileName(dir), Tag = dir };
            foreach (var child in BuildFileItems(dir)) item.Items.Add(child);
            yield return item;
        }
        // The ".db" test runs on the whole path, so names such as "cache.db-wal" or "x.dbf" are
        // left out as well.
        foreach (var file in Directory.GetFiles(folder).Where(f => !Path.GetFileName(f).StartsWith('.') && !f.Contains(".db")).Order())
            yield return new TreeViewItem { Header = Path.GetFileName(file), Tag = file };
    }

    private void RefreshFlow()
    {
        if (_workspace == null) return;
        // Ledger evidence is optional: a missing ledger service or a thrown exception leaves it
        // null, and the graph is still drawn.
        WorkflowFlowLedgerEvidence? evidence = null;
        try { evidence = _workspaceServices?.WorkflowLedger?.GetFlowEvidence(new WorkflowFlowEvidenceQuery { WorkflowName = _activeWorkflow?.Name }); }
        catch (Exception) { /* the graph is drawn without ledger evidence */ }
        var graph = WorkflowFlowGraphBuilder.Build(_workspace, _activeWorkflow!, _activeWorkflowPath!, _eventDispatcher!,
            _workerService!, _toolRegistry!, _viewConfigs, evidence!);
        _renderer.Render(FlowCanvas, graph, this);

        // Each counter falls back to 0 while its service is not set.
        var workers = _workerService?.Definitions.Count ?? 0;
        WorkersButton.Content = $"⚙ {workers} worker pool(s)";
        QueuesButton.Content = $"📦 {_workspaceServices?.Queue?.GetQueueNames().Count() ?? 0} queue(s)";
        // A null registry compares as not greater than 0 and adds no strategies part; with names a
        // and b, the summary reads "3 trigger(s), 2 view(s); strategies: a, b".
        var strategies = _strategyRegistry?.Names.Count > 0 ? "; strategies: " + string.Join(", ", _strategyRegistry.Names) : "";
        SummaryText.Text = $"{_eventDispatcher?.TriggerCount ?? 0} trigger(s), {_viewConfigs.Count} view(s){strategies}";
    }

    private void LoadRecent()
    {
        if (_recentWorkspaces == null) return;
        // The handler is detached while the items and selection are reset, so reloading the list
        // cannot open a workspace.
        RecentCombo.SelectionChanged -= RecentCombo_SelectionChanged;
        RecentCombo.ItemsSource = _recentWorkspaces.GetRecent().ToList();
        RecentCombo.SelectedItem = null;
        RecentCombo.SelectionChanged += RecentCombo_SelectionChanged;
    }

    private void RecentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only an actual RecentWorkspace selection opens a workspace; a cleared selection falls
        // through.
        if (RecentCombo.SelectedItem is RecentWorkspace recent) OpenWorkspace(recent.Path);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is disposed when the handler ends, whether or not a folder was chosen.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Select workspace folder", ShowNewFolderButton = true };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) OpenWorkspace(dialog.SelectedPath);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseWorkspace();
    private void NewScratchpad_Click(object sender, RoutedEventArgs e) => NewScratchpadRequested?.Invoke(this, EventArgs.Empty);
    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshTree();
    private void Workers_Click(object sender, RoutedEventArgs e) => ShowWorkersPane?.Invoke();
    private void Queues_Click(object sender, RoutedEventArgs e) => ShowQueuePane?.Invoke();

    private void FileTree_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Folder nodes also carry a path Tag, so File.Exists limits opening to files.
        if (FileTree.SelectedItem is TreeViewItem { Tag: string path } && File.Exists(path))
            FileOpened?.Invoke(this, path);
    }

    private WorkflowDefinition? SelectedWorkflow => (WorkflowList.SelectedItem as ListBoxItem)?.Tag as WorkflowDefinition;

    /// <summary>A workflow name must be a plain folder name not used yet; null (with a message) otherwise.</summary>
    private string? NewWorkflowName()
    {
        var name = WorkflowNameBox.Text.Trim();
        // Rejects an empty name, a name starting with '.', which the file tree would hide, and any
        // invalid file name character; these include the path separators, so "a/b" cannot create
        // nested folders.
        if (name.Length == 0 || name.StartsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Type a workflow name (a plain folder name) first.", "Workflows");
            return null;
        }
        // Both callers check _workspace first, hence the null-forgiving access; this test catches
        // a name already in use.
        if (Directory.Exists(Path.Combine(_workspace!.WorkflowsPath, name)))
        {
            MessageBox.Show(Window.GetWindow(this), $"A workflow named '{name}' exists already.", "Workflows");
            return null;
        }
        return name;
    }

    private void NewWorkflow_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null || NewWorkflowName() is not { } name) return;
        // CreateDirectory also makes the workflow folder itself, so "invoices" yields
        // workflows/invoices/scripts in one call.
        Directory.CreateDirectory(Path.Combine(_workspace.WorkflowsPath, name, "scripts"));
        WorkflowNameBox.Clear();
        RefreshTree();
        WorkflowCreated?.Invoke(this, name);
    }

    private void RenameWorkflow_Click(object sender, RoutedEventArgs e)
    {
        // The checks run left to right, so the name is validated, and any message shown, only once
        // a workflow is selected.
        if (_workspace == null || SelectedWorkflow is not { } workflow || NewWorkflowName() is not { } name) return;
        // The whole folder moves with its files; the old name is still read from workflow after
        // RefreshTree, for the event.
        Directory.Move(workflow.Path, Path.Combine(_workspace.WorkflowsPath, name));
        WorkflowNameBox.Clear();
        RefreshTree();
        WorkflowRenamed?.Invoke(this, new WorkflowRenamedEventArgs(workflow.Name, name));
    }

    /// <summary>A workflow is disabled while its folder holds the ".disabled" marker file.</summary>
    private void ToggleWorkflow_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedWorkflow is not { } workflow) return;
        var marker = Path.Combine(workflow.Path, Workspace.DisabledMarkerFileName);
        // If the workflow was enabled before the click, the empty marker is written to disable it;
        // otherwise the marker is deleted to enable it.
        if (workflow.Enabled) File.WriteAllText(marker, "");
        else File.Delete(marker);
        RefreshTree();
        // workflow is the instance read before the toggle, so negating its Enabled gives the new
        // state.
        WorkflowToggled?.Invoke(this, new WorkflowToggledEventArgs(workflow.Name, !workflow.Enabled));
    }

    private void DeleteWorkflow_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedWorkflow is not { } workflow) return;
        if (MessageBox.Show(Window.GetWindow(this), $"Delete workflow '{workflow.Name}' and all its files?", "Delete Workflow",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Runs only after an explicit Yes, and removes the folder with everything in it.
        Directory.Delete(workflow.Path, recursive: true);
        RefreshTree();
        WorkflowDeleted?.Invoke(this, workflow.Name);
    }

    /// <summary>Copies a workflow folder from elsewhere into workflows/ under its own folder name.</summary>
    private void ImportWorkflow_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null) return;
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Select the workflow folder to import" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The trailing separator is trimmed so that GetFileName returns the folder name; for
        // example, "flows\invoices\" gives "invoices".
        var name = Path.GetFileName(dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar));
        var target = Path.Combine(_workspace.WorkflowsPath, name);
        // An existing target stops the import before any file is copied, so the File.Copy calls
        // below never meet an existing workflow's files.
        if (Directory.Exists(target))
        {
            MessageBox.Show(Window.GetWindow(this), $"A workflow named '{name}' exists already.", "Import Workflow");
            return;
        }
        // Only files are copied, each keeping its relative path; empty subfolders of the source
        // are not recreated.
        foreach (var file in Directory.GetFiles(dialog.SelectedPath, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(dialog.SelectedPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
        RefreshTree();
        WorkflowImported?.Invoke(this, name);
    }
}

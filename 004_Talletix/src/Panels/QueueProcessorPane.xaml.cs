/*
 * Runs one selected queue through either a grid-based processing mode or a tab-based review mode,
 * using callbacks that the hosting window supplies for scripts, browser tabs and queue access.
 * Start_Click builds an IQueueSource, either from the external factory or as a LocalQueueSource
 * over the repository, and Activate branches on the view's review flag. In grid mode a
 * QueueViewSyncService polls the source every 2000 ms into the grid, and action buttons or
 * shortcuts run scripts and then apply a remove, next or stay effect. Review mode instead dequeues
 * one item per tab, refills each tab after a commit or skip, and uses a session counter so async
 * work from a stopped session backs out. Both modes share _source, _activeConfig,
 * _activeQueueName, _isActive and the sync service, and each teardown path resets all of them.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Talletix.Data;
using Talletix.Models;
using Talletix.Services;

namespace Talletix.Panels
{
    public partial class QueueProcessorPane : UserControl
    {
        /// <summary>
        /// Optional logger; every call site uses a null-conditional call, so the pane runs silently
        /// when none is set.
        /// </summary>
        public IConsoleLogger? Logger { get; set; }
        /// <summary>
        /// Asks the host to run the script at the given path for an item, queue name and action
        /// label; the host reports success through the callback, which this pane marshals back onto
        /// the UI thread.
        /// </summary>
        public event Action<string, QueueItemRow, string, string, Action<bool>>? ActionScriptRequested;
        /// <summary>
        /// Review-mode variant of ActionScriptRequested that also carries the id of the tab the
        /// item is shown in, passed before the action label.
        /// </summary>
        public event Action<string, QueueItemRow, string, string, string, Action<bool>>? ReviewActionScriptRequested;
        /// <summary>
        /// Returns a task id that is kept in _onSelectTaskId so CancelScript can stop it later; the
        /// last argument is a prefetched tab id to reuse, or null.
        /// </summary>
        public Func<string, QueueItemRow, string, string, string?>? RunOnSelectScript { get; set; }
        /// <summary>
        /// Creates a tab and returns its id; review mode calls it with a null-forgiving operator,
        /// so it must be set before a review view is started.
        /// </summary>
        public Func<string, Task<string>>? CreateTab { get; set; }
        public Action<string, string>? NavigateTab { get; set; }
        public Action<string>? CloseTab { get; set; }
        public Action<string>? CancelScript { get; set; }
        /// <summary>
        /// Consulted only for non-external views; a null result stops Start with a status message.
        /// </summary>
        public Func<IScriptQueueRepository?>? GetQueueRepository { get; set; }
        /// <summary>
        /// Builds the source for external views; Start_Click catches any exception it throws and
        /// shows the message in the status line.
        /// </summary>
        public Func<QueueViewConfig, IQueueSource>? CreateExternalSource { get; set; }
        public Action? ReloadViews { get; set; }
        public Action<string, List<TabActionButton>>? SetTabActionButtons { get; set; }
        public Action<string, string>? SetTabViewport { get; set; }
        public Action<string, int>? ApplyLayout { get; set; }
        public Action<string, string>? RenameTab { get; set; }
        /// <summary>
        /// Registers a handler for user-closed tabs and returns the matching unsubscribe action,
        /// which is kept in _unsubscribeTabClosed.
        /// </summary>
        public Func<Action<string>, Action?>? SubscribeTabClosed { get; set; }

        /// <summary>
        /// Keyed by the view names shown in ViewDropdown; SetAvailableViews replaces the whole
        /// dictionary.
        /// </summary>
        private Dictionary<string, QueueViewConfig> _viewConfigs = new();
        private QueueViewConfig? _activeConfig;
        private QueueViewSyncService? _syncService;
        private string? _workspacePath;
        private string? _activeQueueName;
        private int _processedCount;
        /// <summary>
        /// True while either mode is running; used to stop view changes from overriding the queue
        /// selection.
        /// </summary>
        private bool _isActive;
        /// <summary>
        /// Id of the running onSelect script, so a new selection or Stop can cancel it first.
        /// </summary>
        private string? _onSelectTaskId;
        /// <summary>
        /// Set together with _prefetchedTabId only after a prefetch succeeds, and cleared together
        /// with it.
        /// </summary>
        private string? _prefetchedEntryId;
        private string? _prefetchedTabId;
        /// <summary>
        /// Shared by both modes; review code copies it to a local before awaiting, because teardown
        /// sets this field to null.
        /// </summary>
        private IQueueSource? _source;

        // Review mode fields
        private bool _isReviewMode;
        /// <summary>
        /// One slot per open review tab, keyed by tab id; once a slot is removed the pane no longer
        /// acts on that tab's item.
        /// </summary>
        private Dictionary<string, ReviewTabSlot> _reviewSlots = new();
        private int _reviewProcessedCount;
        /// <summary>
        /// Incremented on each review start, on deactivation and on completion; async steps capture
        /// it and compare afterwards, so work from an older session stops and releases anything it
        /// dequeued.
        /// </summary>
        private int _reviewSessionId;
        private Action? _unsubscribeTabClosed;

        /// <summary>
        /// Links one review tab to the one dequeued item it shows; IsProcessing blocks further
        /// button clicks on that tab while a script or effect is running.
        /// </summary>
        private class ReviewTabSlot
        {
            public string TabId { get; set; } = "";
            public string EntryId { get; set; } = "";
            public QueueItemRow? Item { get; set; }
            public bool IsProcessing { get; set; }
        }

        /// <summary>
        /// Only loads the XAML; views and queues arrive later through SetAvailableViews and
        /// SetAvailableQueues.
        /// </summary>
        public QueueProcessorPane()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the view configs, refills the dropdown in alphabetical order and keeps the
        /// earlier selection when that name still exists. Setting SelectedItem raises
        /// ViewDropdown_SelectionChanged, which can preselect that view's default queue.
        /// </summary>
        public void SetAvailableViews(Dictionary<string, QueueViewConfig> views, string? workspacePath)
        {
            var previousSelection = ViewDropdown.SelectedItem as string;

            _viewConfigs = views;
            _workspacePath = workspacePath;
            ViewDropdown.Items.Clear();

            foreach (var name in views.Keys.OrderBy(k => k))
            {
                ViewDropdown.Items.Add(name);
            }

            if (previousSelection != null && ViewDropdown.Items.Contains(previousSelection))
            {
                ViewDropdown.SelectedItem = previousSelection;
            }

            SetStatus("Select a view and queue, then click Start.");
        }

        /// <summary>
        /// Rebuilds the sorted queue list; a queue that was already selected and still exists wins
        /// over the view's default queue.
        /// </summary>
        public void SetAvailableQueues(IEnumerable<string> queueNames)
        {
            var previousSelection = QueueDropdown.SelectedItem as string;
            QueueDropdown.Items.Clear();
            foreach (var name in queueNames.OrderBy(n => n))
                QueueDropdown.Items.Add(name);

            if (previousSelection != null && QueueDropdown.Items.Contains(previousSelection))
            {
                QueueDropdown.SelectedItem = previousSelection;
            }
            else
            {
                // Pre-select defaultQueue from currently selected view config
                var viewName = ViewDropdown.SelectedItem as string;
                // The default queue is used only if it is in the list; if a view names a queue the
                // repository lacks, nothing is selected and Start refuses local views.
                if (viewName != null && _viewConfigs.TryGetValue(viewName, out var cfg)
                    && !string.IsNullOrEmpty(cfg.DefaultQueue)
                    && QueueDropdown.Items.Contains(cfg.DefaultQueue))
                {
                    QueueDropdown.SelectedItem = cfg.DefaultQueue;
                }
            }
        }

        /// <summary>
        /// Stops any running mode first, so scripts, tabs and the sync service are torn down before
        /// the lists and workspace path are cleared.
        /// </summary>
        public void ClearAll()
        {
            Deactivate();
            ViewDropdown.Items.Clear();
            QueueDropdown.Items.Clear();
            _viewConfigs.Clear();
            _workspacePath = null;
            SetStatus("No workspace open.");
        }

        private void ViewDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While running, the queue selection stays fixed even if the view selection changes
            // programmatically.
            if (_isActive) return;

            // Auto-select defaultQueue when switching views
            var viewName = ViewDropdown.SelectedItem as string;
            if (viewName != null && _viewConfigs.TryGetValue(viewName, out var cfg)
                && !string.IsNullOrEmpty(cfg.DefaultQueue)
                && QueueDropdown.Items.Contains(cfg.DefaultQueue))
            {
                QueueDropdown.SelectedItem = cfg.DefaultQueue;
            }
        }

        /// <summary>
        /// Validates the selections, builds the matching queue source and hands off to Activate;
        /// each failure path only sets a red status and returns.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            var viewName = ViewDropdown.SelectedItem as string;
            if (viewName == null)
            {
                SetStatus("Select a view first.", false);
                return;
            }

            if (!_viewConfigs.TryGetValue(viewName, out var config))
            {
                SetStatus("View config not found.", false);
                return;
            }

            IQueueSource source;
            string queueName;

            if (config.IsExternalSource)
            {
                // For external views the queue name is a label passed to scripts and logs, falling
                // back from dropdown to default queue to view name; the data itself comes from the
                // factory.
                queueName = (QueueDropdown.SelectedItem as string) ?? config.DefaultQueue ?? viewName;

                if (CreateExternalSource == null)
                {
                    SetStatus("External source factory not available.", false);
                    return;
                }

                try
                {
                    source = CreateExternalSource(config);
                }
                catch (Exception ex)
                {
                    SetStatus("Failed to create external source: " + ex.Message, false);
                    return;
                }
            }
            else
            {
                var selectedQueue = QueueDropdown.SelectedItem as string;
                if (selectedQueue == null)
                {
                    SetStatus("Select a queue first.", false);
                    return;
                }

                queueName = selectedQueue;

                // GetQueueRepository may itself be null or return null; both cases end in the same
                // status message.
                var repo = GetQueueRepository?.Invoke();
                if (repo == null)
                {
                    SetStatus("Queue repository not available.", false);
                    return;
                }

                source = new LocalQueueSource(repo, queueName);
            }

            // Every branch that reaches this line has assigned queueName.
            Activate(config, queueName!, source);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            Deactivate();
        }

        private void RefreshViews_Click(object sender, RoutedEventArgs e)
        {
            ReloadViews?.Invoke();
        }

        /// <summary>
        /// Stores the source, then either starts review mode asynchronously or builds the grid,
        /// action bar, shortcuts and sync service for grid mode.
        /// </summary>
        private void Activate(QueueViewConfig config, string queueName, IQueueSource source)
        {
            _source = source;

            if (config.IsReviewMode)
            {
                // Review start is fire-and-forget; the continuation runs on the thread pool, so it
                // goes back to the UI thread through Dispatcher.Invoke to log a fault, and tears
                // down only if review mode is still set.
                _ = ActivateReviewModeAsync(config, queueName, source).ContinueWith(task =>
                {
                    var ex = task.Exception?.GetBaseException();
                    if (ex == null)
                    {
                        return;
                    }

                    Dispatcher.Invoke(() =>
                    {
                        Logger?.Log("error", "Review mode failed: " + ex.Message);
                        if (_isReviewMode)
                        {
                            _ = DeactivateReviewModeAsync("Review mode failed: " + ex.Message, false);
                        }
                    });
                }, TaskScheduler.Default);
                return;
            }

            // Grid-mode state; _processedCount restarts at zero for each run.
            _activeConfig = config;
            _activeQueueName = queueName;
            _processedCount = 0;
            _isActive = true;

            ViewDropdown.IsEnabled = false;
            QueueDropdown.IsEnabled = false;
            StartButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;

            // Build grid columns from config
            ItemsGrid.Columns.Clear();
            foreach (var col in config.Columns)
            {
                // The binding indexes the row's Fields dictionary by the column's field name; a
                // format string is applied only to "date" columns that supply one.
                var binding = new System.Windows.Data.Binding($"Fields[{col.Field}]");
                if (col.Type == "date" && col.Format != null)
                    binding.StringFormat = col.Format;

                // Checkbox columns are read-only; every other type becomes a text column, and all
                // text columns share the width equally as star columns.
                if (col.Type == "checkbox")
                {
                    ItemsGrid.Columns.Add(new DataGridCheckBoxColumn
                    {
                        Header = col.Header ?? col.Field,
                        Binding = binding,
                        IsReadOnly = true
                    });
                }
                else
                {
                    ItemsGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = col.Header ?? col.Field,
                        Binding = binding,
                        Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                    });
                }
            }

            // Build action buttons
            ActionButtonPanel.Children.Clear();
            // Clears shortcuts from an earlier run so old keys no longer fire old actions.
            InputBindings.Clear();
            foreach (var action in config.Actions)
            {
                var btn = CreateActionButton(action);
                ActionButtonPanel.Children.Add(btn);

                // Register keyboard shortcut
                if (!string.IsNullOrEmpty(action.Key) && Enum.TryParse<Key>(action.Key, ignoreCase: true, out var key))
                {
                    var captured = action; // capture for closure
                    // Each shortcut gets its own command, so several keys can map to different
                    // actions on the same pane.
                    var cmd = new RoutedCommand();
                    // Use a CommandBinding so WPF can resolve the InputBinding
                    CommandBindings.Add(new CommandBinding(cmd, (s, e) => ExecuteAction(captured)));
                    InputBindings.Add(new KeyBinding { Command = cmd, Key = key });
                }
            }

            ActionBar.Visibility = Visibility.Visible;

            // Subscribe to selection changes for onSelect
            ItemsGrid.SelectionChanged += OnItemSelected;

            // Start sync service
            _syncService = new QueueViewSyncService(source, Dispatcher);
            // Keeps the "Items: n" count in the status line current as polling adds or removes
            // rows.
            _syncService.Items.CollectionChanged += OnItemsChanged;
            ItemsGrid.ItemsSource = _syncService.Items;
            // Every 2000 ms the service refreshes the bound collection from the source, using this
            // pane's Dispatcher.
            _syncService.Start(pollIntervalMs: 2000);

            SetStatus($"Processing queue: {queueName}");
            Logger?.Log("info", $"Queue Processor started — view: {ViewDropdown.SelectedItem}, queue: {queueName}");
        }

        /// <summary>
        /// async void so it can be called from Stop_Click and ClearAll; in review mode it hands
        /// over entirely to the review teardown, otherwise it undoes Activate step by step and
        /// restores the idle UI.
        /// </summary>
        public async void Deactivate()
        {
            if (_isReviewMode)
            {
                await DeactivateReviewModeAsync("Stopped.", true, "Review mode stopped by user.");
                return;
            }

            _isActive = false;

            // Unhooked first, so clearing the grid below no longer reaches OnItemSelected.
            ItemsGrid.SelectionChanged -= OnItemSelected;

            // Cancel onSelect script if running
            if (_onSelectTaskId != null)
            {
                CancelScript?.Invoke(_onSelectTaskId);
                _onSelectTaskId = null;
            }

            // Close prefetched tab if any
            CleanupPrefetch();

            if (_syncService != null)
            {
                _syncService.Items.CollectionChanged -= OnItemsChanged;
                // Disposed after its CollectionChanged handler is removed, then nulled so
                // UpdateStatusCounts reports zero items.
                _syncService.Dispose();
                _syncService = null;
            }

            ItemsGrid.ItemsSource = null;
            ItemsGrid.Columns.Clear();
            ActionButtonPanel.Children.Clear();
            InputBindings.Clear();
            CommandBindings.Clear();
            ActionBar.Visibility = Visibility.Collapsed;

            _activeConfig = null;
            _activeQueueName = null;
            _source = null;

            ViewDropdown.IsEnabled = true;
            QueueDropdown.IsEnabled = true;
            StartButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;

            SetStatus("Stopped.");
        }

        /// <summary>
        /// Builds a bold white-text button whose label shows the shortcut, such as "Approve (A)"
        /// for key "A"; a missing or unparsable color gives a gray background.
        /// </summary>
        private Button CreateActionButton(QueueViewAction action)
        {
            var label = action.Label;
            if (!string.IsNullOrEmpty(action.Key))
                label += $" ({action.Key})";

            var btn = new Button
            {
                Content = label,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 4, 0),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };

            if (!string.IsNullOrEmpty(action.Color))
            {
                try
                {
                    // ColorConverter accepts named colors and hex strings; anything else throws
                    // and falls back to gray.
                    var color = (Color)ColorConverter.ConvertFromString(action.Color);
                    btn.Background = new SolidColorBrush(color);
                }
                catch
                {
                    btn.Background = new SolidColorBrush(Colors.Gray);
                }
            }
            else
            {
                btn.Background = new SolidColorBrush(Colors.Gray);
            }

            var captured = action;
            btn.Click += (s, e) => ExecuteAction(captured);

            return btn;
        }

        /// <summary>
        /// Acts on the grid's current row. Actions without a script apply their effect at once;
        /// otherwise the script is resolved and sent to the host, and the effect is applied only if
        /// the host reports success.
        /// </summary>
        private void ExecuteAction(QueueViewAction action)
        {
            var item = ItemsGrid.SelectedItem as QueueItemRow;
            if (item == null)
            {
                SetActionStatus("No item selected.", false);
                return;
            }

            // If no script, apply effect directly
            if (string.IsNullOrEmpty(action.Script))
            {
                _ = ApplyEffectAsync(action, item);
                return;
            }

            // Script actions need an open workspace, even when the view's base path alone could
            // resolve the script.
            if (_workspacePath == null)
            {
                SetActionStatus("No workspace path.", false);
                return;
            }

            var scriptPath = ResolveScriptPath(action.Script, _activeConfig?.BasePath);
            if (scriptPath == null)
            {
                var triedPaths = BuildTriedPaths(action.Script, _activeConfig?.BasePath);
                SetActionStatus($"Script not found: {action.Script}", false);
                Logger?.Log("error", $"Queue Processor: script not found — tried: {triedPaths}");
                return;
            }

            SetActionStatus($"Running {action.Label}...");

            // The captured item and action stay fixed while the script runs, even if the grid
            // selection moves in the meantime.
            var capturedItem = item;
            var capturedAction = action;
            ActionScriptRequested?.Invoke(scriptPath, item, _activeQueueName ?? "", action.Label, success =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (success)
                    {
                        _ = ApplyEffectAsync(capturedAction, capturedItem);
                        SetActionStatus($"{capturedAction.Label} completed.");
                    }
                    else
                    {
                        SetActionStatus($"{capturedAction.Label} failed.", false);
                    }
                });
            });
        }

        /// <summary>
        /// Counts the action as processed before the switch, so stay and unknown effects also raise
        /// the count. Effects are matched case-insensitively; a failed commit is logged, and the
        /// row is still removed locally and the selection advanced.
        /// </summary>
        private async Task ApplyEffectAsync(QueueViewAction action, QueueItemRow item)
        {
            _processedCount++;
            UpdateStatusCounts();

            switch (action.Effect.ToLowerInvariant())
            {
                case "remove":
                    if (_source != null)
                    {
                        try { await _source.CommitAsync(item); }
                        catch (Exception ex) { Logger?.Log("error", "Queue Processor: commit failed: " + ex.Message); }
                    }
                    // Removes the row from the synced collection at once, instead of waiting up to
                    // 2000 ms for the next poll.
                    _syncService?.RemoveById(item.EntryId);
                    SelectNextItem();
                    break;
                case "next":
                    SelectNextItem();
                    break;
                case "stay":
                    break;
                default:
                    Logger?.Log("warn", $"Queue Processor: unknown effect '{action.Effect}'");
                    break;
            }
        }

        /// <summary>
        /// Moves the selection down one row and wraps to the top: with three rows, index 2 goes to
        /// 0 and index 1 to 2; with no selection (index -1) and at least one row it goes to 0.
        /// </summary>
        private void SelectNextItem()
        {
            var currentIndex = ItemsGrid.SelectedIndex;
            if (currentIndex < ItemsGrid.Items.Count - 1)
            {
                ItemsGrid.SelectedIndex = currentIndex + 1;
                ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            }
            else if (ItemsGrid.Items.Count > 0)
            {
                ItemsGrid.SelectedIndex = 0;
                ItemsGrid.ScrollIntoView(ItemsGrid.SelectedItem);
            }

            Focus(); // restore keyboard shortcuts after DataGrid may have stolen focus
        }

        /// <summary>
        /// Runs only when the view has an onSelect script and a workspace is open. It cancels the
        /// previous script, reuses the prefetched tab if it belongs to the newly selected row and
        /// closes it otherwise, starts the script, then prefetches the following row.
        /// </summary>
        private void OnItemSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_activeConfig?.OnSelect == null || _workspacePath == null)
                return;

            var item = ItemsGrid.SelectedItem as QueueItemRow;
            if (item == null)
                return;

            // Cancel previous onSelect script
            if (_onSelectTaskId != null)
            {
                CancelScript?.Invoke(_onSelectTaskId);
                _onSelectTaskId = null;
            }

            // Use prefetched tab if available for this item
            string? viewportTabId = null;
            // The prefetch fields are cleared before the script starts, which hands the tab to the
            // script so that CleanupPrefetch will not close it.
            if (_prefetchedEntryId == item.EntryId && _prefetchedTabId != null)
            {
                viewportTabId = _prefetchedTabId;
                _prefetchedEntryId = null;
                _prefetchedTabId = null;
            }
            else
            {
                CleanupPrefetch();
            }

            var scriptPath = ResolveScriptPath(_activeConfig.OnSelect, _activeConfig.BasePath);
            // If the onSelect script cannot be found, the selection is left without a script and
            // nothing is prefetched.
            if (scriptPath == null) return;

            _onSelectTaskId = RunOnSelectScript?.Invoke(scriptPath, item, _activeQueueName ?? "", viewportTabId);

            // Prefetch next item if configured
            _ = PrefetchNextItemAsync();
        }

        /// <summary>
        /// Opens a "Prefetch" tab on the URL of the row just below the selection, so selecting that
        /// row next can reuse a page that is already loading; there is no wrap-around to the first
        /// row.
        /// </summary>
        private async Task PrefetchNextItemAsync()
        {
            CleanupPrefetch();

            if (_activeConfig?.Prefetch == null || CreateTab == null || NavigateTab == null)
                return;

            var urlField = _activeConfig.Prefetch.UrlField;
            if (string.IsNullOrEmpty(urlField)) return;

            var currentIndex = ItemsGrid.SelectedIndex;
            // With five rows, index 4 returns here because there is no next row; index -1 returns
            // as well.
            if (currentIndex < 0 || currentIndex >= ItemsGrid.Items.Count - 1)
                return; // no next item

            var nextItem = ItemsGrid.Items[currentIndex + 1] as QueueItemRow;
            if (nextItem == null) return;

            var url = ExtractUrlFromItem(nextItem, urlField);
            if (url == null) return;

            try
            {
                // The prefetch fields are set only after the tab has been created and navigated;
                // any failure is logged as a warning, and no tab id is kept.
                var tabId = await CreateTab("Prefetch");
                NavigateTab(tabId, url);
                _prefetchedEntryId = nextItem.EntryId;
                _prefetchedTabId = tabId;
            }
            catch (Exception ex)
            {
                Logger?.Log("warn", "Queue Processor: prefetch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only a non-empty string value counts as a URL; missing fields and values of any other
        /// type give null.
        /// </summary>
        private static string? ExtractUrlFromItem(QueueItemRow item, string urlField)
        {
            if (item.Fields.TryGetValue(urlField, out var val))
            {
                var str = val as string;
                if (!string.IsNullOrEmpty(str)) return str;
            }
            return null;
        }

        /// <summary>
        /// Closes the prefetched tab, ignoring any error from the host, and forgets both ids; it
        /// does nothing when no tab is held.
        /// </summary>
        private void CleanupPrefetch()
        {
            if (_prefetchedTabId != null)
            {
                try { CloseTab?.Invoke(_prefetchedTabId); } catch { }
                _prefetchedTabId = null;
                _prefetchedEntryId = null;
            }
        }

        private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateStatusCounts();
        }

        /// <summary>
        /// Overwrites the whole status line with the current row count from the sync service and
        /// the processed count.
        /// </summary>
        private void UpdateStatusCounts()
        {
            var total = _syncService?.Items.Count ?? 0;
            StatusText.Text = $"Items: {total}  |  Processed: {_processedCount}";
        }

        /// <summary>
        /// General status line: gray for information, red for errors.
        /// </summary>
        private void SetStatus(string message, bool isSuccess = true)
        {
            StatusText.Text = message;
            StatusText.Foreground = new SolidColorBrush(isSuccess
                ? (Color)ColorConverter.ConvertFromString("#666666")
                : (Color)ColorConverter.ConvertFromString("#F44336"));
        }

        /// <summary>
        /// Separate line in the action bar for per-action feedback: green for success, red for
        /// failure.
        /// </summary>
        private void SetActionStatus(string message, bool isSuccess = true)
        {
            ActionStatusText.Text = message;
            ActionStatusText.Foreground = new SolidColorBrush(isSuccess
                ? (Color)ColorConverter.ConvertFromString("#4CAF50")
                : (Color)ColorConverter.ConvertFromString("#F44336"));
        }

        /// <summary>
        /// Tries the view's base path first and then the workspace, returning the first file that
        /// exists. GetFullPath resolves ".." parts, so base "C:\views\a" with "..\s.ps1" gives
        /// "C:\views\s.ps1"; an absolute script path is kept as it is.
        /// </summary>
        private string? ResolveScriptPath(string relativePath, string? basePath)
        {
            // Try base path first
            if (basePath != null)
            {
                var combined = Path.GetFullPath(Path.Combine(basePath, relativePath));
                if (File.Exists(combined)) return combined;
            }

            // Try workspace path
            if (_workspacePath != null)
            {
                var combined = Path.GetFullPath(Path.Combine(_workspacePath, relativePath));
                if (File.Exists(combined)) return combined;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the same candidate paths in the same order as ResolveScriptPath for the error
        /// log; it returns an empty string when neither root is set.
        /// </summary>
        private string BuildTriedPaths(string relativePath, string? basePath)
        {
            var paths = new List<string>();
            if (basePath != null) paths.Add(Path.GetFullPath(Path.Combine(basePath, relativePath)));
            if (_workspacePath != null) paths.Add(Path.GetFullPath(Path.Combine(_workspacePath, relativePath)));
            return string.Join(", ", paths);
        }

        /// <summary>
        /// Exact, case-sensitive match on the view name; an unknown name leaves the selection
        /// unchanged.
        /// </summary>
        public void SelectView(string viewName)
        {
            for (int i = 0; i < ViewDropdown.Items.Count; i++)
            {
                if (ViewDropdown.Items[i] is string name && name == viewName)
                {
                    ViewDropdown.SelectedIndex = i;
                    return;
                }
            }
        }

        // ========== REVIEW MODE ==========

        private async Task ActivateReviewModeAsync(QueueViewConfig config, string queueName, IQueueSource source)
        {
            // Each start takes a new session id; IsReviewMode views are expected to carry a Review
            // section.
            var sessionId = ++_reviewSessionId;
            var review = config.Review!;
            _activeConfig = config;
            _activeQueueName = queueName;
            _reviewProcessedCount = 0;
            _reviewSlots.Clear();
            _isReviewMode = true;
            _isActive = true;

            ViewDropdown.IsEnabled = false;
            QueueDropdown.IsEnabled = false;
            StartButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;
            // Review actions appear as buttons on each tab, so the pane's own action bar is
            // hidden.
            ActionBar.Visibility = Visibility.Collapsed;

            // Build grid columns
            ItemsGrid.Columns.Clear();
            foreach (var col in config.Columns)
            {
                var binding = new System.Windows.Data.Binding($"Fields[{col.Field}]");
                if (col.Type == "date" && col.Format != null)
                    binding.StringFormat = col.Format;

                if (col.Type == "checkbox")
                {
                    ItemsGrid.Columns.Add(new DataGridCheckBoxColumn
                    {
                        Header = col.Header ?? col.Field,
                        Binding = binding,
                        IsReadOnly = true
                    });
                }
                else
                {
                    ItemsGrid.Columns.Add(new DataGridTextColumn
                    {
                        Header = col.Header ?? col.Field,
                        Binding = binding,
                        Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                    });
                }
            }

            // Start sync service
            _syncService = new QueueViewSyncService(source, Dispatcher);
            // Unlike grid mode, no CollectionChanged handler is attached; the review status line
            // comes from UpdateReviewStatus instead.
            ItemsGrid.ItemsSource = _syncService.Items;
            _syncService.Start(pollIntervalMs: 2000);

            Logger?.Log("info", $"Review mode starting — view: {ViewDropdown.SelectedItem}, queue: {queueName}, tabs: {review.Tabs}");

            // The pending and per-state counts are used only for logs; either may be null if the
            // source fails or has no diagnostics.
            var pendingAtStart = await TryGetReviewPendingCountAsync(source);
            if (pendingAtStart.HasValue)
            {
                Logger?.Log("info", $"Review mode pending items at start: {pendingAtStart.Value}");
            }
            else
            {
                Logger?.Log("warn", "Review mode could not read pending item count at start.");
            }

            var stateCounts = await TryGetReviewStateCountsAsync(source);
            if (stateCounts != null)
            {
                Logger?.Log("info", "Review mode queue states: " + FormatQueueStateCounts(stateCounts));
            }

            // Open initial tabs
            for (int i = 0; i < review.Tabs; i++)
            {
                // Checked before each dequeue, so a Stop during startup ends the loop without
                // taking further items.
                if (!IsCurrentReviewSession(sessionId))
                {
                    return;
                }

                // Dequeue next item
                var item = await source.DequeueAsync();
                // The session ended while the dequeue was running, so the item just taken is
                // handed back instead of opening a tab for it.
                if (!IsCurrentReviewSession(sessionId))
                {
                    if (item != null)
                    {
                        await ReleaseReviewItemAsync(source, item, "Review stopped");
                    }

                    return;
                }
                // An empty queue on the first pass ends review mode with a red status; later it
                // simply opens fewer tabs, so Tabs = 3 with two pending items gives two tabs.
                if (item == null)
                {
                    if (i == 0)
                    {
                        var countPrefix = pendingAtStart.HasValue ? $" Pending count was {pendingAtStart.Value}." : "";
                        var statePrefix = stateCounts != null ? $" States: {FormatQueueStateCounts(stateCounts)}." : "";
                        Logger?.Log("warn", $"Review mode found no pending item to dequeue from '{queueName}'.{countPrefix}{statePrefix}");
                        await DeactivateReviewModeAsync($"No pending review items in '{queueName}'.", false, null);
                        return;
                    }

                    break;
                }

                try
                {
                    // The tab title comes from the template, or "Review n" numbered from 1 when
                    // there is no template.
                    var tabName = ApplyTabNameTemplate(review.TabName, item) ?? $"Review {i + 1}";
                    var tabId = await CreateTab!(tabName);
                    // Stop can happen while the tab is being created; the new tab is then closed
                    // and its item released.
                    if (!IsCurrentReviewSession(sessionId))
                    {
                        try { CloseTab?.Invoke(tabId); }
                        catch { }

                        await ReleaseReviewItemAsync(source, item, "Review stopped");
                        return;
                    }
                    // The slot is registered before buttons and navigation, so the buttons find it
                    // by tab id.
                    var slot = new ReviewTabSlot { TabId = tabId, EntryId = item.EntryId, Item = item };
                    _reviewSlots[tabId] = slot;

                    // Set viewport if configured
                    if (!string.IsNullOrEmpty(review.Viewport))
                        SetTabViewport?.Invoke(tabId, review.Viewport);

                    // Set review action buttons on the tab
                    SetReviewButtonsOnTab(tabId, item, review);

                    // Navigate to URL
                    var url = ExtractUrlFromItem(item, review.UrlField);
                    if (url != null)
                        NavigateTab?.Invoke(tabId, url);

                    // Rename tab
                    if (tabName != null)
                        RenameTab?.Invoke(tabId, tabName);
                }
                catch (Exception ex)
                {
                    Logger?.Log("error", $"Review mode: failed to create tab for item {item.EntryId}: {ex.Message}");
                    await ReleaseReviewItemAsync(source, item, "Tab creation failed");
                }
            }

            if (!IsCurrentReviewSession(sessionId))
            {
                return;
            }

            // All dequeued items failed to get a tab, so review mode is torn down with a red
            // status.
            if (_reviewSlots.Count == 0)
            {
                Logger?.Log("warn", $"Review mode could not load any tabs for queue '{queueName}'.");
                await DeactivateReviewModeAsync($"No review tabs could be loaded for '{queueName}'.", false, null);
                return;
            }

            // Subscribe to tab closed events
            _unsubscribeTabClosed = SubscribeTabClosed?.Invoke(OnReviewTabClosedByUser);

            // Apply layout
            ApplyLayout?.Invoke(review.Layout, _reviewSlots.Count);

            UpdateReviewStatus();

            Logger?.Log("info", $"Review mode active — {_reviewSlots.Count} tabs open");
        }

        /// <summary>
        /// Raises the session id first so any pending dequeue or effect sees a stale session, and
        /// unsubscribes before closing tabs so that closing them does not release items twice. It
        /// snapshots and clears the slots, closes the tabs, then releases all items in parallel;
        /// release failures are only logged. A null logMessage suppresses the closing log entry.
        /// </summary>
        private async Task DeactivateReviewModeAsync(string statusMessage = "Stopped.", bool isSuccess = true, string? logMessage = "Review mode stopped.")
        {
            _reviewSessionId++;
            _unsubscribeTabClosed?.Invoke();
            _unsubscribeTabClosed = null;

            var source = _source;
            var activeSlots = _reviewSlots.Values.ToList();
            _reviewSlots.Clear();
            foreach (var slot in activeSlots)
            {
                try { CloseTab?.Invoke(slot.TabId); }
                catch { }
            }

            if (source != null)
            {
                // Uses the source captured before any await, since _source is set to null further
                // down.
                await Task.WhenAll(activeSlots.Select(slot => ReleaseReviewItemAsync(source, slot.Item!, "Review stopped")));
            }

            if (_syncService != null)
            {
                _syncService.Dispose();
                _syncService = null;
            }

            ItemsGrid.ItemsSource = null;
            ItemsGrid.Columns.Clear();

            _isReviewMode = false;
            _isActive = false;
            _activeConfig = null;
            _activeQueueName = null;
            _source = null;

            ViewDropdown.IsEnabled = true;
            QueueDropdown.IsEnabled = true;
            StartButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;

            SetStatus(statusMessage, isSuccess);
            if (logMessage != null)
            {
                Logger?.Log(isSuccess ? "info" : "warn", logMessage);
            }
        }

        /// <summary>
        /// Replaces the tab's button set with one button per configured review action, each bound
        /// to this tab and item.
        /// </summary>
        private void SetReviewButtonsOnTab(string tabId, QueueItemRow item, QueueViewReviewConfig review)
        {
            var buttons = new List<TabActionButton>();
            foreach (var action in review.Buttons)
            {
                var capturedAction = action;
                var capturedItem = item;
                var capturedTabId = tabId;
                buttons.Add(new TabActionButton
                {
                    Label = action.Label,
                    Color = action.Color,
                    OnClick = () => ExecuteReviewAction(capturedAction, capturedTabId, capturedItem)
                });
            }
            SetTabActionButtons?.Invoke(tabId, buttons);
        }

        /// <summary>
        /// Ignores clicks for tabs that are no longer tracked or are already busy. It resolves the
        /// script, marks the slot busy and asks the host to run it; the result comes back through
        /// OnReviewActionCompleted on the UI thread.
        /// </summary>
        private void ExecuteReviewAction(QueueViewAction action, string tabId, QueueItemRow item)
        {
            if (!_reviewSlots.TryGetValue(tabId, out var slot) || slot.IsProcessing)
                return;

            if (string.IsNullOrEmpty(action.Script))
            {
                Logger?.Log("warn", $"Review mode: button '{action.Label}' has no script.");
                return;
            }

            var scriptPath = ResolveScriptPath(action.Script, _activeConfig?.BasePath);
            if (scriptPath == null)
            {
                var triedPaths = BuildTriedPaths(action.Script, _activeConfig?.BasePath);
                Logger?.Log("error", $"Review mode: script not found — tried: {triedPaths}");
                return;
            }

            // Set busy before the request so a double click cannot start a second script for the
            // same item.
            slot.IsProcessing = true;
            Logger?.Log("info", $"Review: {action.Label} on tab {tabId}");

            var capturedAction = action;
            ReviewActionScriptRequested?.Invoke(scriptPath, item, _activeQueueName ?? "", tabId, action.Label, success =>
            {
                Dispatcher.Invoke(() =>
                {
                    OnReviewActionCompleted(tabId, capturedAction, success);
                });
            });
        }

        /// <summary>
        /// A failed script frees the slot for another try; a successful one applies the effect
        /// without blocking the callback.
        /// </summary>
        private void OnReviewActionCompleted(string tabId, QueueViewAction action, bool success)
        {
            if (!_reviewSlots.TryGetValue(tabId, out var slot))
                return; // tab was closed during processing

            if (!success)
            {
                slot.IsProcessing = false;
                Logger?.Log("error", $"Review: {action.Label} failed on tab {tabId}");
                UpdateReviewStatus();
                return;
            }

            // Apply effect asynchronously
            _ = ApplyReviewActionEffectAsync(tabId, action);
        }

        /// <summary>
        /// Captures the session before awaiting. "remove" commits and counts the item, "next"
        /// releases it with a skip reason; both then refill the tab. "stay" and unknown effects
        /// only clear the busy flag.
        /// </summary>
        private async Task ApplyReviewActionEffectAsync(string tabId, QueueViewAction action)
        {
            var sessionId = _reviewSessionId;
            if (!_reviewSlots.TryGetValue(tabId, out var slot) || _source == null)
                return;

            try
            {
                switch (action.Effect.ToLowerInvariant())
                {
                    case "remove":
                        await _source.CommitAsync(slot.Item!);
                        // If review was stopped during the commit, the tab is left to the teardown
                        // already under way.
                        if (!IsCurrentReviewSession(sessionId))
                        {
                            return;
                        }

                        _reviewProcessedCount++;
                        Logger?.Log("info", $"Review: {action.Label} completed on tab {tabId}");
                        await RefillReviewSlotAsync(tabId, sessionId);
                        break;

                    case "next":
                        await _source.ReleaseAsync(slot.Item!, $"Review action '{action.Label}' skipped item");
                        if (!IsCurrentReviewSession(sessionId))
                        {
                            return;
                        }

                        Logger?.Log("info", $"Review: {action.Label} skipped item on tab {tabId}");
                        await RefillReviewSlotAsync(tabId, sessionId);
                        break;

                    case "stay":
                        slot.IsProcessing = false;
                        Logger?.Log("info", $"Review: {action.Label} completed on tab {tabId}");
                        UpdateReviewStatus();
                        break;

                    default:
                        slot.IsProcessing = false;
                        Logger?.Log("warn", $"Review mode: unknown effect '{action.Effect}'");
                        UpdateReviewStatus();
                        break;
                }
            }
            catch (Exception ex)
            {
                if (_reviewSlots.TryGetValue(tabId, out var currentSlot))
                {
                    currentSlot.IsProcessing = false;
                }
                Logger?.Log("error", $"Review: failed to apply '{action.Effect}' effect for {action.Label}: {ex.Message}");
                UpdateReviewStatus();
            }
        }

        /// <summary>
        /// Dequeues a replacement item for one tab. A stale session releases it again; an empty
        /// queue closes the tab and, when it was the last one, completes review mode.
        /// </summary>
        private async Task RefillReviewSlotAsync(string tabId, int sessionId)
        {
            if (!IsCurrentReviewSession(sessionId) || _source == null || _activeQueueName == null || _activeConfig?.Review == null)
            {
                return;
            }

            var review = _activeConfig.Review;
            var source = _source;
            var nextItem = await source.DequeueAsync();
            if (!IsCurrentReviewSession(sessionId))
            {
                if (nextItem != null)
                {
                    await ReleaseReviewItemAsync(source, nextItem, "Review stopped");
                }

                return;
            }
            if (nextItem == null)
            {
                // No more items — close this tab
                _reviewSlots.Remove(tabId);
                try { CloseTab?.Invoke(tabId); } catch { }

                Logger?.Log("info", $"Review: queue empty, closed tab {tabId}");

                if (_reviewSlots.Count == 0)
                {
                    OnReviewComplete();
                }
                else
                {
                    UpdateReviewStatus();
                }
                return;
            }

            // Update the slot with new item
            _reviewSlots[tabId] = new ReviewTabSlot { TabId = tabId, EntryId = nextItem.EntryId, Item = nextItem };

            // Update tab name
            var tabName = ApplyTabNameTemplate(review.TabName, nextItem);
            if (tabName != null)
                RenameTab?.Invoke(tabId, tabName);

            // Update buttons
            SetReviewButtonsOnTab(tabId, nextItem, review);

            // Navigate to new URL
            var url = ExtractUrlFromItem(nextItem, review.UrlField);
            if (url != null)
                NavigateTab?.Invoke(tabId, url);

            // Refreshes the active and remaining counts after the tab has its new item.
            UpdateReviewStatus();
        }

        /// <summary>
        /// Handles a user closing a review tab: the item goes back to the queue without being
        /// awaited, the slot is dropped, and closing the last tab completes the review.
        /// </summary>
        private void OnReviewTabClosedByUser(string tabId)
        {
            if (!_isReviewMode) return;
            if (!_reviewSlots.TryGetValue(tabId, out var slot)) return;

            if (_source != null)
            {
                _ = ReleaseReviewItemAsync(_source, slot.Item!, "Tab closed by user");
            }

            _reviewSlots.Remove(tabId);

            Logger?.Log("info", $"Review: tab {tabId} closed by user, item aborted back to queue.");

            if (_reviewSlots.Count == 0)
            {
                OnReviewComplete();
            }
            else
            {
                UpdateReviewStatus();
            }
        }

        /// <summary>
        /// Ends review mode after the last tab is gone; unlike the stop path there are no tabs or
        /// items left to release, so it only resets state and the UI and reports the processed
        /// count.
        /// </summary>
        private void OnReviewComplete()
        {
            _reviewSessionId++;
            _unsubscribeTabClosed?.Invoke();
            _unsubscribeTabClosed = null;
            _reviewSlots.Clear();
            _isReviewMode = false;
            _isActive = false;
            _activeConfig = null;
            _activeQueueName = null;
            _source = null;

            if (_syncService != null)
            {
                _syncService.Dispose();
                _syncService = null;
            }

            ItemsGrid.ItemsSource = null;
            ItemsGrid.Visibility = Visibility.Visible;

            ViewDropdown.IsEnabled = true;
            QueueDropdown.IsEnabled = true;
            StartButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;

            SetStatus($"Review complete. Processed: {_reviewProcessedCount}");
            Logger?.Log("info", $"Review mode complete — processed {_reviewProcessedCount} items.");
        }

        /// <summary>
        /// A captured id is current only while review mode is on and no newer start or stop has
        /// happened: after session 3 is stopped the id becomes 4, and checks with 3 fail.
        /// </summary>
        private bool IsCurrentReviewSession(int sessionId)
        {
            return _isReviewMode && _reviewSessionId == sessionId;
        }

        /// <summary>
        /// Aborts an item and logs any failure instead of throwing.
        /// </summary>
        private async Task AbortReviewItemAsync(IQueueSource source, QueueItemRow item, string reason)
        {
            try
            {
                await source.AbortAsync(item, reason);
            }
            catch (Exception ex)
            {
                Logger?.Log("error", $"Review mode: failed to abort item {item.EntryId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs instead of throwing, so teardown loops and the Task.WhenAll over all slots continue
        /// after one release fails.
        /// </summary>
        private async Task ReleaseReviewItemAsync(IQueueSource source, QueueItemRow item, string reason)
        {
            try
            {
                await source.ReleaseAsync(item, reason);
            }
            catch (Exception ex)
            {
                Logger?.Log("error", $"Review mode: failed to release item {item.EntryId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null rather than throwing, so a failing count only degrades the start-up logs.
        /// </summary>
        private async Task<int?> TryGetReviewPendingCountAsync(IQueueSource source)
        {
            try
            {
                return await source.CountAsync();
            }
            catch (Exception ex)
            {
                Logger?.Log("warn", "Review mode: failed to read queue count: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only sources that also implement IQueueSourceDiagnostics can report counts per state;
        /// all others give null.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, int>?> TryGetReviewStateCountsAsync(IQueueSource source)
        {
            if (source is not IQueueSourceDiagnostics diagnostics)
                return null;

            try
            {
                return await diagnostics.CountByStateAsync();
            }
            catch (Exception ex)
            {
                Logger?.Log("warn", "Review mode: failed to read queue state counts: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sorted by state name, so counts of pending=2 and done=5 print as "done=5, pending=2".
        /// </summary>
        private static string FormatQueueStateCounts(IReadOnlyDictionary<string, int> counts)
        {
            return string.Join(", ", counts
                .OrderBy(kv => kv.Key)
                .Select(kv => $"{kv.Key}={kv.Value}"));
        }

        /// <summary>
        /// async void so callers need not await it. The active count is read before the await, and
        /// if the count call fails the status shows 0 remaining.
        /// </summary>
        private async void UpdateReviewStatus()
        {
            var active = _reviewSlots.Count;
            int remaining = 0;
            try
            {
                if (_source != null)
                    remaining = await _source.CountAsync();
            }
            catch { }

            SetStatus($"Active: {active}  |  Processed: {_reviewProcessedCount}  |  Remaining: {remaining}");
        }

        /// <summary>
        /// Replaces each {word} placeholder with that field's value, or with the bare key when the
        /// field is missing or null: "Item {id} {x}" with id 42 and no x gives "Item 42 x". An
        /// empty template returns null.
        /// </summary>
        private static string? ApplyTabNameTemplate(string? template, QueueItemRow item)
        {
            if (string.IsNullOrEmpty(template)) return null;

            return Regex.Replace(template, @"\{(\w+)\}", match =>
            {
                var key = match.Groups[1].Value;
                if (item.Fields.TryGetValue(key, out var val) && val != null)
                    return val.ToString() ?? key;
                return key;
            });
        }
    }
}

/*
 * Lets the user browse a script work queue store in three segments: pending items, dead-lettered
 * items, and a per-queue inventory with a clear action. It also opens a separate queue console
 * window. Queue names come from the repository combined with the queues named in worker pool
 * definitions, and both filter combo boxes are rebuilt from that list. Worker definition changes
 * and selected operational events are funnelled into one gated refresh, posted at background
 * priority on the dispatcher, which reloads only the visible segment. The inventory loads off the
 * UI thread through an Rx pipeline in which a newer request replaces an older one, and a result is
 * applied only while its repository is still current. Subscriptions are made again on Loaded and
 * disposed on Unloaded.
 */
using Talletix.Data;
using Talletix.Services;
using Talletix.Scripting;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Talletix.Panels
{
    public partial class QueuePane : UserControl
    {
        /// <summary>
        /// Feeds the manage-view pipeline built in EnsureManageRefreshSubscription. Each request
        /// carries the repository and the declared queue names as they were when RefreshManageView
        /// ran.
        /// </summary>
        private readonly Subject<QueueManageRefreshRequest> _manageRefreshRequests = new();
        private IScriptQueueRepository? _repo;
        private QueueConsoleWindow? _queueConsoleWindow;
        private IQueueWorkerService? _workerService;
        private IOperationalEventBus? _operationalEvents;
        /// <summary>
        /// Holds the operational bus subscription. Null means not subscribed, which the Loaded
        /// handler checks so it can subscribe again after Unloaded disposed it.
        /// </summary>
        private CompositeDisposable? _operationalSubscriptions;
        private IDisposable? _manageRefreshSubscription;
        /// <summary>
        /// Acts as a 0/1 gate for ScheduleOperationalRefresh. While it is 1, a refresh is already
        /// posted, so further requests are dropped.
        /// </summary>
        private int _operationalRefreshScheduled;

        public IConsoleLogger? Logger { get; set; }

        public IQueueWorkerService? WorkerService
        {
            get => _workerService;
            set
            {
                // The old service is detached before the field is replaced, so it stops calling
                // into this pane. The refresh follows because the declared queue names may differ
                // with the new service.
                DetachWorkerServiceEvents();
                _workerService = value;
                AttachWorkerServiceEvents();
                ScheduleOperationalRefresh();
            }
        }

        public IWorkflowLedgerRepository? WorkflowLedgerRepository { get; set; }

        public IWorkflowLedgerDisplayConfigProvider? WorkflowLedgerDisplayConfig { get; set; }

        public IOperationalEventBus? OperationalEvents
        {
            get => _operationalEvents;
            set
            {
                // Assigning the same bus again keeps the existing subscription instead of
                // disposing it and building a new one.
                if (ReferenceEquals(_operationalEvents, value))
                {
                    return;
                }

                _operationalSubscriptions?.Dispose();
                _operationalSubscriptions = null;
                _operationalEvents = value;
                if (_operationalEvents is not null)
                {
                    SubscribeOperationalEvents(_operationalEvents);
                }
            }
        }

        public IScriptQueueRepository? QueueRepository
        {
            get => _repo;
            set
            {
                _repo = value;
                // Invoke runs the body on the UI thread and waits for it, so the setter may be
                // called from another thread and the controls are updated before it returns.
                Dispatcher.Invoke(() =>
                {
                    var hasRepository = _repo is not null;
                    if (!hasRepository)
                    {
                        EmptyStateLabel.Text = "Open a workspace to browse queues";
                        EmptyStateOverlay.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        EmptyStateOverlay.Visibility = Visibility.Collapsed;
                    }

                    // A panel is shown only when a repository is present and its own segment
                    // button is checked. Otherwise all three panels collapse behind the
                    // empty-state overlay.
                    ItemsPanel.Visibility = hasRepository && SegItems.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    DeadLetterPanel.Visibility = hasRepository && SegDeadLetter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                    ManagePanel.Visibility = hasRepository && SegManage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                    if (hasRepository)
                    {
                        RefreshQueueNames();
                        if (SegManage.IsChecked == true)
                        {
                            RefreshManageView();
                        }
                        return;
                    }

                    // With no repository, list sources are cleared and detail panels hidden, so
                    // data from the previous store is not left on screen.
                    ItemsListView.ItemsSource = null;
                    DeadLetterListView.ItemsSource = null;
                    QueueListView.ItemsSource = null;
                    ItemsDetailPanel.Visibility = Visibility.Collapsed;
                    DeadLetterDetailPanel.Visibility = Visibility.Collapsed;
                });
            }
        }

        public QueuePane()
        {
            InitializeComponent();
            // Also called on Loaded, because Unloaded disposes the pipeline. The null check inside
            // makes the repeat call harmless.
            EnsureManageRefreshSubscription();

            Loaded += (_, _) =>
            {
                EnsureManageRefreshSubscription();
                AttachWorkerServiceEvents();
                // Subscribes only when a bus is set and no live subscription exists, as after an
                // Unloaded. The OperationalEvents setter covers a bus assigned while the pane is
                // already loaded.
                if (_operationalEvents is not null && _operationalSubscriptions is null)
                {
                    SubscribeOperationalEvents(_operationalEvents);
                }
            };

            Unloaded += (_, _) =>
            {
                DetachWorkerServiceEvents();
                _operationalSubscriptions?.Dispose();
                _operationalSubscriptions = null;
                _manageRefreshSubscription?.Dispose();
                _manageRefreshSubscription = null;
            };
        }

        private void AttachWorkerServiceEvents()
        {
            if (_workerService is null)
            {
                return;
            }

            // Removing the handler before adding it keeps it from being attached twice when both
            // the setter and Loaded attach to the same service.
            _workerService.DefinitionsChanged -= OnWorkerDefinitionsChanged;
            _workerService.DefinitionsChanged += OnWorkerDefinitionsChanged;
        }

        private void DetachWorkerServiceEvents()
        {
            if (_workerService is not null)
            {
                _workerService.DefinitionsChanged -= OnWorkerDefinitionsChanged;
            }
        }

        private void OnWorkerDefinitionsChanged()
        {
            ScheduleOperationalRefresh();
        }

        private void SubscribeOperationalEvents(IOperationalEventBus events)
        {
            // Only events accepted by IsQueueRefreshEvent pass through CoalesceOperationalEvents
            // with a one-second TimeSpan. Each event that comes out still goes through the gate in
            // ScheduleOperationalRefresh.
            _operationalSubscriptions = new CompositeDisposable
            {
                events.ObserveAll()
                    .Where(IsQueueRefreshEvent)
                    .CoalesceOperationalEvents(TimeSpan.FromSeconds(1))
                    .Subscribe(_ => ScheduleOperationalRefresh())
            };
        }

        private static bool IsQueueRefreshEvent(IOperationalEvent evt)
        {
            // Queue events and worker pool and item lifecycle events count as queue-relevant. Any
            // other event type is filtered out and never causes a refresh.
            return evt is QueueOperationalEvent
                or WorkerPoolStartedEvent
                or WorkerPoolStoppedEvent
                or WorkerItemStartedEvent
                or WorkerItemCompletedEvent
                or WorkerItemFailedEvent
                or WorkerPoolPausedEvent
                or WorkerPoolResumedEvent;
        }

        private void ScheduleOperationalRefresh()
        {
            // Exchange returns the previous value. Example: three events arrive before the
            // dispatcher runs; the first sees 0, sets 1 and posts; the next two see 1 and return,
            // so only one refresh runs.
            if (Interlocked.Exchange(ref _operationalRefreshScheduled, 1) != 0)
            {
                return;
            }

            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    RefreshVisibleSurface();
                }
                finally
                {
                    // The reset sits in finally so that an exception in the refresh cannot leave
                    // the flag at 1, which would block every later scheduled refresh.
                    Volatile.Write(ref _operationalRefreshScheduled, 0);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Reloads the queue names first so both combo boxes hold current names and selections
        /// before the checked segment reads its selected queue.
        /// </summary>
        private void RefreshVisibleSurface()
        {
            if (_repo is null)
            {
                return;
            }

            // Without a repository nothing is reloaded; the QueueRepository setter has already
            // cleared the lists.
            RefreshQueueNames();
            if (SegItems.IsChecked == true)
            {
                RefreshItems();
            }
            else if (SegDeadLetter.IsChecked == true)
            {
                RefreshDeadLetter();
            }
            else if (SegManage.IsChecked == true)
            {
                RefreshManageView();
            }
        }

        public void CloseConsoleForWorkspaceBackup()
        {
            // Closing raises the window's Closed handler, which also clears the field, so the next
            // OpenQueueConsole creates a fresh window.
            _queueConsoleWindow?.Close();
            _queueConsoleWindow = null;
        }

        private void OpenConsole_Click(object sender, RoutedEventArgs e)
        {
            OpenQueueConsole(GetActiveQueueName());
        }

        private void OpenQueueConsole(string? selectedQueueName = null)
        {
            if (_repo is null)
            {
                return;
            }

            // One console window is reused. It is created lazily, owned by the window that hosts
            // this pane, and forgets itself when closed.
            if (_queueConsoleWindow is null)
            {
                _queueConsoleWindow = new QueueConsoleWindow
                {
                    Owner = Window.GetWindow(this)
                };
                _queueConsoleWindow.Closed += (_, _) => _queueConsoleWindow = null;
            }

            // Initialize runs on every open, even for an existing window, so the console picks up
            // the current repository, services and selected queue.
            _queueConsoleWindow.Initialize(
                _repo,
                WorkerService,
                WorkflowLedgerRepository,
                Logger,
                selectedQueueName,
                WorkflowLedgerDisplayConfig,
                _operationalEvents,
                QueueConsoleInitialFocus.Auto);

            if (_queueConsoleWindow.IsVisible)
            {
                _queueConsoleWindow.Activate();
            }
            else
            {
                _queueConsoleWindow.Show();
            }
        }

        private void Segment_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while any panel field is still null, which covers segment events raised
            // before all named elements are assigned.
            if (ItemsPanel is null || DeadLetterPanel is null || ManagePanel is null)
            {
                return;
            }

            var hasRepository = _repo is not null;
            ItemsPanel.Visibility = hasRepository && SegItems.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            DeadLetterPanel.Visibility = hasRepository && SegDeadLetter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ManagePanel.Visibility = hasRepository && SegManage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            if (hasRepository)
            {
                // Only the newly visible segment is reloaded. Hidden segments keep stale contents
                // until shown again.
                if (SegItems.IsChecked == true) RefreshItems();
                else if (SegDeadLetter.IsChecked == true) RefreshDeadLetter();
                else if (SegManage.IsChecked == true) RefreshManageView();
            }
        }

        private void ItemsQueueFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SegItems.IsChecked == true) RefreshItems();
        }

        private void ItemsRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshQueueNames();
            RefreshItems();
        }

        private void RefreshItems()
        {
            if (_repo is null) return;
            // An empty or missing selection clears the list and count instead of querying the
            // repository.
            var queueName = GetSelectedQueue(ItemsQueueFilter);
            if (string.IsNullOrEmpty(queueName))
            {
                ItemsListView.ItemsSource = null;
                ItemsCountLabel.Text = "";
                return;
            }

            try
            {
                // The label total comes from a separate Count call, not from the number of rows
                // listed here.
                var items = _repo.List(queueName, 0, 500).ToList();
                // The lambda increments row as ToList enumerates items in order, so displayed rows
                // are numbered 1, 2, 3 and so on.
                var row = 0;
                ItemsListView.ItemsSource = items.Select(i => QueueConsoleDisplayModelFactory.CreatePendingItemDisplay(i, ++row)).ToList();
                var total = _repo.Count(queueName);
                ItemsCountLabel.Text = $"{total} pending";
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the list keeps whatever it showed before.
                Logger?.Log("ERROR", "Failed to load queue items: " + ex.Message);
            }
        }

        private void ItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ItemsListView.SelectedItem is QueueItemDisplay display)
            {
                ItemsDetailPanel.Visibility = Visibility.Visible;
                // The enqueue time is shown in local form through the display model factory.
                ItemsDetailHeader.Text = $"Priority: {display.PriorityText}  |  Attempts: {display.AttemptsText}  |  Enqueued: {QueueConsoleDisplayModelFactory.FormatLocalDateTime(display.Item.EnqueuedAt)}";
                // Payload JSON is shown indented when it parses; otherwise the raw text is shown.
                ItemsDetailTextBox.Text = FormatJson(display.Item.JsonData);
            }
            else
            {
                ItemsDetailPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ItemsCopyData_Click(object sender, RoutedEventArgs e)
        {
            if (ItemsListView.SelectedItem is QueueItemDisplay display)
            {
                Clipboard.SetText(display.Item.JsonData);
            }
        }

        private void DeadLetterQueueFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SegDeadLetter.IsChecked == true) RefreshDeadLetter();
        }

        private void DeadLetterRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshQueueNames();
            RefreshDeadLetter();
        }

        private void RefreshDeadLetter()
        {
            if (_repo is null) return;
            // Uses the dead-letter filter, whose selection is independent of the items filter.
            var queueName = GetSelectedQueue(DeadLetterQueueFilter);
            if (string.IsNullOrEmpty(queueName))
            {
                DeadLetterListView.ItemsSource = null;
                DeadLetterCountLabel.Text = "";
                return;
            }

            try
            {
                var items = _repo.GetDeadLetterItems(queueName, 0, 500).ToList();
                DeadLetterListView.ItemsSource = items.Select(dl => new DeadLetterDisplay(dl)).ToList();
                // Unlike the items segment, this count is the size of the fetched list, not a
                // separate repository count.
                DeadLetterCountLabel.Text = $"{items.Count} dead-lettered";
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", "Failed to load dead letter items: " + ex.Message);
            }
        }

        private void DeadLetterListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DeadLetterListView.SelectedItem is DeadLetterDisplay display)
            {
                DeadLetterDetailPanel.Visibility = Visibility.Visible;
                var header = new System.Text.StringBuilder();
                header.Append($"ID: {display.DeadLetter.Id}  |  Attempts: {display.AttemptsText}");
                // The error segment is added only when there is text; a null LastError becomes an
                // empty string in the display model.
                if (!string.IsNullOrEmpty(display.LastError))
                {
                    header.Append($"  |  Error: {display.LastError}");
                }
                DeadLetterDetailHeader.Text = header.ToString();
                DeadLetterDetailTextBox.Text = FormatJson(display.DeadLetter.Item.JsonData);
            }
            else
            {
                DeadLetterDetailPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void RetryDeadLetter_Click(object sender, RoutedEventArgs e)
        {
            if (DeadLetterListView.SelectedItem is not DeadLetterDisplay display) return;
            RetryDeadLetterItem(display);
        }

        private void DetailRetryDeadLetter_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the list button, reached from the detail panel.
            if (DeadLetterListView.SelectedItem is not DeadLetterDisplay display) return;
            RetryDeadLetterItem(display);
        }

        private void RetryDeadLetterItem(DeadLetterDisplay display)
        {
            if (_repo is null) return;
            // The queue name is used only in the log message, but a missing selection still skips
            // the retry.
            var queueName = GetSelectedQueue(DeadLetterQueueFilter);
            if (string.IsNullOrEmpty(queueName)) return;
            try
            {
                _repo.RetryDeadLetterItem(display.DeadLetter.Id);
                Logger?.Log("INFO", $"Retried dead-letter item in queue '{queueName}'");
                // The list is reloaded so it shows the repository's state after the retry.
                RefreshDeadLetter();
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", "Retry failed: " + ex.Message);
            }
        }

        private void DeadLetterCopyData_Click(object sender, RoutedEventArgs e)
        {
            if (DeadLetterListView.SelectedItem is DeadLetterDisplay display)
            {
                Clipboard.SetText(display.DeadLetter.Item.JsonData);
            }
        }

        private void ManageRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshManageView();
        }

        private void RefreshManageView()
        {
            if (_repo is null) return;

            // Needed because Unloaded disposes the pipeline and sets it to null.
            EnsureManageRefreshSubscription();
            // Declared names are captured here on the UI thread so the background load never reads
            // the worker service.
            _manageRefreshRequests.OnNext(new QueueManageRefreshRequest(_repo, GetDeclaredQueueNames()));
        }

        private void EnsureManageRefreshSubscription()
        {
            if (_manageRefreshSubscription is not null)
            {
                return;
            }

            // The scheduler posts to this control's dispatcher so ApplyManageSnapshot touches
            // controls only on the UI thread.
            var scheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(Dispatcher));
            // Each request becomes a deferred background task. Switch subscribes to the newest one
            // and disposes the previous, which cancels its token, so a slow older load cannot
            // overwrite a newer result.
            _manageRefreshSubscription = _manageRefreshRequests
                .Select(request => Observable.FromAsync(cancellationToken => Task.Run(
                    () => LoadManageSnapshot(request, cancellationToken),
                    cancellationToken)))
                .Switch()
                .ObserveOn(scheduler)
                .Subscribe(ApplyManageSnapshot);
        }

        private static QueueManageSnapshot LoadManageSnapshot(QueueManageRefreshRequest request, CancellationToken cancellationToken)
        {
            try
            {
                var rows = QueueInventorySnapshotBuilder.Build(
                    request.Repository,
                    request.DeclaredQueueNames,
                    cancellationToken);

                return new QueueManageSnapshot(request.Repository, rows, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a cancelled load yields no snapshot. Any other
                // failure becomes a snapshot with no rows and the exception message.
                throw;
            }
            catch (Exception ex)
            {
                return new QueueManageSnapshot(request.Repository, Array.Empty<QueueInventorySnapshotRow>(), ex.Message);
            }
        }

        private void ApplyManageSnapshot(QueueManageSnapshot snapshot)
        {
            // Drops snapshots for a repository that has since been replaced, for example a load
            // that started before the workspace changed.
            if (!ReferenceEquals(snapshot.Repository, _repo))
            {
                return;
            }

            // On error the inventory list keeps its previous rows and only a log entry is written.
            if (snapshot.Error is not null)
            {
                Logger?.Log("ERROR", "Failed to refresh manage view: " + snapshot.Error);
                return;
            }

            QueueListView.ItemsSource = snapshot.Rows.Select(row => new QueueInfo
            {
                Name = row.Name,
                PendingCount = row.PendingCount,
                DeadCount = row.DeadLetterCount
            }).ToList();
            // The summary counts rows in the snapshot, one per queue built by the inventory
            // builder.
            ManageSummaryLabel.Text = $"{snapshot.Rows.Count} queues";
        }

        private void BrowseQueue_Click(object sender, RoutedEventArgs e)
        {
            // The sender must be a Button whose Tag holds the queue name string; anything else is
            // ignored.
            if (sender is not Button btn || btn.Tag is not string queueName) return;
            SegItems.IsChecked = true;
            // SelectQueue leaves the current selection unchanged if the name is not in the combo
            // box.
            SelectQueue(ItemsQueueFilter, queueName);
            RefreshItems();
        }

        private string? GetActiveQueueName()
        {
            // The Items and Dead Letter segments use their own filter. The Manage segment falls
            // back to the selected inventory row, and null opens the console with no queue chosen.
            if (SegItems.IsChecked == true) return GetSelectedQueue(ItemsQueueFilter);
            if (SegDeadLetter.IsChecked == true) return GetSelectedQueue(DeadLetterQueueFilter);
            if (QueueListView.SelectedItem is QueueInfo info) return info.Name;
            return null;
        }

        private void ClearQueue_Click(object sender, RoutedEventArgs e)
        {
            if (_repo is null) return;
            if (sender is not Button btn || btn.Tag is not string queueName) return;
            // The clear goes ahead only after the user answers Yes to the warning.
            var result = MessageBox.Show(
                $"Clear all items and dead-letter entries for queue '{queueName}'?",
                "Confirm Clear",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            try
            {
                _repo.Clear(queueName);
                Logger?.Log("INFO", $"Cleared queue '{queueName}'");
                // Both the inventory and the combo box name lists are refreshed after the clear.
                RefreshManageView();
                RefreshQueueNames();
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", "Clear failed: " + ex.Message);
            }
        }

        private string? GetSelectedQueue(ComboBox comboBox)
        {
            // Items hold the queue name as Content; any other selection yields null.
            if (comboBox.SelectedItem is ComboBoxItem item) return item.Content?.ToString();
            return null;
        }

        private void RefreshQueueNames()
        {
            if (_repo is null) return;
            try
            {
                // The empty catch below swallows any failure here, leaving the overlay and combo
                // boxes as they were.
                var names = QueueInventorySnapshotBuilder.ResolveQueueNames(_repo, GetDeclaredQueueNames()).ToList();

                // An empty name list shows the overlay with a hint even though a repository is
                // open.
                if (names.Count == 0)
                {
                    EmptyStateLabel.Text = "No queues yet. Use g.queue.enqueue() in a script to create a work queue.";
                    EmptyStateOverlay.Visibility = Visibility.Visible;
                }
                else
                {
                    EmptyStateOverlay.Visibility = Visibility.Collapsed;
                }

                SyncQueueComboBox(ItemsQueueFilter, names);
                SyncQueueComboBox(DeadLetterQueueFilter, names);
            }
            catch { }
        }

        private IReadOnlyList<string> GetDeclaredQueueNames()
        {
            // A null worker service yields no names. Blank queue names are dropped, but duplicates
            // are kept for ResolveQueueNames to handle.
            return (_workerService?.Definitions ?? Array.Empty<WorkerPoolDefinition>())
                .Select(definition => definition.Queue)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToArray();
        }

        private static void SyncQueueComboBox(ComboBox comboBox, List<string> names)
        {
            // The selection is saved as text because Items.Clear discards the selected item.
            // Example: "orders" selected and names ["billing", "orders"] gives index 1; if
            // "orders" is gone, index 0; with no names, nothing is selected.
            var selected = (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
            comboBox.Items.Clear();
            foreach (var n in names)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = n });
            }
            if (selected is not null)
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    if (comboBox.Items[i] is ComboBoxItem item && item.Content?.ToString() == selected)
                    {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }
            }
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private static void SelectQueue(ComboBox comboBox, string queueName)
        {
            // Matching is by exact, case-sensitive string equality; the first match wins.
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (comboBox.Items[i] is ComboBoxItem item && item.Content?.ToString() == queueName)
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
        }

        private static string FormatJson(string json)
        {
            try
            {
                // Parsing into a JsonElement and serializing with WriteIndented turns compact JSON
                // into multi-line text. Any parse failure falls back to the input unchanged.
                var element = JsonSerializer.Deserialize<JsonElement>(json);
                return JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Row model for the dead-letter list. Computed properties read the wrapped item each time
        /// they are accessed.
        /// </summary>
        private class DeadLetterDisplay
        {
            public DeadLetterItem DeadLetter { get; }
            /// <summary>
            /// Example: 3 attempts with MaxRetries 5 gives "3/5".
            /// </summary>
            public string AttemptsText => $"{DeadLetter.Item.Attempts}/{DeadLetter.Item.MaxRetries}";
            public string LastError => DeadLetter.Item.LastError ?? "";
            public string DeadLetteredText => QueueConsoleDisplayModelFactory.FormatLocalDateTime(DeadLetter.DeadLetteredAt);
            public string DataPreview { get; }

            public DeadLetterDisplay(DeadLetterItem dl)
            {
                DeadLetter = dl;
                // Longer data is cut to 77 characters plus "...", at most 80 characters.
                DataPreview = dl.Item.JsonData.Length > 80 ? dl.Item.JsonData[..77] + "..." : dl.Item.JsonData;
            }
        }

        /// <summary>
        /// Row model for the inventory list. Name is also what GetActiveQueueName returns for a
        /// selected row.
        /// </summary>
        private class QueueInfo
        {
            public string Name { get; set; } = "";
            public int PendingCount { get; set; }
            public int DeadCount { get; set; }
        }

        /// <summary>
        /// The result of a background inventory load. When Error is set, Rows is empty.
        /// </summary>
        private sealed record QueueManageSnapshot(
            IScriptQueueRepository Repository,
            IReadOnlyList<QueueInventorySnapshotRow> Rows,
            string? Error);

        /// <summary>
        /// Carries the repository so the snapshot can be matched against the current one when it
        /// arrives.
        /// </summary>
        private sealed record QueueManageRefreshRequest(
            IScriptQueueRepository Repository,
            IReadOnlyList<string> DeclaredQueueNames);
    }
}

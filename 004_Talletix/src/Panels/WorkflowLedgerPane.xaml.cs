/*
 * A WPF panel that lists workflow ledger runs from the repository, filtered by the workflow-name
 * text box and the status combo box. It also exports, imports and prunes ledger history, and opens
 * a single reusable console window for run operations. The list refreshes on user actions, when a
 * repository is assigned, and on ledger events from the operational bus. Those events are
 * coalesced over one second and marshalled to the dispatcher, with a flag so that only one queued
 * refresh is pending at a time. Each refresh re-selects the previously selected run by id. Event
 * subscriptions follow the OperationalEvents setter and the control's Loaded and Unloaded events.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Panels
{
    public partial class WorkflowLedgerPane : UserControl
    {
        /// <summary>
        /// Null means no workspace is open; every action and refresh returns early in that case.
        /// </summary>
        private IWorkflowLedgerRepository? _repo;
        private IScriptQueueRepository? _queueRepository;
        /// <summary>
        /// One console window is reused across opens; its Closed handler resets this field to null.
        /// </summary>
        private WorkflowLedgerConsoleWindow? _consoleWindow;
        private IOperationalEventBus? _operationalEvents;
        /// <summary>
        /// Holds the live bus subscription; null means not subscribed, which is what the Loaded
        /// handler checks before resubscribing.
        /// </summary>
        private CompositeDisposable? _operationalSubscriptions;
        /// <summary>
        /// Flag that is 0 when idle and 1 while a dispatcher refresh is queued or running; it is
        /// set with Interlocked so bus threads and the UI thread agree.
        /// </summary>
        private int _operationalRefreshScheduled;

        public IConsoleLogger? Logger { get; set; }
        public IWorkflowLedgerDisplayConfigProvider? WorkflowLedgerDisplayConfig { get; set; }

        public IOperationalEventBus? OperationalEvents
        {
            get => _operationalEvents;
            set
            {
                // Reassigning the same bus keeps the existing subscription rather than subscribing
                // twice.
                if (ReferenceEquals(_operationalEvents, value))
                {
                    return;
                }

                // The old subscription is disposed before switching, so events from a previous bus
                // stop triggering refreshes.
                _operationalSubscriptions?.Dispose();
                _operationalSubscriptions = null;
                _operationalEvents = value;
                if (_operationalEvents != null)
                {
                    SubscribeOperationalEvents(_operationalEvents);
                }
            }
        }

        public IScriptQueueRepository? QueueRepository
        {
            get => _queueRepository;
            set => _queueRepository = value;
        }

        public IWorkflowLedgerRepository? WorkflowLedgerRepository
        {
            get => _repo;
            set
            {
                _repo = value;
                // Invoke runs synchronously on the UI thread, because the setter touches controls
                // and may be called from elsewhere.
                Dispatcher.Invoke(() =>
                {
                    if (_repo == null)
                    {
                        // With no repository, the pane shows the overlay and empties the list,
                        // count and summary.
                        ShowEmptyState("Open a workspace to browse workflow ledger runs.");
                        ClearAll();
                        return;
                    }

                    LedgerContent.Visibility = Visibility.Visible;
                    EmptyStateOverlay.Visibility = Visibility.Collapsed;
                    RefreshRuns();
                });
            }
        }

        public WorkflowLedgerPane()
        {
            InitializeComponent();
            RunStatusFilter.SelectedIndex = 0;
            // Re-subscribes after an Unloaded dispose, but only if a bus is set and nothing is
            // already subscribed, which avoids a duplicate subscription when the setter subscribed
            // first.
            Loaded += (_, _) =>
            {
                if (_operationalEvents != null && _operationalSubscriptions == null)
                {
                    SubscribeOperationalEvents(_operationalEvents);
                }
            };
            // Dropping the subscription stops a detached pane from refreshing; Loaded restores it.
            Unloaded += (_, _) =>
            {
                _operationalSubscriptions?.Dispose();
                _operationalSubscriptions = null;
            };
        }

        private void SubscribeOperationalEvents(IOperationalEventBus events)
        {
            // Pipeline: all bus events, then only the two ledger event types, then coalescing over
            // a one-second window, then a refresh request. The callback may run off the UI thread,
            // so ScheduleOperationalRefresh marshals it.
            _operationalSubscriptions = new CompositeDisposable
            {
                events.ObserveAll()
                    .Where(IsWorkflowLedgerRefreshEvent)
                    .CoalesceOperationalEvents(TimeSpan.FromSeconds(1))
                    .Subscribe(_ => ScheduleOperationalRefresh())
            };
        }

        private static bool IsWorkflowLedgerRefreshEvent(IOperationalEvent evt)
        {
            return evt is WorkflowLedgerChangedEvent
                || evt is WorkflowLedgerOperationalEvent;
        }

        private void ScheduleOperationalRefresh()
        {
            // Exchange returns the previous value, so a 1 means a refresh is already queued and
            // this request is dropped. For example, three bursts arriving before the dispatcher
            // runs produce one refresh.
            if (Interlocked.Exchange(ref _operationalRefreshScheduled, 1) != 0)
            {
                return;
            }

            // Background priority lets input and rendering run before the refresh.
            _ = Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    RefreshRuns();
                }
                finally
                {
                    // Resetting in finally keeps a throwing refresh from leaving the flag at 1,
                    // which would block every later event-driven refresh.
                    Volatile.Write(ref _operationalRefreshScheduled, 0);
                }
            }, DispatcherPriority.Background);
        }

        public void CloseConsoleForWorkspaceBackup()
        {
            _consoleWindow?.Close();
            _consoleWindow = null;
        }

        public void ShowWorkflowEvidence(string workflowName, string? sampleItemId = null)
        {
            // The flow is to set the name filter, reset the status to the first entry, refresh,
            // then select the sample item's run and open the console on that item. Changing
            // SelectedIndex can itself fire SelectionChanged and a refresh before the explicit
            // one.
            Dispatcher.Invoke(() =>
            {
                if (_repo == null)
                {
                    return;
                }

                WorkflowFilterTextBox.Text = workflowName ?? "";
                RunStatusFilter.SelectedIndex = 0;
                RefreshRuns();

                if (!string.IsNullOrWhiteSpace(sampleItemId))
                {
                    var item = _repo.GetItemById(sampleItemId);
                    if (item?.RunId != null)
                    {
                        // The item's run is only found if it is in the freshly loaded list;
                        // otherwise the selection is cleared.
                        SelectRun(item.RunId);
                    }

                    // The console opens even when the item or its run was not found, receiving a
                    // null run id in that case.
                    OpenLedgerConsole(sampleItemId);
                }
            });
        }

        private void WorkflowFilterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Typing alone does not refresh; Enter applies the filter.
            if (e.Key == Key.Enter)
            {
                RefreshRuns();
            }
        }

        private void RunStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire while the named fields from InitializeComponent are still
            // unset; the guard skips the refresh then.
            if (RunsListView != null)
            {
                RefreshRuns();
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshRuns();
        }

        private void OpenLedgerConsole_Click(object sender, RoutedEventArgs e)
        {
            OpenLedgerConsole();
        }

        private void OpenSelectedRun_Click(object sender, RoutedEventArgs e)
        {
            OpenLedgerConsole();
        }

        private void RunsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenLedgerConsole();
        }

        /// <summary>
        /// The window is created once and then re-initialized on every call with the current
        /// repository, selection, sample item and services, so reopening reflects the present
        /// selection.
        /// </summary>
        private void OpenLedgerConsole(string? sampleItemId = null)
        {
            if (_repo == null)
            {
                return;
            }

            var selectedRunId = (RunsListView.SelectedItem as WorkflowLedgerRunDisplay)?.Run.Id;
            if (_consoleWindow == null)
            {
                // Owner keeps the console above this pane's window and closes it along with that
                // window.
                _consoleWindow = new WorkflowLedgerConsoleWindow
                {
                    Owner = Window.GetWindow(this)
                };
                // A closed WPF window cannot be shown again, so clearing the field makes the next
                // open create a fresh one.
                _consoleWindow.Closed += (_, _) => _consoleWindow = null;
            }

            _consoleWindow.Initialize(
                _repo,
                Logger,
                selectedRunId,
                sampleItemId,
                WorkflowLedgerDisplayConfig,
                _queueRepository,
                _operationalEvents);
            // A hidden window is shown; an already visible one is brought to the front instead.
            if (!_consoleWindow.IsVisible)
            {
                _consoleWindow.Show();
            }
            else
            {
                _consoleWindow.Activate();
            }
        }

        private void SelectRun(string runId)
        {
            // If no loaded row has this id, FirstOrDefault yields null and the selection is
            // cleared.
            RunsListView.SelectedItem = RunsListView.Items.OfType<WorkflowLedgerRunDisplay>()
                .FirstOrDefault(display => display.Run.Id == runId);
        }

        private void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_repo == null)
            {
                return;
            }

            var workflowName = CurrentWorkflowFilter();
            // The current filter both scopes the export and names the file; for example,
            // "build/nightly" becomes "build-nightly.workflow-ledger.json".
            var suggestedName = workflowName == null ? "workflow-ledger" : SanitizeFileName(workflowName);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = suggestedName + ".workflow-ledger.json",
                Filter = "Workflow Ledger JSON (*.workflow-ledger.json)|*.workflow-ledger.json|JSON files (*.json)|*.json|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".workflow-ledger.json"
            };

            // ShowDialog returns bool?, and both cancel (false) and null abort.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            try
            {
                // Events and artifacts are included, and Take is set to 1000.
                var export = _repo.ExportHistory(new WorkflowLedgerExportOptions
                {
                    WorkflowName = workflowName,
                    IncludeEvents = true,
                    IncludeArtifacts = true,
                    Take = 1000
                });
                var json = JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces any existing file at the chosen path.
                File.WriteAllText(dialog.FileName, json);
                Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatExportSummary(export));
            }
            catch (Exception ex)
            {
                // Export failures are only logged; the user gets no message box.
                Logger?.Log("ERROR", "Failed to export workflow ledger history: " + ex.Message);
            }
        }

        private void ImportHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_repo == null)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Workflow Ledger JSON (*.workflow-ledger.json)|*.workflow-ledger.json|JSON files (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(dialog.FileName);
                // Property names match case-insensitively, and a JSON literal null is turned into
                // an exception so it lands in the catch.
                var export = JsonSerializer.Deserialize<WorkflowLedgerExport>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? throw new InvalidOperationException("Invalid workflow ledger export JSON.");
                var result = _repo.ImportHistory(export);
                var message = WorkflowLedgerMutationHelper.FormatImportSummary(result);
                Logger?.Log("INFO", message);
                MessageBox.Show(message, "Workflow Ledger Import", MessageBoxButton.OK, MessageBoxImage.Information);
                // Refreshing after the import lets the imported runs appear.
                RefreshRuns();
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", "Failed to import workflow ledger history: " + ex.Message);
            }
        }

        private void PruneHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_repo == null)
            {
                return;
            }

            // The dialog is prefilled with the current workflow filter.
            var dialog = new WorkflowLedgerRetentionDialog(CurrentWorkflowFilter())
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var options = new WorkflowLedgerRetentionOptions
            {
                WorkflowName = dialog.WorkflowName,
                OlderThanUtc = DateTime.UtcNow.AddDays(-dialog.OlderThanDays),
                IncludeStandaloneTerminalItems = dialog.IncludeStandaloneTerminalItems,
                Vacuum = dialog.Vacuum
            };

            try
            {
                // The same options object feeds both the preview and the prune, so the confirmed
                // counts and the deletion use one cutoff. Nothing is pruned unless the user
                // answers Yes.
                var preview = _repo.PreviewRetention(options);
                var confirmation = WorkflowLedgerMutationHelper.BuildRetentionConfirmation(preview, dialog.Vacuum);
                if (MessageBox.Show(confirmation, "Confirm Workflow Ledger Prune", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                var result = _repo.PruneRetention(options);
                Logger?.Log("INFO", WorkflowLedgerMutationHelper.FormatRetentionResult(result));
                RefreshRuns();
            }
            catch (Exception ex)
            {
                Logger?.Log("ERROR", "Failed to prune workflow ledger history: " + ex.Message);
            }
        }

        private void RunsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RunsListView.SelectedItem is WorkflowLedgerRunDisplay display)
            {
                // Restoring the selection inside RefreshRuns fires this handler, which overwrites
                // the launcher summary set moments earlier.
                LauncherSummaryLabel.Text = $"Selected: {display.WorkflowName} / {display.Status} / {display.StartedText}. Open Console for run operations.";
            }
        }

        private void RefreshRuns()
        {
            if (_repo == null)
            {
                return;
            }

            try
            {
                // The selected id is captured before ItemsSource is replaced, because the new
                // source drops the selection; it is restored by id below.
                var selectedRunId = (RunsListView.SelectedItem as WorkflowLedgerRunDisplay)?.Run.Id;
                var workflowName = CurrentWorkflowFilter();
                // A selected item without a ComboBoxItem string Tag, or with a blank one, applies
                // no status filter.
                string? statusFilter = RunStatusFilter.SelectedItem is ComboBoxItem { Tag: string tag } && !string.IsNullOrWhiteSpace(tag)
                    ? tag
                    : null;
                // The summary is computed first; it is later replaced when there are no runs or
                // when a restored selection fires SelectionChanged.
                RefreshLauncherSummary(workflowName);
                var runs = _repo.ListRuns(workflowName, statusFilter, 0, 100)
                    .Select(WorkflowLedgerDisplayModelFactory.CreateRunDisplay)
                    .ToList();
                RunsListView.ItemsSource = runs;
                RunCountLabel.Text = $"{runs.Count} runs";

                // An empty result still replaces ItemsSource with an empty list before the overlay
                // is shown.
                if (runs.Count == 0)
                {
                    ShowEmptyState("No workflow ledger runs match the current filters.");
                    LauncherSummaryLabel.Text = "No workflow ledger runs match the current filters.";
                }
                else
                {
                    LedgerContent.Visibility = Visibility.Visible;
                    EmptyStateOverlay.Visibility = Visibility.Collapsed;
                    // The previous run is re-selected only if it is still in the new list;
                    // otherwise the selection is cleared and nothing is scrolled.
                    var selected = selectedRunId == null
                        ? null
                        : runs.FirstOrDefault(r => r.Run.Id == selectedRunId);
                    RunsListView.SelectedItem = selected;
                    if (selected != null)
                    {
                        RunsListView.ScrollIntoView(selected);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; if the repository call throws, the previous list and
                // count remain displayed.
                Logger?.Log("ERROR", "Failed to load workflow ledger runs: " + ex.Message);
            }
        }

        private void RefreshLauncherSummary(string? workflowName)
        {
            if (_repo == null)
            {
                return;
            }

            // The overview uses the same workflow filter as the list, the current UTC time, and an
            // AttentionTake of 50.
            var overview = _repo.GetOverview(new WorkflowLedgerOverviewQuery
            {
                WorkflowName = workflowName,
                NowUtc = DateTime.UtcNow,
                AttentionTake = 50
            });
            LauncherSummaryLabel.Text = WorkflowLedgerDisplayModelFactory.BuildLauncherSummary(overview);
        }

        private void ShowEmptyState(string message)
        {
            EmptyStateMessage.Text = message;
            EmptyStateOverlay.Visibility = Visibility.Visible;
            LedgerContent.Visibility = Visibility.Collapsed;
        }

        private void ClearAll()
        {
            RunsListView.ItemsSource = null;
            RunCountLabel.Text = "";
            LauncherSummaryLabel.Text = "";
        }

        private string? CurrentWorkflowFilter()
        {
            // Whitespace-only text means no filter; other text is trimmed.
            return string.IsNullOrWhiteSpace(WorkflowFilterTextBox.Text) ? null : WorkflowFilterTextBox.Text.Trim();
        }

        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid character is replaced one-for-one with '-', so the length is preserved.
            return new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        }

        private void CopyRunId_Click(object sender, RoutedEventArgs e)
        {
            if (RunsListView.SelectedItem is WorkflowLedgerRunDisplay display)
            {
                Clipboard.SetText(display.Run.Id);
            }
        }

        private void CopyRunMetadata_Click(object sender, RoutedEventArgs e)
        {
            if (RunsListView.SelectedItem is WorkflowLedgerRunDisplay display)
            {
                // The metadata JSON is passed through FormatJson before it is copied.
                Clipboard.SetText(WorkflowLedgerDisplayModelFactory.FormatJson(display.Run.MetadataJson));
            }
        }

    }
}

/*
 * Handles the main window's menu commands, notification and approval badges, toast popups, step
 * and sequence editing, and the secrets pane. Handlers for service events marshal onto the
 * window's dispatcher with InvokeAsync before touching controls, and badge counts are clamped to
 * "99+". Step edits go through _stepManager, and each one is followed by UpdateStepCount so the
 * status bar shows the current position against the total. Secrets-pane events are routed by
 * secret type to modal dialogs, and each dialog writes through _secretsService. After a save the
 * code either patches the edited SecretViewModel in place or rebuilds the whole list, and S3 and
 * Elasticsearch changes also drop cached clients by connection name.
 */
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Talletix.Actions;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using Talletix.RemoteOps;
using Talletix.Panels;

namespace Talletix
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged, IPaneManager, IPickerProvider
    {
        private void MenuDevSaveViewSchema_Click(object? sender, RoutedEventArgs e)
        {
            // Save under the current workspace's views folder so editors can reference it by relative path.
            var workspaceRoot = _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory;
            // Without an open workspace the schema lands under the application's own folder
            // instead, in a "views" subfolder there.
            var viewsDir = Path.Combine(workspaceRoot, "views");
            // CreateDirectory does nothing when the folder already exists, so this is needed only
            // on the first save into a workspace.
            Directory.CreateDirectory(viewsDir);
            // The source is the copy shipped beside the executable in its Scripting folder, not a
            // file from the workspace.
            var sourceSchema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripting", "queue-view.schema.json");
            var targetSchema = Path.Combine(viewsDir, "queue-view.schema.json");
            // overwrite: true replaces any schema saved earlier, so re-running the command
            // refreshes it to the shipped version.
            File.Copy(sourceSchema, targetSchema, overwrite: true);
            AppendToConsole("INFO", $"Queue view schema saved to: {targetSchema}");
        }

        private void MenuDevSaveToolsSchema_Click(object? sender, RoutedEventArgs e)
        {
            // The workspace-or-application-folder fallback matches the view schema handler, and
            // the copying itself is left to the registry, which returns the path it wrote.
            var workspaceRoot = _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory;
            var targetPath = Services.WorkspaceToolRegistry.CopySchemaTo(workspaceRoot);
            AppendToConsole("INFO", $"Tools schema saved to: {targetPath}");
        }

        private void MenuDevSaveQueuesSchema_Click(object? sender, RoutedEventArgs e)
        {
            var workspaceRoot = _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory;
            var sourceSchema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripting", "queues.schema.json");
            // Unlike the view schema, the queues schema goes straight into the workspace root
            // rather than a "views" subfolder.
            var targetSchema = Path.Combine(workspaceRoot, "queues.schema.json");
            File.Copy(sourceSchema, targetSchema, overwrite: true);
            AppendToConsole("INFO", $"Queues schema saved to: {targetSchema}");
        }

        private void MenuKeyboardShortcuts_Click(object? sender, RoutedEventArgs e)
        {
            // The reference window is built from the live command registry, so it lists whatever
            // commands are registered when it opens.
            var reference = new ShortcutReference(_commandRegistry)
            {
                Owner = this
            };
            // ShowDialog blocks this handler until the window closes, and Owner keeps it tied to
            // the main window.
            reference.ShowDialog();
        }

        private void MenuOpenAppFolder_Click(object? sender, RoutedEventArgs e)
        {
            // AppContext.BaseDirectory is the folder the running application was loaded from.
            System.Diagnostics.Process.Start("explorer.exe", AppContext.BaseDirectory);
        }

        private void MenuOpenDataFolder_Click(object? sender, RoutedEventArgs e)
        {
            // Builds the per-user roaming application data path with a "Talletix" subfolder; the
            // folder is handed to Explorer without checking that it exists.
            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talletix");
            System.Diagnostics.Process.Start("explorer.exe", appData);
        }

        private void MenuOpenSourceLicenses_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenSourceDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void MenuAbout_Click(object? sender, RoutedEventArgs e)
        {
            // The version shown is the executing assembly's version, so it follows the build
            // rather than any setting.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            MessageBox.Show(
                $"Talletix v{version}\n\n.NET {Environment.Version}\nOS: {Environment.OSVersion}\n\nIcon by Streamline (streamlinehq.com)",
                "About Talletix",
                MessageBoxButton.OK,
                MessageBoxImage.None);
        }

        private void MenuSetupWizard_Click(object? sender, RoutedEventArgs e)
        {
            ShowFirstRunWizard();
        }

        private void MenuMcpSetup_Click(object? sender, RoutedEventArgs e)
        {
            // The wizard gets the shared settings, API server and audit service, so anything it
            // changes is visible to the rest of the window once it closes.
            var wizard = new McpSetupWizard(_appSettings, _hostedApiServer, _mcpAuditService) { Owner = this };
            wizard.ShowDialog();

            // Re-apply settings and update badge after wizard closes
            ApplyMcpSettings();
            // Settings are re-applied before the badge is set, because IsRunning is read only
            // after ApplyMcpSettings has had its chance to start or stop the server.
            McpStatusBadge.Visibility = _hostedApiServer.IsRunning ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip is refreshed only while the server runs; a collapsed badge keeps
            // whatever tooltip it had.
            if (_hostedApiServer.IsRunning)
                UpdateMcpTooltip();
        }

        private void OnApprovalQueueChanged(object? sender, EventArgs e)
        {
            // PendingCount is read inside the dispatched callback, so the badge shows the count
            // when the UI thread runs this and not when the event was raised.
            Dispatcher.InvokeAsync(() =>
            {
                var pending = _mcpApprovalQueue.PendingCount;
                UpdateApprovalPendingBadge(pending);
                // Notifies only on the move from none pending to some. For example, 0 to 2 adds
                // one notice reading "2 approval requests waiting." A move from 2 to 3 adds
                // nothing. Going 3, then 0, then 1 notifies again, because the zero was stored in
                // between.
                if (_lastApprovalPendingCount == 0 && pending > 0)
                {
                    _notificationService.Add(
                        Models.NotificationType.Error,
                        "MCP Approval Pending",
                        $"{pending} approval request{(pending == 1 ? "" : "s")} waiting.",
                        Models.NotificationSeverity.Warning,
                        "Open",
                        () => ToggleAnchorable(ApprovalCenterAnchorable, true));
                }
                // Stored on the UI thread after the comparison, so the next change is judged
                // against this count.
                _lastApprovalPendingCount = pending;
            });
        }

        private void UpdateApprovalPendingBadge(int count)
        {
            // Zero or a negative count hides the badge and also clears its text, so a stale number
            // cannot show if it is made visible elsewhere.
            if (count <= 0)
            {
                ApprovalPendingBadge.Visibility = Visibility.Collapsed;
                ApprovalPendingCount.Text = "";
            }
            else
            {
                ApprovalPendingBadge.Visibility = Visibility.Visible;
                // Caps the label at two digits: 7 shows "7", 99 shows "99", and 150 shows "99+".
                ApprovalPendingCount.Text = count > 99 ? "99+" : count.ToString();
            }
        }

        /// <summary>
        /// Clicking the badge always shows the approval pane instead of toggling it closed.
        /// </summary>
        private void ApprovalPendingBadge_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ToggleAnchorable(ApprovalCenterAnchorable, show: true);

        /// <summary>
        /// Receives each new notification from the service and hands UI work to the dispatcher.
        /// </summary>
        private void OnNotificationAdded(Models.AppNotification notification)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The badge is refreshed from the service's own unread count rather than by
                // counting events here.
                UpdateNotificationBadge(_notificationService.GetUnreadCount());
                // No toast appears while the notification flyout is open, since the new entry can
                // be seen there; the badge still updates.
                if (!NotificationFlyoutPopup.IsOpen)
                    ShowToast(notification);
            });
        }

        private void OnUnreadCountChanged(int count)
        {
            // Only marshals the count to the UI thread; UpdateNotificationBadge does the display
            // work.
            Dispatcher.InvokeAsync(() => UpdateNotificationBadge(count));
        }

        private void UpdateNotificationBadge(int count)
        {
            // Unlike the approval badge, hiding this one leaves the old count text in place; it is
            // overwritten the next time the count is positive.
            if (count <= 0)
            {
                NotificationBadge.Visibility = Visibility.Collapsed;
            }
            else
            {
                NotificationBadge.Visibility = Visibility.Visible;
                NotificationBadgeCount.Text = count > 99 ? "99+" : count.ToString();
            }
        }

        private void ShowToast(Models.AppNotification notification)
        {
            // Success and Task notifications get fixed icon glyphs and colours; any other type
            // uses one glyph, coloured red for Error severity and blue otherwise.
            switch (notification.Type)
            {
                case Models.NotificationType.Success:
                    ToastIcon.Text = "\uE735";
                    // FindResource throws if the brush key is not defined in the resource lookup
                    // chain, so these theme keys must exist.
                    ToastIcon.Foreground = (Brush)FindResource("AccentGreen");
                    break;
                case Models.NotificationType.Task:
                    ToastIcon.Text = "\uE82F";
                    ToastIcon.Foreground = (Brush)FindResource("AccentOrange");
                    break;
                default:
                    ToastIcon.Text = "\uE946";
                    ToastIcon.Foreground = notification.Severity == Models.NotificationSeverity.Error
                        ? (Brush)FindResource("AccentRed")
                        : (Brush)FindResource("AccentBlue");
                    break;
            }

            ToastTitle.Text = notification.Title;
            ToastBody.Text = notification.Body;
            // Collapsing an empty body stops the toast reserving blank space under the title.
            ToastBody.Visibility = string.IsNullOrEmpty(notification.Body) ? Visibility.Collapsed : Visibility.Visible;

            NotificationToastPopup.IsOpen = true;

            // The previous timer is stopped before a new one replaces it. Otherwise an earlier
            // toast's tick could close this toast before its own 5 seconds are up.
            _toastDismissTimer?.Stop();
            _toastDismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _toastDismissTimer.Tick += (s, e) =>
            {
                // The tick stops the field's timer and closes the popup, so each toast closes
                // once, 5 seconds after it was last shown.
                _toastDismissTimer.Stop();
                NotificationToastPopup.IsOpen = false;
            };
            _toastDismissTimer.Start();
        }

        private void ToastDismiss_Click(object? sender, RoutedEventArgs e)
        {
            // Stopping the timer on manual dismissal keeps a pending tick from firing later.
            _toastDismissTimer?.Stop();
            NotificationToastPopup.IsOpen = false;
        }

        private void NotificationBellToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt before the popup opens so it never shows stale entries.
            RefreshNotificationFlyout();
            NotificationFlyoutPopup.IsOpen = true;
        }

        private void NotificationBellToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Closing the popup here also raises its Closed event, which sets IsChecked to false;
            // the toggle is already false, so this does not loop back.
            NotificationFlyoutPopup.IsOpen = false;
        }

        private void NotificationFlyoutPopup_Closed(object? sender, EventArgs e)
        {
            // Keeps the bell toggle in step when the popup closes by any route, so the next click
            // opens it rather than only unchecking.
            NotificationBellToggle.IsChecked = false;
        }

        private void RefreshNotificationFlyout()
        {
            // ToList takes a snapshot, so the flyout gets a fixed list rather than a live query
            // over the service's store.
            NotificationFlyout.Populate(_notificationService.GetAll().ToList());
        }

        // ── Achievement notifications ─────────────────────────────────────────────

        private void OnChecklistFlagForNotification(string flag)
        {
            // Flags with no entry in the achievement map are ignored silently.
            if (!_achievementMap.TryGetValue(flag, out var achievement)) return;
            // The marker is written to app settings before the notification is added, so each
            // achievement is announced once per settings store even if the flag is raised again.
            var markerKey = $"Achievement_{flag}";
            if (_appSettings.Get(markerKey) is not null) return; // already fired
            _appSettings.Set(markerKey, "1");
            // Item1 and Item2 fill the title and body positions, as the title and body do in the
            // approval notice above; no action label or callback is attached.
            _notificationService.Add(Models.NotificationType.Success, achievement.Item1, achievement.Item2, Models.NotificationSeverity.Info, null, null);
        }

        // ===== Steps Pane Event Wiring =====

        private void WireStepsPaneEvents()
        {
        }

        private void BindStepsList()
        {
        }

        private void UpdateStepCount()
        {
            // The playback index is zero-based and the display is one-based: index 2 with five
            // steps shows step 3 of 5.
            StatusBar.SetStepCount(_playbackManager.State.CurrentStepIndex + 1, _stepManager.Steps.Count);
        }

        /// <summary>
        /// Adds a script step with placeholder Lua, then opens it in an editor tab.
        /// </summary>
        private void AddNewScriptStep()
        {
            var step = new ActionStep
            {
                Type = ActionStepType.RunScript,
                Description = "New script",
                Script = "-- Enter your script here\n"
            };
            _stepManager.Add(step);

            // Open the script in a new tab for editing
            var stepIndex = _stepManager.Steps.Count; // 1-based index
            // The tab is keyed by the step object plus a position; with three steps already
            // present, the count read after Add gives 4 for a step placed at the end.
            _scriptDocumentManager.OpenScript(step, stepIndex);
        }

        private void ClearAllSteps()
        {
            // An empty list returns before any prompt is shown.
            if (_stepManager.Steps.Count == 0) return;

            var result = MessageBox.Show("Clear all steps?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                _stepManager.Clear();
                // Playback is reset together with the step list so its position no longer refers
                // to steps that were removed.
                _playbackManager.Reset();
                // Refreshes the status bar so the cleared count shows at once.
                UpdateStepCount();
            }
        }

        private void DuplicateStep(ActionStep step)
        {
            // Copies every listed field except Id. The delete and move handlers address steps by
            // Id, so the copy must not carry the original's.
            var copy = new ActionStep
            {
                Type = step.Type,
                Selector = step.Selector,
                SelectorType = step.SelectorType,
                Value = step.Value,
                Key = step.Key,
                Description = step.Description + " (copy)",
                TimeoutMs = step.TimeoutMs,
                Optional = step.Optional,
                ExpectedText = step.ExpectedText,
                ExpectedCount = step.ExpectedCount,
                Script = step.Script,
                SequenceId = step.SequenceId,
                MatchByUrl = step.MatchByUrl
            };
            // Refreshes the status-bar count after the copy is added.
            _stepManager.Add(copy);
            UpdateStepCount();
        }

        private void DeleteStep(ActionStep step)
        {
            // Removal is by Id, not by reference or position, so the step passed in only has to
            // carry the right Id.
            _stepManager.Remove(step.Id);
            UpdateStepCount();
        }

        private void MoveStepUp(ActionStep step)
        {
            // The total does not change on a move, but the count is refreshed the same way after
            // every edit.
            _stepManager.MoveUp(step.Id);
            UpdateStepCount();
        }

        private void MoveStepDown(ActionStep step)
        {
            _stepManager.MoveDown(step.Id);
            UpdateStepCount();
        }

        private void CopyStepAsLua(ActionStep step)
        {
            // Generates the snippet for this single step and replaces the clipboard text with it;
            // the status bar confirms the copy.
            var lua = LuaCodeGenerator.GenerateFromStep(step, 0);
            Clipboard.SetText(lua);
            StatusBar.SetContext("Lua code copied to clipboard");
        }

        // ===== Sequences =====

        private void SaveSequence(string name)
        {
            // An empty step list is refused with a warning notice, so no empty sequence is
            // written.
            if (_stepManager.Steps.Count == 0)
            {
                _notificationService.Add(Models.NotificationType.Error, "Save Sequence", "No steps to save.", Models.NotificationSeverity.Warning, null, null);
                return;
            }

            // Generate URL pattern from current browser page
            var browserUrl = _browserTabManager?.GetActiveTab()?.Url ?? string.Empty;
            // The current page address becomes a URL pattern stored with the sequence. With no tab
            // manager, no active tab or no URL, an empty string is passed to the pattern
            // generator.
            var urlPattern = _listingDiscovery.GenerateUrlPattern(browserUrl);

            // Saving goes through the discovery service together with the current step list.
            _listingDiscovery.SaveSequence(name, urlPattern, _stepManager.Steps);
            StatusBar.SetContext($"Sequence '{name}' saved");
        }

        private void WireSequencesPaneEvents()
        {
        }

        private void BindSequencesList()
        {
        }

        private async System.Threading.Tasks.Task LoadSequenceAsync(ActionSequence sequence)
        {
            // Order matters: the step list is loaded first, then the playback manager and view
            // model are each awaited in turn. UpdateStepCount runs last, so it reads the loaded
            // steps and the reset playback position.
            _stepManager.Load(sequence.Steps);
            await _playbackManager.LoadSequenceAsync(sequence);
            await _playbackViewModel.LoadSequenceAsync(sequence);
            UpdateStepCount();
            StatusBar.SetContext($"Loaded sequence '{sequence.Name}'");
        }


        private void DeleteSequence(ActionSequence sequence)
        {
            var result = MessageBox.Show(
                $"Delete sequence '{sequence.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only an explicit Yes deletes; closing the box or choosing No leaves the sequence
            // alone.
            if (result == MessageBoxResult.Yes)
            {
                // Deletion is by Id through the discovery service.
                _listingDiscovery.DeleteSequence(sequence.Id);
            }
        }

        // ===== Companies Pane Event Wiring =====

        private void WireCompaniesPaneEvents()
        {
        }

        private async System.Threading.Tasks.Task MarkPortalBrowsedAsync(CompanyCareerPortal portal)
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task LoadPortalsAsync()
        {
            // The status line reports the portal count only when loading succeeded and shows a
            // failure message otherwise.
            var success = await _listingDiscovery.LoadPortalsAsync();
            if (success)
            {
                StatusBar.SetContext($"Loaded {_listingDiscovery.Portals.Count} company portals");
            }
            else
            {
                StatusBar.SetContext("Failed to load portals");
            }
        }

        // ===== Jobs tab =====

        private void WireJobsPaneEvents()
        {
        }

        private async System.Threading.Tasks.Task LoadJobsAsync()
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task VerifyJobAsync(global::Job job)
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private async System.Threading.Tasks.Task ArchiveJobAsync(global::Job job)
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private void OnJobCategoryChanged(object sender, global::Category category)
        {
        }

        private void StartJobQueue()
        {
        }

        private void StopJobQueue()
        {
        }

        private void SkipCurrentJob()
        {
            // Delegates to the validation service, which owns the queue position.
            _jobValidation.SkipCurrentJob();
        }

        private void OnJobCompleted(global::Job? nextJob)
        {
        }

        private void OnQueueExhausted()
        {
        }

        private void OnJobValidationProgressChanged(JobValidationProgress progress)
        {
        }

        // ===== Person Research / Discovery =====

        private void OnDiscoveryProgressChanged(DiscoveryProgress progress)
        {
        }

        // ===== Secrets Manager =====

        private void WireSecretsPaneEvents()
        {
            // Each pane event is attached once here, and the add requests pass null so each dialog
            // opens in add mode. Calling this method a second time would attach every handler
            // again and open each dialog twice.
            _secretsPane.AddRequested += (s, e) => ShowSecretEditDialog(null);
            _secretsPane.AddS3Requested += (s, e) => ShowS3ConnectionDialog(null);
            _secretsPane.AddMongoRequested += (s, e) => ShowMongoConnectionDialog(null);
            _secretsPane.AddPostgresRequested += (s, e) => ShowPostgresConnectionDialog(null);
            _secretsPane.AddElasticsearchRequested += (s, e) => ShowElasticsearchConnectionDialog(null);
            _secretsPane.EditRequested += (s, vm) =>
            {
                // Routes by the stored type string: "s3", "mongodb", "postgres" and
                // "elasticsearch" get their own dialogs, and any other type, including plain
                // secrets, uses the generic editor.
                if (vm.Type == "s3")
                    ShowS3ConnectionDialog(vm);
                else if (vm.Type == "mongodb")
                    ShowMongoConnectionDialog(vm);
                else if (vm.Type == "postgres")
                    ShowPostgresConnectionDialog(vm);
                else if (vm.Type == "elasticsearch")
                    ShowElasticsearchConnectionDialog(vm);
                else
                    ShowSecretEditDialog(vm);
            };
            _secretsPane.DeleteRequested += (s, vm) => DeleteSecret(vm);
            _secretsPane.CopyValueRequested += (s, vm) => CopySecretValue(vm);
            _secretsPane.ImportEnvRequested += (s, e) => ImportEnvSecrets();

            // Secrets added through the mediator trigger a full reload, so the pane also reflects
            // additions made outside these dialogs.
            _secretDialogMediator.SecretAdded += LoadSecretsIntoViewModel;
        }

        private void LoadSecretsIntoViewModel()
        {
            // Rebuilds the collection from scratch. Selections and any in-place edits to the old
            // view models are discarded.
            _secretViewModels.Clear();
            foreach (var secret in _secretsService.GetAllSecrets())
            {
                _secretViewModels.Add(new SecretViewModel
                {
                    Id = secret.Id,
                    Name = secret.Name,
                    Type = secret.Type,
                    Description = secret.Description,
                    UpdatedAt = secret.UpdatedAt,
                    GetActualValue = () => secret.GetDecryptedValue()
                });
            }
        }

        private void ShowSecretEditDialog(SecretViewModel? existing)
        {
            var dialog = new SecretEditDialog
            {
                Owner = this
            };

            if (existing != null)
            {
                // Edit mode pre-fills only the name and description; the stored value is not
                // loaded into the dialog.
                dialog.SetEditMode(existing.Name, existing.Description);
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (existing != null)
                    {
                        // The service is updated first. If it throws, the view model below stays
                        // unchanged and the error is shown as a notification.
                        _secretsService.UpdateSecret(existing.Id, dialog.SecretName, dialog.SecretValue, dialog.SecretDescription);
                        existing.Name = dialog.SecretName;
                        existing.Description = dialog.SecretDescription;
                        // The timestamp is set locally to the current UTC time rather than read
                        // back from the service.
                        existing.UpdatedAt = DateTime.UtcNow;

                        // The secret is looked up again by its new name so the copy-value delegate
                        // decrypts the updated value. If the lookup returns null, the old delegate
                        // stays in place.
                        var updatedSecret = _secretsService.GetSecretByName(dialog.SecretName);
                        if (updatedSecret != null)
                        {
                            existing.GetActualValue = () => updatedSecret.GetDecryptedValue();
                        }
                    }
                    else
                    {
                        _secretsService.AddSecret(dialog.SecretName, dialog.SecretValue, dialog.SecretDescription);
                        // A new secret has no view model yet, so the whole list is rebuilt instead
                        // of patched.
                        LoadSecretsIntoViewModel();
                    }

                    StatusBar.SetContext(existing != null ? "Secret updated" : "Secret added");
                }
                catch (Exception ex)
                {
                    _notificationService.Add(Models.NotificationType.Error, "Error", ex.Message, Models.NotificationSeverity.Error, null, null);
                }
            }
        }

        private void ShowS3ConnectionDialog(SecretViewModel? existing)
        {
            var dialog = new S3ConnectionDialog
            {
                Owner = this
            };

            if (existing != null)
            {
                // The stored endpoint and region are fetched to pre-fill the dialog. A missing
                // connection gives an empty endpoint and a null region.
                var connection = _secretsService.GetS3Connection(existing.Name);
                dialog.SetEditMode(existing.Name, connection?.Endpoint ?? "", connection?.Region, existing.Description);
            }
            else
            {
                dialog.SetAddMode();
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (existing != null)
                    {
                        var oldName = existing.Name;
                        // Both keys left empty keep the stored connection.
                        var current = _secretsService.GetS3Connection(oldName);
                        // BuildConnection is given the stored connection, and the stored one is
                        // used whenever the result is null.
                        var connection = dialog.BuildConnection(current) ?? current;
                        _secretsService.UpdateS3Connection(
                            existing.Id,
                            dialog.ConnectionName,
                            dialog.ConnectionDescription,
                            connection);

                        // Invalidate cached S3 clients for old and new names
                        InvalidateS3Cache(oldName);
                        // Both names are invalidated, so after a rename no client stays cached
                        // under the old name and none built from older settings is reused under
                        // the new one.
                        InvalidateS3Cache(dialog.ConnectionName);

                        // The view model is patched only after the update and the invalidation
                        // have both succeeded.
                        existing.Name = dialog.ConnectionName;
                        existing.Description = dialog.ConnectionDescription;
                        existing.UpdatedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        // The add path calls BuildConnection with no stored connection to fall
                        // back on.
                        var connection = dialog.BuildConnection();
                        _secretsService.AddS3Connection(
                            dialog.ConnectionName,
                            dialog.ConnectionDescription,
                            connection);
                        LoadSecretsIntoViewModel();
                    }

                    StatusBar.SetContext(existing != null ? "S3 connection updated" : "S3 connection added");
                }
                catch (Exception ex)
                {
                    _notificationService.Add(Models.NotificationType.Error, "Error", ex.Message, Models.NotificationSeverity.Error, null, null);
                }
            }
        }

        private void ShowMongoConnectionDialog(SecretViewModel? existing)
        {
            var dialog = new MongoConnectionDialog
            {
                Owner = this
            };

            if (existing != null)
            {
                // Only the name and description are pre-filled; the connection string is left for
                // the user to enter or leave empty.
                dialog.SetEditMode(existing.Name, existing.Description);
            }
            else
            {
                dialog.SetAddMode();
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (existing != null)
                    {
                        // On edit an empty field is passed as null, not as an empty string.
                        var connectionString = string.IsNullOrEmpty(dialog.ConnectionString) ? null : dialog.ConnectionString;

                        _secretsService.UpdateMongoConnection(existing.Id, dialog.ConnectionName, dialog.ConnectionDescription, connectionString);
                        existing.Name = dialog.ConnectionName;
                        existing.Description = dialog.ConnectionDescription;
                        existing.UpdatedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        // Only the edit path maps empty to null; adding passes the field exactly
                        // as entered.
                        _secretsService.AddMongoConnection(dialog.ConnectionName, dialog.ConnectionDescription, dialog.ConnectionString);
                        LoadSecretsIntoViewModel();
                    }

                    StatusBar.SetContext(existing != null ? "MongoDB connection updated" : "MongoDB connection added");
                }
                catch (Exception ex)
                {
                    _notificationService.Add(Models.NotificationType.Error, "Error", ex.Message, Models.NotificationSeverity.Error, null, null);
                }
            }
        }

        private void ShowPostgresConnectionDialog(SecretViewModel? existing)
        {
            var dialog = new PostgresConnectionDialog
            {
                Owner = this
            };

            if (existing != null)
            {
                // The same pattern as the MongoDB dialog applies: name and description pre-filled,
                // connection string left blank.
                dialog.SetEditMode(existing.Name, existing.Description);
            }
            else
            {
                dialog.SetAddMode();
            }

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (existing != null)
                    {
                        // On edit an empty connection string is passed as null, as in the MongoDB
                        // handler.
                        var connectionString = string.IsNullOrEmpty(dialog.ConnectionString) ? null : dialog.ConnectionString;

                        _secretsService.UpdatePostgresConnection(existing.Id, dialog.ConnectionName, dialog.ConnectionDescription, connectionString);
                        existing.Name = dialog.ConnectionName;
                        existing.Description = dialog.ConnectionDescription;
                        existing.UpdatedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        // Adding passes the connection string unchanged, then rebuilds the list to
                        // include the new entry.
                        _secretsService.AddPostgresConnection(dialog.ConnectionName, dialog.ConnectionDescription, dialog.ConnectionString);
                        LoadSecretsIntoViewModel();
                    }

                    StatusBar.SetContext(existing != null ? "PostgreSQL connection updated" : "PostgreSQL connection added");
                }
                catch (Exception ex)
                {
                    _notificationService.Add(Models.NotificationType.Error, "Error", ex.Message, Models.NotificationSeverity.Error, null, null);
                }
            }
        }

        private void ShowElasticsearchConnectionDialog(SecretViewModel? existing)
        {
            var dialog = new ElasticsearchConnectionDialog { Owner = this };

            // Edit mode also receives the stored value for pre-filling; "{}" is used when the view
            // model has no getter or the getter returns null.
            if (existing != null)
                dialog.SetEditMode(existing.Name, existing.Description, existing.GetActualValue?.Invoke() ?? "{}");
            else
                dialog.SetAddMode();

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (existing != null)
                    {
                        var oldName = existing.Name;
                        _secretsService.UpdateElasticsearchConnection(
                            existing.Id,
                            dialog.ConnectionName,
                            dialog.ConnectionDescription,
                            dialog.ConnectionUrl,
                            dialog.ConnectionApiKey,
                            dialog.ConnectionUsername,
                            dialog.ConnectionPassword,
                            dialog.SkipCertificateValidation);

                        // The old and new names are both invalidated so a rename cannot leave a
                        // stale cached client behind.
                        InvalidateElasticsearchCache(oldName);
                        InvalidateElasticsearchCache(dialog.ConnectionName);

                        existing.Name = dialog.ConnectionName;
                        existing.Description = dialog.ConnectionDescription;
                        existing.UpdatedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        _secretsService.AddElasticsearchConnection(
                            dialog.ConnectionName,
                            dialog.ConnectionDescription,
                            dialog.ConnectionUrl,
                            dialog.ConnectionApiKey,
                            dialog.ConnectionUsername,
                            dialog.ConnectionPassword,
                            dialog.SkipCertificateValidation);
                        // Unlike the S3 add path, adding an Elasticsearch connection also clears
                        // any client cached under the new name.
                        InvalidateElasticsearchCache(dialog.ConnectionName);
                        LoadSecretsIntoViewModel();
                    }

                    StatusBar.SetContext(existing != null ? "Elasticsearch connection updated" : "Elasticsearch connection added");
                }
                catch (Exception ex)
                {
                    _notificationService.Add(Models.NotificationType.Error, "Error", ex.Message, Models.NotificationSeverity.Error, null, null);
                }
            }
        }

        private void DeleteSecret(SecretViewModel vm)
        {
            var result = MessageBox.Show(
                $"Delete secret '{vm.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // The secret is removed from the store before the cache and the list are updated.
                // If DeleteSecret throws, nothing below runs.
                _secretsService.DeleteSecret(vm.Id);

                // Invalidate cached S3 client if it was an S3 connection
                if (vm.Type == "s3")
                    InvalidateS3Cache(vm.Name);

                // Only S3 and Elasticsearch entries have client caches to drop; other types need
                // no extra cleanup here.
                if (vm.Type == "elasticsearch")
                    InvalidateElasticsearchCache(vm.Name);

                // The single view model is removed from the collection rather than reloading the
                // whole list.
                _secretViewModels.Remove(vm);
                StatusBar.SetContext("Secret deleted");
            }
        }

        /// <summary>
        /// Invalidate cached S3 client for a connection name
        /// </summary>
        private void InvalidateS3Cache(string connectionName)
        {
            // GetService returns null when the service is not registered, which makes invalidation
            // a no-op.
            var s3Service = _services.GetService<IS3ScriptService>();
            s3Service?.InvalidateCache(connectionName);
        }

        private void InvalidateElasticsearchCache(string connectionName)
        {
            // Same null-tolerant lookup as the S3 cache, for Elasticsearch clients.
            _services.GetService<IElasticsearchScriptService>()?.InvalidateCache(connectionName);
        }

        private void ImportEnvSecrets()
        {
            var dlg = new EnvImportDialog(_secretsService) { Owner = this };
            // A cancelled or closed dialog returns before anything is written or reloaded.
            if (dlg.ShowDialog() != true)
                return;

            int imported = 0;
            foreach (var entry in dlg.ImportableEntries)
            {
                // Each entry has its own try, so one failing secret is logged and the rest still
                // import.
                try
                {
                    // New entries are added; entries matching an existing secret are updated by
                    // that secret's Id, and their description is passed as null.
                    if (entry.IsNew)
                        _secretsService.AddSecret(entry.Name, entry.Value, null);
                    else if (entry.ExistingId != null)
                        _secretsService.UpdateSecret(entry.ExistingId, entry.Name, entry.Value, null);
                    imported++;
                }
                catch (Exception ex)
                {
                    // Failures go to the console log rather than to notifications and are left out
                    // of the imported count.
                    _consoleLogger.Log("ERROR", $"Failed to import secret '{entry.Name}': {ex.Message}");
                }
            }

            // The list is rebuilt once after the loop rather than once per entry.
            LoadSecretsIntoViewModel();
            // Pluralises the count: 1 gives "Imported 1 secret", while 0 or 3 give "secrets".
            StatusBar.SetContext($"Imported {imported} secret{(imported != 1 ? "s" : "")}");
        }

        private void CopySecretValue(SecretViewModel vm)
        {
            // The value is decrypted only now, through the delegate captured when the list was
            // built.
            var value = vm.GetActualValue?.Invoke();
            // A null or empty value leaves the clipboard untouched and shows no status message.
            if (!string.IsNullOrEmpty(value))
            {
                Clipboard.SetText(value);
                StatusBar.SetContext("Secret value copied to clipboard");
            }
        }

    }
}

/*
 * Keeps the main window's active workflow, queue view configurations, queue-processor script runs,
 * document-tab commands and workspace backup in step with the open workspace. Selecting a workflow
 * records its name, reloads view configs from the workspace and workflow "views" folders, and
 * pushes them to the queue processor and workspace panes before syncing the dropdown.
 * Queue-processor requests preprocess a script, build a worker context for the queue item, start a
 * script task, and watch task status events until that task reaches a terminal state. A backup
 * stops workers and scripts, closes the workspace, archives it on a background thread, then
 * reopens it and restores the previously active workflow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using AvalonDock.Themes;
using MdXaml;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Models;
using Talletix.Panels;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;
using Talletix.Scripting.Namespaces;
using Talletix.Services;
using PickerElementSelectedHandler = System.EventHandler<global::PickerSelectionEventArgs>;

namespace Talletix;

public partial class MainWindow : Window, INotifyPropertyChanged, IPaneManager, IPickerProvider
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event PickerElementSelectedHandler? PickerElementSelected;

    /// <summary>
    /// A null workflowName clears the active workflow; with no workspace open nothing changes, not
    /// even the stored name.
    /// </summary>
    private void ApplyWorkflowUiState(string? workflowName)
    {
        if (_currentWorkspace == null)
            return;

        _activeWorkflowName = workflowName;
        var activeWorkflowPath = workflowName != null ? Path.Combine(_currentWorkspace.WorkflowsPath, workflowName) : null;

        LoadQueueProcessorViews(_currentWorkspace.RootPath, activeWorkflowPath);
        StatusBar.SetWorkflowName(workflowName);

        if (workflowName != null)
        {
            // wf is null when no workflow has this name, but the pane still receives it together
            // with the combined path.
            var wf = _currentWorkspace.GetWorkflows()
                .FirstOrDefault(w => w.Name == workflowName);
            _workspacePane.SetActiveWorkflow(wf, Path.Combine(_currentWorkspace.WorkflowsPath, workflowName));
        }
        else
        {
            _workspacePane.SetActiveWorkflow(null, null);
        }

        // The handler is detached while the selection is set in code, so these assignments do not
        // raise WorkflowDropdown_SelectionChanged and re-enter workflow switching.
        WorkflowDropdown.SelectionChanged -= WorkflowDropdown_SelectionChanged;
        if (WorkflowDropdown.Items.Count > 0)
        {
            if (workflowName == null)
            {
                // With no active workflow the first item in the dropdown is selected.
                WorkflowDropdown.SelectedIndex = 0;
            }
            else
            {
                var matchingItem = WorkflowDropdown.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(ci => (ci.Tag as string) == workflowName);
                // If no item's Tag matches the name, the current selection is left as it is.
                if (matchingItem != null)
                    WorkflowDropdown.SelectedItem = matchingItem;
            }
        }
        WorkflowDropdown.SelectionChanged += WorkflowDropdown_SelectionChanged;
        UpdateToolbarChips();
    }

    /// <summary>
    /// The separator is appended so a sibling folder sharing the prefix does not match: with
    /// WorkflowsPath "C:\ws\workflows", "C:\ws\workflowsOld\a.js" returns false while
    /// "C:\ws\workflows\a\b.js" returns true. The comparison ignores case.
    /// </summary>
    private bool IsWorkflowFile(string filePath)
    {
        if (_currentWorkspace == null)
            return false;
        var workflowsPath = _currentWorkspace.WorkflowsPath;
        return filePath.StartsWith(workflowsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no workspace is open or the stored workflow name is null or empty.
    /// </summary>
    private string? GetActiveWorkflowPath()
    {
        if (_currentWorkspace == null || string.IsNullOrEmpty(_activeWorkflowName))
            return null;
        return Path.Combine(_currentWorkspace.WorkflowsPath, _activeWorkflowName);
    }

    private void ReloadQueueProcessorViewsForActiveWorkflow()
    {
        if (_currentWorkspace == null)
            return;
        LoadQueueProcessorViews(_currentWorkspace.RootPath, GetActiveWorkflowPath());
    }

    /// <summary>
    /// Views are keyed by file name without extension, and the workflow folder is read after the
    /// workspace folder, so a same-named file overrides. For example, views\inbox.json and
    /// &lt;workflow&gt;\views\inbox.json both map to "inbox", and the workflow copy wins.
    /// </summary>
    private void LoadQueueProcessorViews(string workspacePath, string? workflowPath = null)
    {
        var workspaceViewsDir = Path.Combine(workspacePath, "views");
        var views = new Dictionary<string, QueueViewConfig>();

        LoadViewsFromDir(workspaceViewsDir, views);

        if (workflowPath != null)
        {
            var workflowViewsDir = Path.Combine(workflowPath, "views");
            LoadViewsFromDir(workflowViewsDir, views);
        }

        _queueProcessorPane.SetAvailableViews(views, workspacePath);
        _workspacePane.SetViewConfigs(views);

        // Queue names are only pushed when a queue repository is available; otherwise the pane's
        // queue list is left untouched.
        var queueRepo = _workspaceServices.Queue;
        if (queueRepo != null)
        {
            var activeQueueNames = queueRepo.GetQueueNames().ToList();
            _queueProcessorPane.SetAvailableQueues(activeQueueNames);
        }
    }

    /// <summary>
    /// A missing folder adds nothing. Only files accepted by IsQueueViewConfigFile are parsed; a
    /// file that fails to read or deserialize is logged and skipped so the remaining files still
    /// load, and a null result is ignored.
    /// </summary>
    private void LoadViewsFromDir(string viewsDir, Dictionary<string, QueueViewConfig> views)
    {
        if (!Directory.Exists(viewsDir))
            return;

        var jsonFiles = Directory.GetFiles(viewsDir, "*.json");
        foreach (var jsonFile in jsonFiles)
        {
            if (Workspace.IsQueueViewConfigFile(jsonFile))
            {
                try
                {
                    var json = File.ReadAllText(jsonFile);
                    var view = JsonSerializer.Deserialize<QueueViewConfig>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    if (view != null)
                    {
                        // BasePath records the folder the config came from, which differs between
                        // workspace-level and workflow-level views.
                        view.BasePath = Path.GetDirectoryName(jsonFile)!;
                        views[Path.GetFileNameWithoutExtension(jsonFile)] = view;
                    }
                }
                catch (Exception ex)
                {
                    _consoleLogger.Log("error", $"Failed to parse view config {Path.GetFileName(jsonFile)}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// True only for a file under the workspace views path, or under the active workflow's "views"
    /// folder, that also passes IsQueueViewConfigFile; both prefix checks append the separator and
    /// ignore case, as in IsWorkflowFile.
    /// </summary>
    private bool IsViewFile(string filePath)
    {
        if (_currentWorkspace == null)
            return false;
        var viewsPath = _currentWorkspace.ViewsPath;
        if (filePath.StartsWith(viewsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return Workspace.IsQueueViewConfigFile(filePath);

        var workflowPath = GetActiveWorkflowPath();
        if (workflowPath != null)
        {
            var workflowViewsPath = Path.Combine(workflowPath, "views");
            if (filePath.StartsWith(workflowViewsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Workspace.IsQueueViewConfigFile(filePath);
        }

        return false;
    }

    // --- QueueProcessorPane handlers ---

    private WorkerContext BuildQueueProcessorWorkerContext(QueueItemRow item, string queueName, string? prefetchTabId = null)
    {
        // The script sees the item as an object with id, parsed data, priority, attempts and
        // enqueuedAt, the latter in round-trip "o" format. TabId falls back to an empty string
        // when no browser tab is active.
        var parsedData = JsInterop.DeserializeJsonData(item.JsonData);
        var workerCtx = new WorkerContext
        {
            Item = JsInterop.Obj(
            ("id", item.EntryId),
            ("data", parsedData),
            ("priority", item.Priority),
            ("attempts", item.Attempts),
            ("enqueuedAt", item.EnqueuedAt.ToString("o"))),
            TabId = _browserTabManager.ActiveTabId ?? "",
            QueueName = queueName,
            PrefetchTabId = prefetchTabId,
        };
        return workerCtx;
    }

    /// <summary>
    /// Each call builds a fresh preprocessor and treats the script as an existing file, resolving
    /// it against the current workspace.
    /// </summary>
    private PreprocessedScript PreprocessQueueProcessorScript(string scriptPath)
    {
        var scriptFile = new ScriptFile(scriptPath, isNew: false);
        var preprocessor = new ScriptPreprocessor();
        return preprocessor.Process(scriptFile, _currentWorkspace);
    }

    /// <summary>
    /// beforeRun registers the worker context under the new task id before the script runs. The
    /// local handler ignores other tasks' events and unsubscribes itself on Completed, Failed or
    /// Stopped, so onComplete is called once with true only for Completed; Failed and Stopped both
    /// report false.
    /// </summary>
    private void OnQueueProcessorActionRequested(string scriptPath, Talletix.Services.QueueItemRow item, string queueName, string actionLabel, Action<bool> onComplete)
    {
        var preprocessed = PreprocessQueueProcessorScript(scriptPath);
        var workerCtx = BuildQueueProcessorWorkerContext(item, queueName);
        var ctx = _scriptContextFactory.Create();

        string? taskId = null;
        var taskName = $"QueueProcessor: {actionLabel}";
        taskId = _scriptTaskManager.StartAsync(
            taskName, preprocessed.CombinedSource,
            ctx, preprocessed.TimeoutMs,
            ScriptTaskOrigin.QueueProcessor,
            sourceFilePath: scriptPath,
            beforeRun: id => _queueWorkerService.SetWorkerContext(id, workerCtx));

        void OnStatusChanged(object? sender, ScriptTask task)
        {
            if (task.Id != taskId)
                return;
            if (task.Status == ScriptTaskStatus.Completed || task.Status == ScriptTaskStatus.Failed || task.Status == ScriptTaskStatus.Stopped)
            {
                _scriptTaskManager.TaskStatusChanged -= OnStatusChanged;
                onComplete(task.Status == ScriptTaskStatus.Completed);
            }
        }
        _scriptTaskManager.TaskStatusChanged += OnStatusChanged;
    }

    /// <summary>
    /// Same flow as the queue-processor action, except the worker context is pointed at the given
    /// tab instead of the active one and the task name is prefixed "Review:".
    /// </summary>
    private void OnQueueProcessorReviewActionRequested(string scriptPath, Talletix.Services.QueueItemRow item, string queueName, string tabId, string actionLabel, Action<bool> onComplete)
    {
        var preprocessed = PreprocessQueueProcessorScript(scriptPath);
        var workerCtx = BuildQueueProcessorWorkerContext(item, queueName);
        workerCtx.TabId = tabId;
        var ctx = _scriptContextFactory.Create();

        string? taskId = null;
        var taskName = $"Review: {actionLabel}";
        taskId = _scriptTaskManager.StartAsync(
            taskName, preprocessed.CombinedSource,
            ctx, preprocessed.TimeoutMs,
            ScriptTaskOrigin.QueueProcessor,
            sourceFilePath: scriptPath,
            beforeRun: id => _queueWorkerService.SetWorkerContext(id, workerCtx));

        void OnStatusChanged(object? sender, ScriptTask task)
        {
            if (task.Id != taskId)
                return;
            if (task.Status == ScriptTaskStatus.Completed || task.Status == ScriptTaskStatus.Failed || task.Status == ScriptTaskStatus.Stopped)
            {
                _scriptTaskManager.TaskStatusChanged -= OnStatusChanged;
                onComplete(task.Status == ScriptTaskStatus.Completed);
            }
        }
        _scriptTaskManager.TaskStatusChanged += OnStatusChanged;
    }

    /// <summary>
    /// Returns the started task's id to the caller instead of taking a completion callback; the
    /// status handler here only detaches itself once the task ends. prefetchTabId is passed through
    /// into the worker context.
    /// </summary>
    private string? OnQueueProcessorOnSelectScript(string scriptPath, Talletix.Services.QueueItemRow item, string queueName, string? prefetchTabId)
    {
        var preprocessed = PreprocessQueueProcessorScript(scriptPath);
        var workerCtx = BuildQueueProcessorWorkerContext(item, queueName, prefetchTabId);
        var ctx = _scriptContextFactory.Create();

        string? taskId = null;
        taskId = _scriptTaskManager.StartAsync(
            "QueueProcessor: onSelect", preprocessed.CombinedSource,
            ctx, preprocessed.TimeoutMs,
            ScriptTaskOrigin.QueueProcessor,
            sourceFilePath: scriptPath,
            beforeRun: id => _queueWorkerService.SetWorkerContext(id, workerCtx));

        void OnStatusChanged(object? sender, ScriptTask task)
        {
            if (task.Id != taskId)
                return;
            if (task.Status == ScriptTaskStatus.Completed || task.Status == ScriptTaskStatus.Failed || task.Status == ScriptTaskStatus.Stopped)
            {
                _scriptTaskManager.TaskStatusChanged -= OnStatusChanged;
            }
        }
        _scriptTaskManager.TaskStatusChanged += OnStatusChanged;

        return taskId;
    }

    // --- Cross-pane file handlers ---

    private void OnWorkspaceFileOpened(object? sender, string filePath)
    {
        OpenScriptFile(filePath);
    }

    /// <summary>
    /// Returns the first active document in the docking layout, or null when none is active.
    /// </summary>
    private LayoutDocument? GetActiveDocument()
    {
        return DockingManager.Layout.Descendents().OfType<LayoutDocument>()
            .FirstOrDefault(d => d.IsActive);
    }

    /// <summary>
    /// Yields null for content other than a script editor and for new, unsaved scripts, which have
    /// no path on disk yet.
    /// </summary>
    private string? GetDocumentFilePath(LayoutDocument doc)
    {
        if (doc.Content is StandaloneScriptEditor editor)
            return editor.ScriptFile?.IsNew == true ? null : editor.ScriptFile?.FilePath;
        return null;
    }

    /// <summary>
    /// Copy Path and Reveal are disabled whenever the active document has no file path.
    /// </summary>
    private void DocTab_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var doc = GetActiveDocument();
        var hasFile = doc != null && GetDocumentFilePath(doc) != null;
        DocTab_CopyPathItem.IsEnabled = hasFile;
        DocTab_RevealItem.IsEnabled = hasFile;
    }

    private void DocTab_Close_Click(object sender, RoutedEventArgs e)
    {
        GetActiveDocument()?.Close();
    }

    private void DocTab_CloseOthers_Click(object sender, RoutedEventArgs e)
    {
        var active = GetActiveDocument();
        if (active == null) return;
        // ToList snapshots the documents because closing each one changes the layout being
        // enumerated.
        foreach (var doc in DockingManager.Layout.Descendents().OfType<LayoutDocument>()
            .Where(d => d != active).ToList())
        {
            doc.Close();
        }
    }

    private void DocTab_CloseAll_Click(object sender, RoutedEventArgs e)
    {
        // Snapshotted for the same reason as in Close Others.
        foreach (var doc in DockingManager.Layout.Descendents().OfType<LayoutDocument>().ToList())
        {
            doc.Close();
        }
    }

    private void DocTab_CopyPath_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetActiveDocument();
        if (doc == null) return;
        var path = GetDocumentFilePath(doc);
        if (path != null)
            Clipboard.SetText(path);
    }

    private void DocTab_RevealInExplorer_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetActiveDocument();
        if (doc == null) return;
        var path = GetDocumentFilePath(doc);
        // explorer.exe's /select, argument opens the containing folder with the file highlighted;
        // the path is quoted so spaces survive.
        if (path != null)
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void MenuOpenWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select workspace folder",
            ShowNewFolderButton = true
        };
        // Cancelling the dialog leaves the current workspace unchanged.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _workspacePane.OpenWorkspace(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// Both menu handlers are async void and delegate to BackupWorkspaceAsync, which catches
    /// failures from the backup steps itself.
    /// </summary>
    private async void MenuBackupWorkspace_Click(object sender, RoutedEventArgs e)
    {
        await BackupWorkspaceAsync(WorkspaceBackupScope.FullWorkspace);
    }

    private async void MenuBackupManagedWorkspaceFiles_Click(object sender, RoutedEventArgs e)
    {
        await BackupWorkspaceAsync(WorkspaceBackupScope.ManagedFiles);
    }

    private async Task BackupWorkspaceAsync(WorkspaceBackupScope scope)
    {
        if (_currentWorkspace == null)
        {
            MessageBox.Show(this, "Open a workspace before creating a backup.", "Backup Workspace",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Root, name and active workflow are captured before the workspace is closed so the reopen
        // and workflow restore use the values from before the close.
        var workspaceRoot = _currentWorkspace.RootPath;
        var workspaceName = _currentWorkspace.Name;
        var activeWorkflow = _activeWorkflowName;
        var workspaceClosed = false;
        var title = scope == WorkspaceBackupScope.ManagedFiles
            ? "Backup Managed Workspace Files"
            : "Backup Workspace";
        var backupTarget = scope == WorkspaceBackupScope.ManagedFiles
            ? "managed workspace files"
            : "workspace";
        string? dialogMessage = null;
        var dialogIcon = MessageBoxImage.Information;

        // Backup and close commands are disabled for the duration; SyncMenuState in the finally
        // block recomputes menu state afterwards.
        BackupWorkspaceMenuItem.IsEnabled = false;
        BackupManagedWorkspaceFilesMenuItem.IsEnabled = false;
        CloseWorkspaceMenuItem.IsEnabled = false;

        try
        {
            AppendToConsole("INFO", $"[Workspace Backup] Preparing {backupTarget} backup for '{workspaceName}'");
            StatusBar.SetContext($"Backing up {backupTarget}: {workspaceName}");
            _notificationService.Add(NotificationType.Actionable, title,
                $"Backing up {backupTarget} for '{workspaceName}'. The workspace will close briefly and reopen.");

            AppendToConsole("INFO", "[Workspace Backup] Stopping workers and running scripts before closing workspace");
            _queueWorkerService.Stop();
            _scriptTaskManager.StopAll();
            // Waits up to 5 seconds; on timeout the exception goes to the catch block and, because
            // workspaceClosed is still false, the workspace is not reopened.
            if (!await WaitForRunningScriptTasksToStopAsync(TimeSpan.FromSeconds(5)))
                throw new InvalidOperationException("Timed out waiting for running script tasks to stop. Stop active tasks and try again.");

            await CloseWorkspaceForBackupAsync();
            workspaceClosed = true;

            // The archive is built on a thread-pool thread so the UI stays responsive while files
            // are read.
            var result = await Task.Run(() => _workspaceBackupService.CreateBackup(workspaceRoot, scope));
            AppendToConsole("INFO", "[Workspace Backup] Created: " + result.ArchivePath);
            AppendToConsole("INFO", $"[Workspace Backup] Included {result.Included.Count} file(s), skipped {result.Skipped.Count} file(s)");
            foreach (var skipped in result.Skipped)
                AppendToConsole("WARN", $"[Workspace Backup] Skipped {skipped.EntryName}: {skipped.Reason}");

            // For example, 12 included and 0 skipped produces the plain success text with an
            // information icon; any skipped file switches to the warning text and icon.
            dialogMessage = result.Skipped.Count == 0
                ? $"{title} created.\n\n{result.ArchivePath}\n\nIncluded {result.Included.Count} file(s)."
                : $"{title} created with skipped files.\n\n{result.ArchivePath}\n\nIncluded {result.Included.Count} file(s), skipped {result.Skipped.Count} file(s). See Console for details.";
            dialogIcon = result.Skipped.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning;
        }
        catch (Exception ex)
        {
            AppendToConsole("ERROR", "[Workspace Backup] Failed: " + ex.Message);
            dialogMessage = title + " failed:\n\n" + ex.Message;
            dialogIcon = MessageBoxImage.Error;
        }
        finally
        {
            // Reopens only if this method closed the workspace and the folder still exists.
            if (workspaceClosed && Directory.Exists(workspaceRoot))
            {
                var reopen = await _workspaceRuntimeController.OpenWorkspaceAsync(workspaceRoot);
                if (!reopen.Success)
                {
                    var error = reopen.Error ?? "Failed to reopen workspace after backup.";
                    AppendToConsole("ERROR", "[Workspace Backup] " + error);
                    _notificationService.Add(NotificationType.Actionable, title, error, NotificationSeverity.Error);
                }
                else if (!string.IsNullOrWhiteSpace(activeWorkflow) &&
                    !string.Equals(_activeWorkflowName, activeWorkflow, StringComparison.Ordinal))
                {
                    await SwitchWorkflowAsync(activeWorkflow);
                }
            }

            StatusBar.SetContext(_currentWorkspace != null
                ? $"Workspace opened: {_currentWorkspace.Name}"
                : "No workspace");
            SyncMenuState();
        }

        // The result dialog is shown after the finally block, so the workspace has already been
        // reopened when the user sees it.
        if (dialogMessage != null)
            MessageBox.Show(this, dialogMessage, title, MessageBoxButton.OK, dialogIcon);
    }

    /// <summary>
    /// Polls every 100 ms until no task reports Running, then re-checks once after the deadline; a
    /// 5-second timeout means roughly 50 polls.
    /// </summary>
    private async Task<bool> WaitForRunningScriptTasksToStopAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!_scriptTaskManager.GetTasks().Any(task => task.Status == ScriptTaskStatus.Running))
                return true;

            await Task.Delay(100);
        }

        return !_scriptTaskManager.GetTasks().Any(task => task.Status == ScriptTaskStatus.Running);
    }

    private async Task CloseWorkspaceForBackupAsync()
    {
        // The queue and workflow ledger panes close their consoles before the runtime controller
        // closes the workspace.
        _queuePane.CloseConsoleForWorkspaceBackup();
        _workflowLedgerPane.CloseConsoleForWorkspaceBackup();
        await _workspaceRuntimeController.CloseWorkspaceAsync();
    }

    private void MenuCloseWorkspace_Click(object sender, RoutedEventArgs e)
    {
        _workspacePane.CloseWorkspace();
    }
}

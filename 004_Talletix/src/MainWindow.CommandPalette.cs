/*
 * Builds the main window's command palette by handing the command registry one list of commands,
 * grouped into tab, navigation, layout, view, playback, recording, settings, developer and help
 * entries. Each command pairs an id, display name, description and optional shortcut and keywords
 * with a delegate that runs when it is invoked. Only _commandRegistry is used while the list is
 * built. The lambdas and method groups capture this, so every other field is read when a command
 * runs, not at registration. Panel commands all go through ToggleAnchorable, and playback and
 * recording commands add IsEnabled predicates that depend on live state. Two small helpers at the
 * end act on the current queue job only when one is set.
 */
using System.IO;
using System.Windows;
using Talletix.Actions;
using Talletix.Scripting;
using Talletix.Services;
using Keys = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace Talletix;

public partial class MainWindow
{
    /// <summary>
    /// Registers all commands with the command registry.
    /// </summary>
    private void RegisterCommands()
    {
        // All commands are registered in one call, passed as a collection expression. A command
        // supplies Execute for synchronous work or ExecuteAsync when it awaits, and some also
        // supply IsEnabled so they apply only in matching states. Moving a command within this
        // list changes only its position in the list; each one is still identified by its Id
        // string.
        _commandRegistry.RegisterAll(
        [
            // Tab commands
            new PaletteCommand
            {
                // Shortcut strings on these commands are stored as text on the command object;
                // nothing in this method binds a key, so changing a Shortcut here does not by
                // itself change keyboard handling in this method.
                Id = "tab.new",
                Name = "New Tab",
                Description = "Open a new browser tab",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+T",
                ExecuteAsync = async () => await _browserTabManager.CreateTabAsync()
            },
            new PaletteCommand
            {
                Id = "tab.switcher",
                Name = "Switch Tab",
                Description = "Search and switch between open tabs",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+Tab",
                Execute = () => _tabSwitcher.Toggle()
            },
            new PaletteCommand
            {
                Id = "tab.close",
                Name = "Close Tab",
                Description = "Close the active browser tab",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+W",
                Execute = () =>
                {
                    // The active id is read once and reused below, so the tab closed is the one
                    // active when the command started, not whichever tab becomes active after a
                    // replacement is created.
                    var activeId = _browserTabManager.ActiveTabId;
                    // A null ActiveTabId means no tab is active, so the command does nothing
                    // rather than closing some other tab.
                    if (activeId != null)
                    {
                        // Ensure at least one tab remains
                        if (_browserTabManager.Count == 1)
                        {
                            // When the active tab is the last one, creation of a replacement is
                            // started first. The returned task is discarded, so CloseTab below
                            // runs without waiting for the new tab to finish being created.
                            _ = _browserTabManager.CreateTabAsync();
                        }
                        // The id passed here was captured before the replacement was started, so
                        // the new tab is never the one removed.
                        _browserTabManager.CloseTab(activeId);
                    }
                }
            },
            new PaletteCommand
            {
                Id = "tab.closeAll",
                Name = "Close All Tabs",
                Description = "Close all tabs and create a fresh one",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+Shift+W",
                ExecuteAsync = async () =>
                {
                    // The ids are copied into a list before the new tab is created. This keeps the
                    // fresh tab out of the set the loop closes, and the loop walks this snapshot
                    // rather than the live collection that CloseTab changes.
                    var tabIds = _browserTabManager.GetAllTabIds().ToList();
                    // Creation is awaited before anything is closed, so a tab already exists while
                    // the old ones go. For example, with tabs a and b open, the new tab c is
                    // created, then a and b are closed, leaving only c.
                    await _browserTabManager.CreateTabAsync();
                    // Each id in the snapshot is closed in the order GetAllTabIds returned them,
                    // whether or not it was the active tab.
                    foreach (var id in tabIds) _browserTabManager.CloseTab(id);
                }
            },
            new PaletteCommand
            {
                Id = "tab.next",
                Name = "Next Tab",
                Description = "Switch to the next tab",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+Tab",
                Execute = () =>
                {
                    // The ids are materialized once, so Count, IndexOf and the indexer below all
                    // work on the same fixed order.
                    var tabs = _browserTabManager.GetAllTabIds().ToList();
                    // With no tabs there is nothing to switch to, and returning here also keeps
                    // the modulo below from dividing by zero.
                    if (tabs.Count == 0) return;
                    // IndexOf gives -1 when no tab is active, because the null id is replaced with
                    // an empty string, or when the active id is not in the list.
                    var currentIndex = tabs.IndexOf(_browserTabManager.ActiveTabId ?? "");
                    // The modulo wraps past the end. With tabs [a, b, c] and c active, index 2
                    // becomes (2 + 1) % 3 = 0, so a is chosen. A missing active id (-1) gives (-1
                    // + 1) % n = 0, which is the first tab.
                    _browserTabManager.SetActiveTab(tabs[(currentIndex + 1) % tabs.Count]);
                }
            },
            new PaletteCommand
            {
                Id = "tab.prev",
                Name = "Previous Tab",
                Description = "Switch to the previous tab",
                Category = CommandCategory.Tab,
                Shortcut = "Ctrl+Shift+Tab",
                Execute = () =>
                {
                    var tabs = _browserTabManager.GetAllTabIds().ToList();
                    // Same empty guard as Next Tab, which also protects the modulo by Count below.
                    if (tabs.Count == 0) return;
                    // As in Next Tab, a null or unknown active id yields -1 here.
                    var currentIndex = tabs.IndexOf(_browserTabManager.ActiveTabId ?? "");
                    // Count is added before the modulo because C# % keeps the sign of the left
                    // operand. With [a, b, c] and a active, (0 - 1 + 3) % 3 = 2 selects c. With a
                    // missing active id the result is (Count - 2) % Count, the second-to-last tab
                    // when there are two or more, and 0 when there is one.
                    _browserTabManager.SetActiveTab(tabs[(currentIndex - 1 + tabs.Count) % tabs.Count]);
                }
            },

            // Navigation commands
            new PaletteCommand
            {
                Id = "nav.addressBar",
                Name = "Focus Address Bar",
                Description = "Focus and select the active tab's address bar",
                Category = CommandCategory.Navigation,
                Shortcut = "Ctrl+L",
                Keywords = new[] { "url", "location", "go" },
                Execute = () => _browserTabManager.FocusAddressBar()
            },

            // Layout commands
            new PaletteCommand
            {
                Id = "layout.single",
                Name = "Single View",
                Description = "Collapse to single document pane",
                Category = CommandCategory.Layout,
                Keywords = new[] { "maximize", "one" },
                Execute = () => _layoutService?.ApplySingleLayout()
            },
            new PaletteCommand
            {
                Id = "layout.quad",
                Name = "Quad View",
                Description = "2x2 grid layout for 4 documents",
                Category = CommandCategory.Layout,
                Shortcut = "Ctrl+\\",
                Keywords = new[] { "grid", "four", "split" },
                Execute = () => _layoutService?.ApplyQuadLayout()
            },
            new PaletteCommand
            {
                Id = "layout.horizontal",
                Name = "Side by Side",
                Description = "Horizontal split layout",
                Category = CommandCategory.Layout,
                Keywords = new[] { "split", "horizontal", "two" },
                Execute = () => _layoutService?.ApplyHorizontalLayout(2)
            },
            new PaletteCommand
            {
                Id = "layout.vertical",
                Name = "Stacked",
                Description = "Vertical split layout",
                Category = CommandCategory.Layout,
                Keywords = new[] { "split", "vertical", "two" },
                Execute = () => _layoutService?.ApplyVerticalLayout(2)
            },

            // View commands
            new PaletteCommand
            {
                Id = "view.history",
                Name = "Toggle History Panel",
                Description = "Show/hide the navigation and network history panel",
                Category = CommandCategory.View,
                Shortcut = "F2",
                Keywords = new[] { "navigation", "network", "traffic" },
                Execute = () => ToggleAnchorable(HistoryAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.workspace",
                Name = "Toggle Workspace Panel",
                Description = "Show/hide the workspace panel",
                Category = CommandCategory.View,
                Shortcut = "F3",
                Execute = () => ToggleAnchorable(WorkspaceAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.taskManager",
                Name = "Toggle Task Manager Panel",
                Description = "Show/hide the running scripts and tasks panel",
                Category = CommandCategory.View,
                Shortcut = "F4",
                Keywords = new[] { "tasks", "scripts", "running" },
                Execute = () => ToggleAnchorable(TaskManagerAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.console",
                Name = "Toggle Console Panel",
                Description = "Show/hide the console panel",
                Category = CommandCategory.View,
                Shortcut = "F5",
                Execute = () => ToggleAnchorable(ConsoleAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.search",
                Name = "Toggle Search Panel",
                Description = "Show/hide the full-text search index panel",
                Category = CommandCategory.View,
                Shortcut = "F6",
                Keywords = new[] { "lucene", "index", "fulltext" },
                Execute = () => ToggleAnchorable(SearchAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.store",
                Name = "Toggle Store Panel",
                Description = "Show/hide the script document store panel",
                Category = CommandCategory.View,
                Shortcut = "F7",
                Keywords = new[] { "documents", "collections", "data" },
                Execute = () => ToggleAnchorable(StoreAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.queues",
                Name = "Toggle Queues Panel",
                Description = "Show/hide the work queues panel",
                Category = CommandCategory.View,
                Shortcut = "F8",
                Keywords = new[] { "queue", "workers", "jobs" },
                Execute = () => ToggleAnchorable(QueueAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.workflowLedger",
                Name = "Toggle Workflow Ledger Panel",
                Description = "Show/hide the workflow ledger panel",
                Category = CommandCategory.View,
                Keywords = new[] { "workflow", "ledger", "runs", "items", "events" },
                Execute = () => ToggleAnchorable(WorkflowLedgerAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.workflowOperations",
                Name = "Open Workflow Control Console",
                Description = "Open the manifest-backed workflow operations console",
                Category = CommandCategory.View,
                Keywords = new[] { "workflow", "operations", "runbook", "queues", "workers", "crawl" },
                Execute = OpenWorkflowOperationsConsole
            },
            new PaletteCommand
            {
                Id = "view.sourceMonitoring",
                Name = "Open Source Monitoring",
                Description = "Inspect monitored sources, due posture, campaigns, and findings",
                Category = CommandCategory.View,
                Keywords = new[] { "monitoring", "sources", "due", "campaigns", "findings" },
                Execute = OpenMonitoringConsole
            },
            new PaletteCommand
            {
                Id = "view.approvalCenter",
                Name = "Toggle Approval Center",
                Description = "Show/hide pending MCP approval requests",
                Category = CommandCategory.View,
                Keywords = new[] { "mcp", "approval", "approvals", "permissions" },
                Execute = () => ToggleAnchorable(ApprovalCenterAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.llmInsight",
                Name = "Toggle LLM Insight Panel",
                Description = "Show/hide the LLM analysis transparency panel",
                Category = CommandCategory.View,
                Shortcut = "F9",
                Keywords = new[] { "llm", "ai", "prompt", "response", "transparency" },
                Execute = () => ToggleAnchorable(LlmInsightAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.secrets",
                Name = "Toggle Secrets Panel",
                Description = "Show/hide the secrets panel",
                Category = CommandCategory.View,
                Shortcut = "F10",
                Execute = () => ToggleAnchorable(SecretsAnchorable)
            },
            new PaletteCommand
            {
                Id = "view.help",
                Name = "Toggle Help Panel",
                Description = "Show/hide the help panel",
                Category = CommandCategory.View,
                Shortcut = "F1",
                Keywords = new[] { "help", "docs", "documentation", "guide" },
                Execute = () => ToggleAnchorable(HelpAnchorable)
            },
            new PaletteCommand
            {
                Id = "help.tour.overview",
                Name = "Start App Overview Tour",
                Description = "Take a guided tour of the app",
                Category = CommandCategory.View,
                Keywords = new[] { "tour", "guide", "walkthrough", "overview", "onboarding" },
                Execute = () => StartTour("app-overview")
            },

            // Playback commands
            new PaletteCommand
            {
                Id = "playback.step",
                Name = "Execute Next Step",
                Description = "Run the next step in playback",
                Category = CommandCategory.Playback,
                Shortcut = "Space",
                ExecuteAsync = async () => await ExecuteNextStep(),
                IsEnabled = () => _playbackManager.State.Status == PlaybackStatus.Idle ||
                                  _playbackManager.State.Status == PlaybackStatus.Completed
            },
            new PaletteCommand
            {
                Id = "playback.play",
                Name = "Play",
                Description = "Start continuous playback",
                Category = CommandCategory.Playback,
                Shortcut = "P",
                Execute = () => _playbackViewModel?.PlayCommand.Execute(null),
                IsEnabled = () => _playbackViewModel?.HasSequence == true && !_playbackViewModel.IsPlaying
            },
            new PaletteCommand
            {
                Id = "playback.pause",
                Name = "Pause",
                Description = "Pause continuous playback",
                Category = CommandCategory.Playback,
                Shortcut = "P",
                Execute = () => _playbackViewModel?.PauseCommand.Execute(null),
                IsEnabled = () => _playbackViewModel?.IsPlaying == true
            },
            new PaletteCommand
            {
                Id = "playback.stop",
                Name = "Stop Playback",
                Description = "Stop and reset playback",
                Category = CommandCategory.Playback,
                Shortcut = "Escape",
                Execute = () => _playbackManager.Reset()
            },

            // File commands
            new PaletteCommand
            {
                Id = "file.newScratchpad",
                Name = "New Scratchpad",
                Description = "Open a new JavaScript scratchpad",
                Category = CommandCategory.File,
                Execute = OpenNewScratchpad
            },

            // Recording commands
            new PaletteCommand
            {
                Id = "record.start",
                Name = "Start Recording",
                Description = "Start recording browser actions",
                Category = CommandCategory.Playback,
                Execute = StartRecording,
                IsEnabled = () => !_recordingManager.IsRecording
            },
            new PaletteCommand
            {
                Id = "record.stop",
                Name = "Stop Recording",
                Description = "Stop recording browser actions",
                Category = CommandCategory.Playback,
                Execute = StopRecording,
                IsEnabled = () => _recordingManager.IsRecording
            },

            // Settings
            new PaletteCommand
            {
                Id = "settings.open",
                Name = "Open Settings",
                Description = "Open the settings dialog",
                Category = CommandCategory.File,
                Execute = () =>
                {
                    // The settings dialog gets the app settings, AI settings repository, Whisper
                    // service, hosted API server and launch options it edits or reads. ShowDialog
                    // blocks until the dialog closes, so the Apply calls below run only after the
                    // user has finished.
                    new SettingsWindow(_appSettings, _aiSettingsRepo, _whisperService, _hostedApiServer, _launchOptions)
                    {
                        // Setting Owner makes the dialog a child of this window instead of an
                        // unowned top-level window.
                        Owner = this
                    }.ShowDialog();
                    // ShowDialog's result is not checked, so TTS, LLM, MCP and Whisper settings
                    // are reapplied in this order whether the dialog was confirmed or cancelled.
                    ApplyTtsSettings();
                    ApplyLlmSettings();
                    ApplyMcpSettings();
                    ApplyWhisperSettings();
                }
            },

            // Generate support files (copy or file-system write)
            new PaletteCommand
            {
                Id = "dev.generateScriptingSupportFiles",
                Name = "Generate Scripting Support Files...",
                Description = "Copy or write API guides, LLM instructions, and TypeScript authoring scaffold files",
                Category = CommandCategory.Developer,
                Keywords = new[] { "typescript", "dts", "lua", "janet", "api", "guide", "workspace", "llm", "scaffold", "generate", "scripting" },
                Execute = GenerateScriptingSupportFiles
            },

            // Developer: Save Events Schema
            new PaletteCommand
            {
                Id = "dev.saveEventsSchema",
                Name = "Save Events JSON Schema to Workspace",
                Description = "Copy events.schema.json into the current workspace for IntelliSense",
                Category = CommandCategory.Developer,
                Keywords = new[] { "events", "schema", "json", "generate", "triggers" },
                Execute = () =>
                {
                    // When no workspace is open, the target is the application's base directory
                    // instead. CopySchemaTo returns the path it wrote, and that path is what gets
                    // logged.
                    var dest = ScriptEventDispatcher.CopySchemaTo(
                        _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory);
                    // The destination goes to the console so the user can see where the file
                    // landed, including when the base directory fallback was used.
                    AppendToConsole("INFO", $"Events schema saved to: {dest}");
                }
            },

            // Developer: Save Queue View Schema
            new PaletteCommand
            {
                Id = "dev.saveViewSchema",
                Name = "Save Queue View JSON Schema to Workspace",
                Description = "Copy queue-view.schema.json into the workspace views folder for IntelliSense",
                Category = CommandCategory.Developer,
                Keywords = new[] { "view", "schema", "json", "queue", "processor" },
                Execute = () =>
                {
                    // This schema goes into a views subfolder of the workspace, or of the base
                    // directory when no workspace is open. The events, tools and queues schemas
                    // are copied to the root.
                    var workspaceViews = Path.Combine(
                        _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory,
                        "views");
                    // CreateDirectory does nothing if the folder already exists, so running the
                    // command again does not fail at this step.
                    Directory.CreateDirectory(workspaceViews);
                    // The source is read from the Scripting folder under the application's base
                    // directory, whichever workspace is open.
                    var src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "Scripting", "queue-view.schema.json");
                    var dest = Path.Combine(workspaceViews, "queue-view.schema.json");
                    // overwrite: true replaces an earlier copy. A missing source makes File.Copy
                    // throw, and this lambda has no catch, so the log line below runs only after a
                    // successful copy.
                    File.Copy(src, dest, overwrite: true);
                    AppendToConsole("INFO", $"Queue view schema saved to: {dest}");
                }
            },

            // Developer: Save Tools Schema
            new PaletteCommand
            {
                Id = "dev.saveToolsSchema",
                Name = "Save Tools JSON Schema to Workspace",
                Description = "Copy tools.schema.json into the current workspace for IntelliSense",
                Category = CommandCategory.Developer,
                Keywords = new[] { "tools", "schema", "json", "custom", "mcp" },
                Execute = () =>
                {
                    // Same root-or-base-directory fallback as the events schema, with the copy
                    // delegated to WorkspaceToolRegistry, which returns the written path.
                    var dest = WorkspaceToolRegistry.CopySchemaTo(
                        _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory);
                    AppendToConsole("INFO", $"Tools schema saved to: {dest}");
                }
            },

            // Developer: Save Queues Schema
            new PaletteCommand
            {
                Id = "dev.saveQueuesSchema",
                Name = "Save Queues JSON Schema to Workspace",
                Description = "Copy queues.schema.json into the current workspace for IntelliSense",
                Category = CommandCategory.Developer,
                Keywords = new[] { "queues", "schema", "json", "workers", "pool" },
                Execute = () =>
                {
                    // Uses the same fallback as the other schema commands, but the file is copied
                    // straight into the chosen root and no directory is created first.
                    var workspace = _currentWorkspace?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory;
                    var src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "Scripting", "queues.schema.json");
                    var dest = Path.Combine(workspace, "queues.schema.json");
                    // An existing queues.schema.json in the target is replaced. A missing source
                    // throws before the log line, as with the queue view schema.
                    File.Copy(src, dest, overwrite: true);
                    AppendToConsole("INFO", $"Queues schema saved to: {dest}");
                }
            },

            // Developer: Reset All Help State
            new PaletteCommand
            {
                Id = "dev.help.reset",
                Name = "Reset All Help State",
                Description = "Reset hints, tours, checklists, and wizard (developer tool)",
                Category = CommandCategory.Developer,
                Keywords = new[] { "hint", "tour", "checklist", "wizard", "reset", "onboarding" },
                Execute = () =>
                {
                    // The hint, tour and checklist services are reset and notifications are
                    // cleared before any stored settings keys are deleted.
                    _hintService.ResetAll();
                    _tourService.ResetAll();
                    _checklistService.ResetAll();
                    _notificationService.Clear();
                    // Clear achievement state
                    foreach (var kvp in _achievementMap)
                        _appSettings.Delete("Achievement_" + kvp.Key);
                    // Achievement keys are built as "Achievement_" plus each key of
                    // _achievementMap, so only achievements listed in that map are removed.
                    // WizardCompleted is deleted along with them.
                    _appSettings.Delete("WizardCompleted");
                    // Checklists are refreshed after the resets so the help pane shows them in
                    // their cleared state immediately.
                    _helpPane.RefreshChecklists();
                    // The log line only reports the reset. Nothing here reopens the wizard in the
                    // current session; its return depends on the WizardCompleted key deleted
                    // above.
                    _consoleLogger.Log("info", "All help state reset — wizard will re-appear on next launch");
                }
            },

            // Keyboard shortcut reference
            new PaletteCommand
            {
                Id = "help.shortcuts",
                Name = "Keyboard Shortcuts",
                Description = "Browse all keyboard shortcuts and commands",
                Category = CommandCategory.View,
                Keywords = new[] { "shortcut", "keybinding", "hotkey", "reference" },
                Execute = () =>
                {
                    // The reference dialog receives the same registry these commands were added
                    // to, so it lists whatever was registered by the time it opens.
                    var dialog = new Panels.ShortcutReference(_commandRegistry)
                    {
                        Owner = this
                    };
                    // The dialog is shown modally, so the command returns only after the user
                    // closes it.
                    dialog.ShowDialog();
                }
            }
        ]);
    }

    /// <summary>
    /// Verifies the job held by _jobValidation. When no job is set, the method completes without
    /// doing anything.
    /// </summary>
    private async Task VerifyCurrentQueueJob()
    {
        // The job is read into a local once, so the null check and the awaited call use the same
        // instance even if CurrentJob changes meanwhile.
        var job = _jobValidation.CurrentJob;
        if (job != null)
            await VerifyJobAsync(job);
    }

    /// <summary>
    /// Same shape as VerifyCurrentQueueJob, but it archives the job instead of verifying it.
    /// </summary>
    private async Task ArchiveCurrentQueueJob()
    {
        // As above, reading CurrentJob once keeps the check and the archive call on the same job.
        var job = _jobValidation.CurrentJob;
        if (job != null)
            await ArchiveJobAsync(job);
    }
}

/*
 * Builds the main window's dockable panes and connects them to the window and its services.
 * InitializePaneControls resolves each pane from the service container and hands it loggers,
 * services and callback delegates that reach back into the browser tab manager, layout service and
 * script task manager. It subscribes to workspace, workflow and queue events and marshals each
 * handler onto the UI thread. Only after all wiring does it place the panes into their
 * anchorables, hide experimental items and attach the script document manager to the docking
 * manager. The rest of the file syncs menu check marks with pane and layout state, looks up panes
 * by name for IPaneManager callers, and routes menu clicks to ToggleAnchorable.
 */
using System.Collections.Concurrent;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Talletix.Panels;
using Talletix.Services;
using Talletix.Scripting;
using Talletix.Scripting.Ollama;
using Talletix.Data;
using Talletix.Models;
using Talletix.Browser;
using Talletix.RemoteOps;
using Talletix.Mcp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using NAudio.Wave;
using System.ComponentModel;
using System.Media;
using System.Windows.Interop;
using System.Drawing;
using System.Drawing.Imaging;
using Size = System.Drawing.Size;
using WpfMessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;

using WinForms = System.Windows.Forms;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using Mouse = System.Windows.Input.Mouse;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using RectangleF = System.Drawing.RectangleF;
using DrawPen = System.Drawing.Pen;
using WinPen = System.Windows.Media.Pen;
using Screen = System.Windows.Forms.Screen;

namespace Talletix;

public partial class MainWindow : Window, INotifyPropertyChanged, IPaneManager, IPickerProvider
{
/// <summary>
/// Must run once, after the fields it reads (_services, _consoleLogger, the controllers and
/// _browserTabManager) are set, because every step either resolves a pane or subscribes to those
/// objects; subscribing twice would run each handler twice per event.
/// </summary>
private void InitializePaneControls()
{
	// Console pane
	_consolePane = _services.GetRequiredService<ConsolePane>();

	// Wire the logger's EntryLogged event to the console pane
	_consoleLogger.EntryLogged += OnConsoleLoggerEntryLogged;

	// Secrets pane
	_secretsPane = _services.GetRequiredService<SecretsPane>();

	// Workspace pane
	_workspacePane = _services.GetRequiredService<WorkspacePane>();
	// Dispatcher.Invoke runs the handler on the UI thread and blocks the raising thread until it
	// finishes, so pane and status bar updates happen on the dispatcher whichever thread opened or
	// closed the workspace.
	_workspaceRuntimeController.WorkspaceOpened += result => Dispatcher.Invoke(() => OnWorkspaceRuntimeOpened(result));
	_workspaceRuntimeController.WorkspaceClosed += () => Dispatcher.Invoke(OnWorkspaceRuntimeClosed);
	// A script's g.workflows.switch shows in the views, status bar, workspace pane and dropdown as
	// the window's own switch does, with the name the controller returns. The one a workspace open
	// restores shows once the window takes up that workspace.
	_workflowRuntimeController.WorkflowSwitched += result => Dispatcher.Invoke(() =>
	{
		// A switch reported for a workspace other than _currentWorkspace is dropped here rather
		// than applied to the visible one.
		if (result.Workspace == _currentWorkspace) ApplyWorkflowUiState(result.WorkflowName);
	});

	// Gives the automation service two callbacks, one to open a workspace by path and one to close
	// the window, both run through UIDispatcher. A failed open becomes an
	// InvalidOperationException so the automation caller sees an exception instead of a result
	// object; a null Error falls back to a fixed message.
	_automationControlService.Configure(
		path => UIDispatcher.RunAsync(async () =>
		{
			var result = await _workspaceRuntimeController.OpenWorkspaceAsync(path);
			if (!result.Success)
				throw new InvalidOperationException(result.Error ?? "Failed to open workspace.");
		}),
		() => UIDispatcher.RunAsync(Close));

	// LLM Insight pane
	_llmInsightPane = _services.GetRequiredService<LlmInsightPane>();

	// Task Manager pane
	_taskManagerPane = _services.GetRequiredService<TaskManagerPane>();
	// The task manager pane shares the same _scriptTaskManager instance that the queue processor's
	// CancelScript uses below, so scripts stopped from either pane are the same tasks.
	_taskManagerPane.TaskManager = _scriptTaskManager;
	_taskManagerPane.OperationalEvents = _services.GetRequiredService<IOperationalEventBus>();
	_taskManagerPane.TaskLogRepository = _services.GetRequiredService<TaskLogRepository>();

	// History pane
	_historyPane = _services.GetRequiredService<HistoryPane>();

	// Search pane
	_searchPane = _services.GetRequiredService<SearchPane>();
	_searchPane.Logger = _consoleLogger;

	// Store pane
	_storePane = _services.GetRequiredService<StorePane>();
	_storePane.Logger = _consoleLogger;

	// Queue pane
	_queuePane = _services.GetRequiredService<QueuePane>();
	_queuePane.Logger = _consoleLogger;
	_queuePane.WorkerService = _queueWorkerService;
	_queuePane.OperationalEvents = _services.GetRequiredService<IOperationalEventBus>();

	// Workflow flow ledger pane
	_workflowLedgerPane = _services.GetRequiredService<WorkflowLedgerPane>();
	_workflowLedgerPane.Logger = _consoleLogger;
	_workflowLedgerPane.OperationalEvents = _services.GetRequiredService<IOperationalEventBus>();

	// Queue Processor pane
	_queueProcessorPane = _services.GetRequiredService<QueueProcessorPane>();
	_queueProcessorPane.Logger = _consoleLogger;
	// A delegate rather than a value, so _workspaceServices.Queue is read each time the pane asks,
	// not once here.
	_queueProcessorPane.GetQueueRepository = () => _workspaceServices.Queue;
	_queueProcessorPane.ActionScriptRequested += OnQueueProcessorActionRequested;
	_queueProcessorPane.RunOnSelectScript = OnQueueProcessorOnSelectScript;
	_queueProcessorPane.CancelScript = id => _scriptTaskManager.Stop(id);
	// Queue processor tabs are created with Scripted origin, and only the id goes back to the
	// pane; every other tab callback below takes that id.
	_queueProcessorPane.CreateTab = async name =>
	{
		var tab = await _browserTabManager.CreateTabAsync(name, TabOrigin.Scripted);
		return tab.Id;
	};
	// When no web view comes back for the id, the navigation is skipped without an error.
	_queueProcessorPane.NavigateTab = (tabId, url) =>
	{
		_browserTabManager.GetWebViewForTab(tabId)?.Navigate(url);
	};
	_queueProcessorPane.CloseTab = tabId => _browserTabManager.CloseTab(tabId);
	_queueProcessorPane.ReviewActionScriptRequested += OnQueueProcessorReviewActionRequested;
	_queueProcessorPane.SetTabActionButtons = (tabId, buttons) =>
	{
		var tab = _browserTabManager.GetTab(tabId);
		// An unknown id gives a null tab, and the buttons are then not set.
		tab?.SetActionButtons(buttons);
	};
	_queueProcessorPane.SetTabViewport = (tabId, preset) =>
	{
		_browserTabManager.SetViewportByName(tabId, preset);
	};
	_queueProcessorPane.ApplyLayout = (layoutName, paneCount) =>
	{
		// The name is matched case-insensitively, so "Quad" and "quad" both pick the quad layout,
		// and layoutName must not be null. paneCount is used only by horizontal and vertical; any
		// other name, such as "single", falls back to a 2 by 2 grid.
		switch (layoutName.ToLowerInvariant())
		{
			case "quad": _layoutService.ApplyQuadLayout(); break;
			case "horizontal": _layoutService.ApplyHorizontalLayout(paneCount); break;
			case "vertical": _layoutService.ApplyVerticalLayout(paneCount); break;
			default: _layoutService.ApplyGridLayout(2, 2); break;
		}
	};
	_queueProcessorPane.RenameTab = (tabId, name) =>
	{
		var tab = _browserTabManager.GetTab(tabId);
		// The rename is skipped when the id no longer matches a tab.
		if (tab != null) tab.Name = name;
	};
	// Returns the matching unsubscribe action. The handler stays attached to TabClosed until the
	// pane invokes that action.
	_queueProcessorPane.SubscribeTabClosed = handler =>
	{
		_browserTabManager.TabClosed += handler;
		return () => _browserTabManager.TabClosed -= handler;
	};
	_queueProcessorPane.ReloadViews = () => ReloadQueueProcessorViewsForActiveWorkflow();
	// _currentWorkspace is read when the pane calls this delegate, not when it is wired, so a
	// source created after a workspace switch gets the new workspace.
	_queueProcessorPane.CreateExternalSource = (config) =>
	{
		return new ExternalQueueSource(
			_scriptContextFactory,
			_services.GetRequiredService<ScriptLanguageEngineRegistry>(),
			_currentWorkspace,
			config.Source,
			config.BasePath,
			_consoleLogger);
	};

	// Workers pane
	_workersPane = _services.GetRequiredService<WorkersPane>();
	_workersPane.WorkerService = _queueWorkerService;
	_workersPane.OperationalEvents = _services.GetRequiredService<IOperationalEventBus>();

	// MCP History pane
	_mcpHistoryPane = _services.GetRequiredService<McpHistoryPane>();
	_mcpHistoryPane.Logger = _consoleLogger;
	// The MCP history pane gets the audit service, its repository and the settings repository
	// together in one call.
	_mcpHistoryPane.SetAuditService(
		_services.GetRequiredService<McpAuditService>(),
		_services.GetRequiredService<McpAuditRepository>(),
		_services.GetRequiredService<AppSettingsRepository>());
	_approvalCenterPane = _services.GetRequiredService<ApprovalCenterPane>();

	// Intercept pane
	_interceptPane = _services.GetRequiredService<InterceptPane>();
	_interceptPane.Logger = _consoleLogger;
	_interceptPane.SetService(_interceptionService);

	// HTTP Client pane
	_httpClientPane = _services.GetRequiredService<HttpClientPane>();
	_httpClientPane.Logger = _consoleLogger;

	// Terminal pane
	_terminalPane = _services.GetRequiredService<TerminalPane>();

	// Help pane
	_helpPane = _services.GetRequiredService<HelpPane>();
	_helpPane.Logger = _consoleLogger;
	_helpPane.ChecklistService = _checklistService;
	_helpPane.TourRequested += tourId => StartTour(tourId);
	_helpPane.OpenExampleRequested += (title, content) => OpenScratchpadWithContent(title, content);
	// Goals are parsed only when a non-empty setting exists. Otherwise the help pane keeps
	// whatever Goals value it already had.
	var savedGoals = _appSettings.Get("UserGoals");
	if (!string.IsNullOrEmpty(savedGoals))
		_helpPane.Goals = ParseUserGoals(savedGoals);

	// Wire up history pane events
	_historyPane.SetService(_networkCaptureService);
	_historyPane.Logger = _consoleLogger;
	// The null-conditional on _browserTabManager means a missing tab manager and the absence of an
	// active web view both end with no navigation.
	_historyPane.NavigateToUrl = async (url) =>
	{
		var tabWebView = _browserTabManager?.GetActiveWebView();
		if (tabWebView != null)
			tabWebView.Navigate(url);
	};
	_historyPane.OpenInNewTab = async (url) =>
	{
		// History entries opened this way create a User-origin tab, unlike the Scripted tabs the
		// queue processor creates.
		var tab = await _browserTabManager.CreateTabAsync(origin: TabOrigin.User);
		_browserTabManager.GetWebViewForTab(tab.Id)?.Navigate(url);
	};
	// The entry is loaded before the pane is revealed. ToggleAnchorable with true is the same form
	// this method uses everywhere it brings a pane into view.
	_historyPane.SendToHttpClient = (entry) =>
	{
		_httpClientPane.LoadRequest(entry);
		ToggleAnchorable(HttpClientAnchorable, true);
	};

	// Wire up script infrastructure
	_scriptContextFactory.SetWorkerService(_queueWorkerService);
	// The interception service gets the same task manager and context factory the panes use, and
	// the factory has just been given the worker service.
	_interceptionService.SetScriptServices(_scriptTaskManager, _scriptContextFactory);

	// Wire up event dispatcher
	_scriptEventDispatcher.TriggerCountChanged += count =>
	{
		// Trigger count changes update the status bar and the toolbar chips together on the UI
		// thread.
		Dispatcher.Invoke(() =>
		{
			StatusBar.SetTriggerCount(count);
			UpdateToolbarChips();
		});
	};

	// Refresh toolbar chips when queue definitions change
	_queueWorkerService.DefinitionsChanged += () =>
	{
		Dispatcher.Invoke(() => UpdateToolbarChips());
	};

	// Initialize LLM provider from saved settings and wire console logger
	var aiSettings = _aiSettingsRepo.Load();
	// The LLM provider is set up from the settings loaded on the line above, before the TTS
	// settings are applied and the voice service gets the console logger.
	InitializeLlmProvider(aiSettings);
	ApplyTtsSettings();
	_voiceService.Logger = _consoleLogger;

	// Wire up workspace pane events
	_workspacePane.FileOpened += OnWorkspaceFileOpened;
	_workspacePane.NewScratchpadRequested += (s, e) => OpenNewScratchpad();
	_workspacePane.TreeRefreshed += (s, e) =>
	{
		// A tree refresh can add or remove workflow files, so the queue processor views and
		// toolbar chips are rebuilt from it.
		ReloadQueueProcessorViewsForActiveWorkflow();
		UpdateToolbarChips();
	};
	_workspacePane.WorkflowCreated += async (s, name) =>
	{
		if (_currentWorkspace == null) return;
		// The dropdown is repopulated before the switch so the new name is already in the list.
		// The checklist flag is set only after the switch has been awaited.
		PopulateWorkflowDropdown(_currentWorkspace);
		await SwitchWorkflowAsync(name);
		_checklistService.SetFlag("Checklist_WorkflowCreated");
	};
	_workspacePane.WorkflowDeleted += async (s, name) =>
	{
		if (_currentWorkspace == null) return;
		// When the deleted workflow is the active one, the window first switches to no workflow
		// (null). Only then is the dropdown rebuilt without it.
		if (_activeWorkflowName == name)
			await SwitchWorkflowAsync(null);
		PopulateWorkflowDropdown(_currentWorkspace);
	};
	_workspacePane.WorkflowRenamed += async (s, args) =>
	{
		if (_currentWorkspace == null) return;
		// Compared against the old name before repopulating. For example, renaming "a" to "b"
		// while "a" is active gives isActive true, the dropdown is rebuilt, and the window
		// switches to "b".
		bool isActive = _activeWorkflowName == args.OldName;
		PopulateWorkflowDropdown(_currentWorkspace);
		if (isActive)
			await SwitchWorkflowAsync(args.NewName);
	};
	_workspacePane.WorkflowToggled += async (s, args) =>
	{
		if (_currentWorkspace == null) return;
		// Only disabling the active workflow drops to no workflow. Enabling a workflow, or
		// disabling another one, just rebuilds the dropdown.
		if (!args.IsEnabled && _activeWorkflowName == args.Name)
			await SwitchWorkflowAsync(null);
		PopulateWorkflowDropdown(_currentWorkspace);
	};
	_workspacePane.WorkflowImported += async (s, name) =>
	{
		if (_currentWorkspace == null) return;
		PopulateWorkflowDropdown(_currentWorkspace);
		await SwitchWorkflowAsync(name);
	};

	// Wire up workspace cross-service events
	_workspaceServices.WorkflowSwitchRequested += (name) =>
	{
		// The async lambda given to Dispatcher.Invoke is an async void action, so Invoke returns
		// at its first await rather than when the switch completes. Requests for the already
		// active name are ignored.
		Dispatcher.Invoke(async () =>
		{
			if (_activeWorkflowName == name) return;
			await SwitchWorkflowAsync(name);
		});
	};
	_workspaceServices.WorkflowRefreshRequested += () =>
	{
		Dispatcher.Invoke(() =>
		{
			// Refresh requests with no open workspace are ignored.
			if (_currentWorkspace != null)
			{
				PopulateWorkflowDropdown(_currentWorkspace);
				_workspacePane.RefreshTree();
			}
		});
	};

	// Wire up recent workspaces repository
	_workspacePane.SetRecentWorkspacesRepository(_recentWorkspacesRepo);

	// Wire up workspace pane services
	_workspacePane.SetEventDispatcher(_scriptEventDispatcher);
	// The workspace pane receives the same worker service, registries and event bus instances
	// passed to the other panes above.
	_workspacePane.SetWorkerService(_queueWorkerService);
	_workspacePane.SetStrategyRegistry(_strategyRegistry);
	_workspacePane.SetWorkspaceServices(_workspaceServices);
	_workspacePane.SetOperationalEvents(_services.GetRequiredService<IOperationalEventBus>());
	_workspacePane.SetToolRegistry(_workspaceToolRegistry);
	_workspacePane.ShowWorkersPane = () => ToggleAnchorable(WorkersAnchorable, true);
	_workspacePane.ShowQueuePane = () => ToggleAnchorable(QueueAnchorable, true);
	_workspacePane.WorkflowLedgerEvidenceRequested += (_, request) =>
	{
		ToggleAnchorable(WorkflowLedgerAnchorable, true);
		// Evidence is shown for the active workflow, with the request's sample item id. The status
		// bar names the queue the request came from.
		_workflowLedgerPane.ShowWorkflowEvidence(_activeWorkflowName, request.SampleItemId);
		StatusBar.SetContext($"Workflow ledger evidence for queue '{request.QueueName}'");
	};
	_workspacePane.ShowQueueProcessorWithView = (viewName) =>
	{
		ToggleAnchorable(QueueProcessorAnchorable, true);
		_queueProcessorPane.SelectView(viewName);
	};

	// Initialize secrets view model binding
	_secretViewModels = [];
	LoadSecretsIntoViewModel();
	_secretsPane.BindSecrets(_secretViewModels);
	WireSecretsPaneEvents();

	// Assign pane content to anchorables
	AssignPanesToDock();

	// Bind ScriptDocumentManager to docking manager
	_scriptDocumentManager.Initialize(DockingManager);
	// Runs after the panes are docked and the script document manager is attached to
	// DockingManager. An applied script updates its step in the step manager and reports it in the
	// status bar.
	_scriptDocumentManager.ScriptApplied += (_, step) =>
	{
		_stepManager.Update(step);
		StatusBar.SetContext("Script applied");
	};
}

/// <summary>
/// Puts each resolved pane instance into its anchorable's Content, then hides the experimental
/// items as the last step.
/// </summary>
private void AssignPanesToDock()
{
	ConsoleAnchorable.Content = _consolePane;
	SecretsAnchorable.Content = _secretsPane;
	WorkspaceAnchorable.Content = _workspacePane;
	LlmInsightAnchorable.Content = _llmInsightPane;
	TaskManagerAnchorable.Content = _taskManagerPane;
	HistoryAnchorable.Content = _historyPane;
	SearchAnchorable.Content = _searchPane;
	StoreAnchorable.Content = _storePane;
	QueueAnchorable.Content = _queuePane;
	QueueProcessorAnchorable.Content = _queueProcessorPane;
	WorkersAnchorable.Content = _workersPane;
	McpHistoryAnchorable.Content = _mcpHistoryPane;
	ApprovalCenterAnchorable.Content = _approvalCenterPane;
	InterceptAnchorable.Content = _interceptPane;
	HttpClientAnchorable.Content = _httpClientPane;
	TerminalAnchorable.Content = _terminalPane;
	HelpAnchorable.Content = _helpPane;

	// Hide experimental panes
	HideExperimentalPanes();
}

/// <summary>
/// Menu items and toolbar buttons are collapsed, while the anchorables are hidden through
/// AvalonDock. A hidden anchorable can be shown again, so names such as "steps" still reach these
/// panes through GetAnchorableByName.
/// </summary>
private void HideExperimentalPanes()
{
	// Experimental menu items and separators
	StepsMenuItem.Visibility = Visibility.Collapsed;
	SequencesMenuItem.Visibility = Visibility.Collapsed;
	PlaybackMenuItem.Visibility = Visibility.Collapsed;
	CompaniesMenuItem.Visibility = Visibility.Collapsed;
	JobsMenuItem.Visibility = Visibility.Collapsed;
	ExtractorMenuItem.Visibility = Visibility.Collapsed;
	OmniParserMenuItem.Visibility = Visibility.Collapsed;
	ExperimentalSeparator1.Visibility = Visibility.Collapsed;
	ExperimentalSeparator2.Visibility = Visibility.Collapsed;

	// Run menu (Record/Play only) and corresponding toolbar buttons
	RunMenu.Visibility = Visibility.Collapsed;
	RecordButton.Visibility = Visibility.Collapsed;
	StopRecordButton.Visibility = Visibility.Collapsed;
	RecordSeparator.Visibility = Visibility.Collapsed;

	// Hide anchorables for experimental panes
	StepEditorAnchorable.Hide();
	StepsAnchorable.Hide();
	SequencesAnchorable.Hide();
	PlaybackAnchorable.Hide();
	CompaniesAnchorable.Hide();
	JobsAnchorable.Hide();
	ExtractorAnchorable.Hide();
	OmniParserAnchorable.Hide();

	// LLM tools
	LoadLlmMenuItem.Visibility = Visibility.Collapsed;
	LlmToolsSeparator.Visibility = Visibility.Collapsed;
	LoadLlmButton.Visibility = Visibility.Collapsed;
}

/// <summary>
/// Syncs menu item checked states with current UI state.
/// </summary>
private void SyncMenuState()
{
	// Theme
	ThemeLightMenuItem.IsChecked = ThemeService.CurrentTheme == AppTheme.Light;
	ThemeDarkMenuItem.IsChecked = ThemeService.CurrentTheme == AppTheme.Dark;

	// Layout
	LayoutSingleMenuItem.IsChecked = _currentLayout == "single";
	// The layout check marks compare the _currentLayout string exactly. Any value other than these
	// four leaves all four unchecked.
	LayoutHorizontalMenuItem.IsChecked = _currentLayout == "horizontal";
	LayoutVerticalMenuItem.IsChecked = _currentLayout == "vertical";
	LayoutQuadMenuItem.IsChecked = _currentLayout == "quad";

	// Panes - use AvalonDock's IsVisible
	HistoryMenuItem.IsChecked = HistoryAnchorable?.IsVisible ?? false;
	// Each check mark follows AvalonDock's IsVisible. A null anchorable reads as false, so its
	// menu item is unchecked.
	WorkspaceMenuItem.IsChecked = WorkspaceAnchorable?.IsVisible ?? false;
	TasksMenuItem.IsChecked = TaskManagerAnchorable?.IsVisible ?? false;
	ConsoleMenuItem.IsChecked = ConsoleAnchorable?.IsVisible ?? false;
	SearchMenuItem.IsChecked = SearchAnchorable?.IsVisible ?? false;
	StoreMenuItem.IsChecked = StoreAnchorable?.IsVisible ?? false;
	QueuesMenuItem.IsChecked = QueueAnchorable?.IsVisible ?? false;
	WorkflowLedgerMenuItem.IsChecked = WorkflowLedgerAnchorable?.IsVisible ?? false;
	QueueProcessorMenuItem.IsChecked = QueueProcessorAnchorable?.IsVisible ?? false;
	WorkersMenuItem.IsChecked = WorkersAnchorable?.IsVisible ?? false;
	McpHistoryMenuItem.IsChecked = McpHistoryAnchorable?.IsVisible ?? false;
	ApprovalCenterMenuItem.IsChecked = ApprovalCenterAnchorable?.IsVisible ?? false;
	InterceptMenuItem.IsChecked = InterceptAnchorable?.IsVisible ?? false;
	HttpClientMenuItem.IsChecked = HttpClientAnchorable?.IsVisible ?? false;
	LlmInsightMenuItem.IsChecked = LlmInsightAnchorable?.IsVisible ?? false;
	SecretsMenuItem.IsChecked = SecretsAnchorable?.IsVisible ?? false;
	TerminalMenuItem.IsChecked = TerminalAnchorable?.IsVisible ?? false;
	HelpMenuItem.IsChecked = HelpAnchorable?.IsVisible ?? false;

	// Workspace-dependent items
	BackupWorkspaceMenuItem.IsEnabled = _currentWorkspace != null;
	// These three items are enabled only while a workspace is open.
	BackupManagedWorkspaceFilesMenuItem.IsEnabled = _currentWorkspace != null;
	CloseWorkspaceMenuItem.IsEnabled = _currentWorkspace != null;
}

#region IPaneManager Implementation

public void ShowPane(string paneName)
{
	// Names that GetAnchorableByName does not map return null, and the call then does nothing.
	// HidePane and TogglePane below behave the same way.
	var anchorable = GetAnchorableByName(paneName);
	anchorable?.Show();
}

public void HidePane(string paneName)
{
	var anchorable = GetAnchorableByName(paneName);
	anchorable?.Hide();
}

public void TogglePane(string paneName)
{
	var anchorable = GetAnchorableByName(paneName);
	if (anchorable != null)
		ToggleAnchorable(anchorable);
}

/// <summary>
/// Show comes before IsActive so a hidden pane is back in the layout before it is activated and
/// focused.
/// </summary>
public void FocusPane(string paneName)
{
	var anchorable = GetAnchorableByName(paneName);
	if (anchorable != null)
	{
		anchorable.Show();
		anchorable.IsActive = true;
	}
}

/// <summary>
/// Matching is case-insensitive and includes aliases; for example, "Ledger" becomes "ledger" and
/// returns WorkflowLedgerAnchorable. Panes missing from this switch, such as history or queues,
/// return null, so IPaneManager calls naming them have no effect.
/// </summary>
private LayoutAnchorable? GetAnchorableByName(string name)
{
	return name.ToLowerInvariant() switch
	{
		"steps" => StepsAnchorable,
		"sequences" => SequencesAnchorable,
		"console" => ConsoleAnchorable,
		"playback" => PlaybackAnchorable,
		"companies" => CompaniesAnchorable,
		"jobs" => JobsAnchorable,
		"secrets" => SecretsAnchorable,
		"workspace" => WorkspaceAnchorable,
		"workflow" or "workflowledger" or "ledger" => WorkflowLedgerAnchorable,
		"approvals" or "approval" or "approvalcenter" => ApprovalCenterAnchorable,
		"stepeditor" => StepEditorAnchorable,
		"help" => HelpAnchorable,
		_ => null
	};
}

#endregion

#region Pane Toggle Event Handlers

/// <summary>
/// Each menu handler toggles one fixed anchorable and ignores its sender and event arguments.
/// </summary>
private void ToggleStepsPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(StepsAnchorable);
private void ToggleSequencesPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(SequencesAnchorable);
private void ToggleConsolePane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(ConsoleAnchorable);
private void ToggleCompaniesPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(CompaniesAnchorable);
private void ToggleJobsPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(JobsAnchorable);
private void ToggleSecretsPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(SecretsAnchorable);
private void TogglePlaybackPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(PlaybackAnchorable);
private void ToggleWorkspacePane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(WorkspaceAnchorable);
private void ToggleTaskManagerPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(TaskManagerAnchorable);
private void ToggleExtractorPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(ExtractorAnchorable);
private void ToggleLlmInsightPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(LlmInsightAnchorable);
private void ToggleOmniParserPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(OmniParserAnchorable);
private void ToggleHistoryPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(HistoryAnchorable);
private void ToggleSearchPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(SearchAnchorable);
private void ToggleStorePane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(StoreAnchorable);
private void ToggleQueuePane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(QueueAnchorable);
private void ToggleWorkflowLedgerPane_Click(object sender, RoutedEventArgs e) => ToggleAnchorable(WorkflowLedgerAnchorable);
/// <summary>
/// Unlike the handlers above, this one opens the workflow operations console instead of toggling an
/// anchorable.
/// </summary>
private void OpenWorkflowOperationsConsole_Click(object sender, RoutedEventArgs e) => OpenWorkflowOperationsConsole();

#endregion
}

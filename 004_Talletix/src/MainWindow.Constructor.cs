/*
 * Builds the main window from services supplied by dependency injection and connects them to the
 * UI. The constructor stores each service in a field, then subscribes to whisper, voice, docking
 * and LLM events. It creates the XAML tree and runs the window's initialization steps in a fixed
 * order. Any handler that touches controls is marshalled through the window's Dispatcher, because
 * the services may raise events off the UI thread. The docking handler also does first-open
 * bookkeeping: it remembers the last real pane, fires one-time hints and sets checklist flags.
 * Work that needs the window to be shown waits for the Loaded event.
 */
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Themes;
using ICSharpCode.AvalonEdit;
using Microsoft.Win32;
using Talletix.Scripting;
using Talletix.Actions;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Talletix.Data;
using Talletix.HostedApi;
using Talletix.Panels;
using Talletix.Services;
using Talletix.ViewModels;
using SkiaSharp;
using Talletix.RemoteOps;
using Talletix.Input;
using Talletix.Mcp;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using static Talletix.Scripting.ScriptDocumentManager;

namespace Talletix
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged, Talletix.Services.IPaneManager, IPickerProvider
    {
        /// <summary>
        /// Console log entries waiting to be shown are held here; 500 is the only value the buffer
        /// is given in this code.
        /// </summary>
        private readonly ConsoleLogBatchBuffer _pendingConsoleLogs = new(500);
        /// <summary>
        /// Name of the active document layout, which starts as "single".
        /// </summary>
        private string _currentLayout = "single";
        /// <summary>
        /// Maps a string key to the docked document showing an open script, so an already open
        /// script can be found again.
        /// </summary>
        private readonly Dictionary<string, LayoutDocument> _openScriptDocuments = new();

        /// <summary>
        /// Every parameter is resolved by the container, so adding a service here also needs a
        /// registration for it.
        /// </summary>
        public MainWindow(
            SettingsDatabase settingsDb,
            AppSettingsRepository appSettings,
            AiSettingsRepository aiSettingsRepo,
            RecentWorkspacesRepository recentWorkspacesRepo,
            SecretsService secretsService,
            ApiClient apiClient,
            ConsoleLogger consoleLogger,
            IServiceProvider services,
            WorkspaceServiceManager workspaceServices,
            IWorkspaceRuntimeController workspaceRuntimeController,
            IWorkflowRuntimeController workflowRuntimeController,
            WorkspaceBackupService workspaceBackupService,
            LlmProviderHolder llmHolder,
            ScriptExecutorService scriptExecutorService,
            ScriptTaskManager scriptTaskManager,
            IOcrService ocrService,
            TtsService ttsService,
            VoiceCommandService voiceService,
            KeyboardManager keyboardManager,
            HostedApiServerService hostedApiServer,
            StepManager stepManager,
            CdpInputService cdpInputService,
            ActionSequenceStorage sequenceStorage,
            CommandRegistry commandRegistry,
            NavigationHistoryRepository navHistoryRepo,
            NetworkTrafficRepository networkTrafficRepo,
            NetworkCaptureService networkCaptureService,
            RequestInterceptionService interceptionService,
            ActionRecordingManager recordingManager,
            ActionPlaybackManager playbackManager,
            ListingDiscoveryWorkflow listingDiscovery,
            JobValidationWorkflow jobValidation,
            PlaybackViewModel playbackViewModel,
            BrowserTabManager browserTabManager,
            BrowserTabSyncService tabSyncService,
            DocumentLayoutService layoutService,
            Talletix.Scripting.ScriptDocumentManager scriptDocumentManager,
            WorkspaceSyncService workspaceSyncService,
            CommandPalette commandPalette,
            TabSwitcher tabSwitcher,
            Talletix.Services.ScriptContextFactory scriptContextFactory,
            Talletix.Scripting.ScriptEventDispatcher scriptEventDispatcher,
            Talletix.Scripting.QueueWorkerService queueWorkerService,
            Talletix.Scripting.DomMutationService domMutationService,
            AutomationControlService automationControlService,
            WorkspaceToolRegistry workspaceToolRegistry,
            Talletix.Scripting.StrategyRegistry strategyRegistry,
            Talletix.Scripting.IWhisperService whisperService,
            Talletix.Services.DomainWhitelistService domainWhitelistService,
            Talletix.Services.McpAuditService mcpAuditService,
            Talletix.Data.McpAuditRepository mcpAuditRepo,
            Talletix.Services.McpToolApprovalService mcpToolApproval,
            Talletix.Services.ISecretDialogMediator secretDialogMediator,
            Talletix.Services.TourService tourService,
            Talletix.Services.HintService hintService,
            Talletix.Services.ChecklistService checklistService,
            Talletix.Services.NotificationService notificationService,
            Talletix.Services.IDispatcher uiDispatcher,
            Talletix.Services.TalletixLaunchOptions launchOptions)
        {
            _settingsDb = settingsDb;
            _appSettings = appSettings;
            _aiSettingsRepo = aiSettingsRepo;
            _recentWorkspacesRepo = recentWorkspacesRepo;
            _secretsService = secretsService;
            _apiClient = apiClient;
            _consoleLogger = consoleLogger;
            _services = services;
            _workspaceServices = workspaceServices;
            _workspaceRuntimeController = workspaceRuntimeController;
            _workflowRuntimeController = workflowRuntimeController;
            _workspaceBackupService = workspaceBackupService;
            _llmHolder = llmHolder;
            _scriptExecutorService = scriptExecutorService;
            _uiDispatcher = uiDispatcher;
            _scriptTaskManager = scriptTaskManager;
            _ocrService = ocrService;
            _ttsService = ttsService;
            _voiceService = voiceService;
            _keyboardManager = keyboardManager;
            _hostedApiServer = hostedApiServer;
            _stepManager = stepManager;
            _cdpInputService = cdpInputService;
            _sequenceStorage = sequenceStorage;
            _commandRegistry = commandRegistry;
            _navHistoryRepo = navHistoryRepo;
            _networkTrafficRepo = networkTrafficRepo;
            _networkCaptureService = networkCaptureService;
            _interceptionService = interceptionService;
            _recordingManager = recordingManager;
            _playbackManager = playbackManager;
            _listingDiscovery = listingDiscovery;
            _jobValidation = jobValidation;
            _playbackViewModel = playbackViewModel;
            _browserTabManager = browserTabManager;
            _tabSyncService = tabSyncService;
            _layoutService = layoutService;
            _scriptDocumentManager = scriptDocumentManager;
            _workspaceSyncService = workspaceSyncService;
            _commandPalette = commandPalette;
            _tabSwitcher = tabSwitcher;
            _scriptContextFactory = scriptContextFactory;
            _scriptEventDispatcher = scriptEventDispatcher;
            _queueWorkerService = queueWorkerService;
            _domMutationService = domMutationService;
            _automationControlService = automationControlService;
            _workspaceToolRegistry = workspaceToolRegistry;
            _strategyRegistry = strategyRegistry;
            _domainWhitelistService = domainWhitelistService;
            _mcpAuditService = mcpAuditService;
            _mcpAuditRepo = mcpAuditRepo;
            _mcpToolApproval = mcpToolApproval;
            // The approval queue is fetched from the provider rather than injected, and
            // GetRequiredService throws if it is not registered.
            _mcpApprovalQueue = services.GetRequiredService<Talletix.Services.IMcpApprovalQueueService>();
            _secretDialogMediator = secretDialogMediator;
            _tourService = tourService;
            _hintService = hintService;
            _checklistService = checklistService;
            _notificationService = notificationService;
            _launchOptions = launchOptions;
            // The injected interface is cast to the concrete WhisperService, so any other
            // registered implementation makes construction throw InvalidCastException.
            _whisperService = (Talletix.Scripting.WhisperService)whisperService;
            // The script context factory gets the same whisper instance that the window watches.
            _scriptContextFactory.SetWhisperService(_whisperService);

            // Wire up whisper loading state events
            _whisperService.LoadingStarted += () => Dispatcher.Invoke(UpdateVoiceButtonState);
            // Dispatcher.Invoke blocks the thread raising the event until the voice button state
            // has been updated on the UI thread.
            _whisperService.LoadingFinished += () => Dispatcher.Invoke(UpdateVoiceButtonState);

            // Wire up voice mic UI feedback
            _voiceService.RecordingStarted += () => Dispatcher.Invoke(UpdateVoiceButtonState);
            _voiceService.RecordingStopped += () => Dispatcher.Invoke(UpdateVoiceButtonState);
            // Volume changes use BeginInvoke, which queues the update without waiting, so frequent
            // level events do not stall the thread that raises them.
            _voiceService.VolumeChanged += level => Dispatcher.BeginInvoke(() => VoiceLevelBar.Value = level);
            _voiceService.SpeechRecognized += OnSpeechRecognized;

            // This creates the named XAML elements (HintPopup, DockingManager, VoiceLevelBar and
            // others), so every line below that uses them must come after it. The subscriptions
            // above only capture handlers and do not touch these controls yet.
            InitializeComponent();

            // Wire PaneHelpCommand
            CommandBindings.Add(new CommandBinding(PaneHelpCommand, (_, e) =>
            {
                // The command parameter is read as a string, so a non-string parameter reaches
                // ShowHelpForPane as null.
                ShowHelpForPane(e.Parameter as string);
            }));

            // The grid picker is prepared right after the XAML exists, so the controls it uses are
            // available.
            InitializeGridPicker();
            // The hint popup is placed by a custom callback instead of WPF's built-in placement
            // modes.
            HintPopup.CustomPopupPlacementCallback = HintPopup_Placement;

            // Timer to refresh worker chip status every 3s
            _workerChipTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _workerChipTimer.Tick += (_, _) => UpdateWorkerChipStatus();

            // Intercept close on anchorable panes — hide instead of destroy
            DockingManager.AnchorableClosing += (_, e) =>
            {
                // Cancelling the close keeps the anchorable in the layout, and hiding it lets the
                // same pane instance be shown again later.
                e.Cancel = true;
                e.Anchorable.Hide();
            };

            DockingManager.ActiveContentChanged += (_, _) =>
            {
                // newPath is null whenever the active content is not a standalone script editor,
                // and HighlightFile then receives null.
                var newPath = (DockingManager.ActiveContent as Talletix.Panels.StandaloneScriptEditor)?.ScriptFile?.FilePath;
                _workspacePane?.HighlightFile(newPath);

                // Track real panes (skip help — don't overwrite when showing help)
                var activeAnchorable = DockingManager.Layout
                    .Descendents().OfType<LayoutAnchorable>()
                    .FirstOrDefault(a => a.Content == DockingManager.ActiveContent);
                // The help pane is skipped, so the remembered pane stays the one that was active
                // before help was opened.
                if (activeAnchorable != null && activeAnchorable.ContentId != "help")
                {
                    _lastActivePaneContentId = activeAnchorable.ContentId;
                }

                // Fire console-first-open hint on first console open
                if (activeAnchorable?.ContentId == "console" && _appSettings.Get("Hint_console-first-open_Fired") == null)
                {
                    _appSettings.Set("Hint_console-first-open_Fired", "1");
                    _hintService.TriggerHint("console-first-open");
                }

                // Fire mcp-connect-ai hint on first McpHistory open when server is running
                if (activeAnchorable?.ContentId == "mcphistory" &&
                    _hostedApiServer.IsRunning &&
                    _appSettings.Get("Hint_mcp-connect-ai_Fired") == null &&
                    _mcpAuditRepo.Count() == 0)
                {
                    _appSettings.Set("Hint_mcp-connect-ai_Fired", "1");
                    _hintService.TriggerHint("mcp-connect-ai");
                }

                // Checklist automatic completion: track pane open events
                if (activeAnchorable != null)
                {
                    // The checklist only counts the help, MCP history and terminal panes; other
                    // content ids set no flag.
                    switch (activeAnchorable.ContentId)
                    {
                        case "help":
                            _checklistService.SetFlag("Checklist_HelpOpened");
                            // The null-forgiving operator assumes _helpPane is already set
                            // whenever the help anchorable becomes active.
                            _helpPane!.RefreshChecklists();
                            break;
                        case "mcphistory":
                            _checklistService.SetFlag("Checklist_McpHistoryOpened");
                            break;
                        case "terminal":
                            _checklistService.SetFlag("Checklist_TerminalOpened");
                            break;
                    }
                }
            };

            // LLM provider events
            _llmHolder.RequestCompleted += OnLlmRequestCompleted;
            _llmHolder.LoadingStarted += OnLlmLoadingStarted;
            _llmHolder.LoadingCompleted += OnLlmLoadingCompleted;
            _llmHolder.LoadingFailed += OnLlmLoadingFailed;

            // Initialize WebView2
            InitializeWebView();

            // Initialize tools
            InitializePaneControls();

            // Initialize workflows
            InitializeWorkflows();

            // Initialize script executor
            _scriptExecutorService.Initialize(_browserTabManager, _browserTabManager, _layoutService, _sequenceStorage, _playbackManager, this);

            // Initialize keyboard bindings
            InitializeKeyboardBindings();

            // Set DataContext for XAML bindings
            DataContext = this;

            // The rest of startup happens in MainWindow_Loaded, after the window has been loaded.
            Loaded += MainWindow_Loaded;
        }
    }
}

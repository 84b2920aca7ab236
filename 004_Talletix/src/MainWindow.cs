/*
 * Part of the main WPF window, which also implements pane-management, picker-provider and
 * property-change contracts. It holds references to docked panes, data repositories, browser,
 * scripting, queue, voice, security-approval and guidance services, and two auxiliary console
 * windows. Pane fields are nullable and start out null, while most service fields are readonly and
 * so are fixed once construction ends. The shown method wires up the command palette in three
 * steps: it registers the shell commands, passes the filled registry and this window to the
 * palette, and hooks the palette's shown callback to a checklist flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using AvalonDock.Layout;
using AvalonDock.Themes;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Input;
using Talletix.Models;
using Talletix.Panels;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.ViewModels;
using Talletix.HostedApi;
using Talletix.Scripting.Contracts;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
namespace Talletix;

public partial class MainWindow : Window, INotifyPropertyChanged, IPaneManager, IPickerProvider
{
    /// <summary>
    /// These limits govern buffered console log output: at most 500 pending entries, 32 entries per
    /// batch and 8192 characters per entry. Because they are const, the values are fixed at compile
    /// time.
    /// </summary>
    private const int MaxPendingConsoleLogEntries = 500;
    private const int MaxConsoleLogBatchSize = 32;
    private const int MaxConsoleLogEntryCharacters = 8192;

    private int _consoleLogFlushScheduled;
    private readonly ListingDiscoveryWorkflow _listingDiscovery;
    private readonly JobValidationWorkflow _jobValidation;
    private readonly IActionRecorder _recordingManager;
    private readonly IActionPlayer _playbackManager;
    private readonly IStepManager _stepManager;
    private readonly ActionSequenceStorage _sequenceStorage;
    private ConsolePane? _consolePane;
    private SecretsPane? _secretsPane;
    private WorkspacePane? _workspacePane;
    private LlmInsightPane? _llmInsightPane;
    private TaskManagerPane? _taskManagerPane;
    private HistoryPane? _historyPane;
    private SearchPane? _searchPane;
    private StorePane? _storePane;
    private QueuePane? _queuePane;
    private WorkflowLedgerPane? _workflowLedgerPane;
    private QueueProcessorPane? _queueProcessorPane;
    private WorkersPane? _workersPane;
    private McpHistoryPane? _mcpHistoryPane;
    private ApprovalCenterPane? _approvalCenterPane;
    private InterceptPane? _interceptPane;
    private HttpClientPane? _httpClientPane;
    private TerminalPane? _terminalPane;
    private HelpPane? _helpPane;
    /// <summary>
    /// This stays null until a pane content id is stored.
    /// </summary>
    private string? _lastActivePaneContentId;
    private readonly NavigationHistoryRepository _navHistoryRepo;
    private readonly NetworkTrafficRepository _networkTrafficRepo;
    private readonly CdpInputService _cdpInputService;
    private readonly NetworkCaptureService _networkCaptureService;
    private readonly RequestInterceptionService _interceptionService;
    /// <summary>
    /// Unlike most neighbouring services, this field is not readonly, so the provider can be
    /// replaced after construction. It is null until one is assigned.
    /// </summary>
    private ILlmProvider? _llmProvider;
    private readonly ScriptTaskManager _scriptTaskManager;
    private readonly ScriptContextFactory _scriptContextFactory;
    private readonly ScriptEventDispatcher _scriptEventDispatcher;
    private readonly QueueWorkerService _queueWorkerService;
    private readonly DomMutationService _domMutationService;
    private readonly AutomationControlService _automationControlService;
    private readonly WorkspaceToolRegistry _workspaceToolRegistry;
    private readonly StrategyRegistry _strategyRegistry;
    private readonly IOcrService _ocrService;
    private readonly TtsService _ttsService;
    private readonly WhisperService _whisperService;
    private readonly VoiceCommandService _voiceService;
    private readonly ScriptDocumentManager _scriptDocumentManager;
    /// <summary>
    /// This is null while no workspace is assigned, and since it is not readonly it can change
    /// during the window's lifetime.
    /// </summary>
    private Workspace? _currentWorkspace;
    private string? _activeWorkflowName;                 // set by run_workflow; null when editing / running steps directly
    private readonly SettingsDatabase _settingsDb;
    private readonly AppSettingsRepository _appSettings;
    private readonly AiSettingsRepository _aiSettingsRepo;
    private readonly RecentWorkspacesRepository _recentWorkspacesRepo;
    private readonly SecretsService _secretsService;
    private readonly ApiClient _apiClient;
    private readonly ConsoleLogger _consoleLogger;
    private readonly IServiceProvider _services;
    private readonly WorkspaceServiceManager _workspaceServices;
    // Runtime-services boundary. The window talks to these interfaces only.
    private readonly IWorkspaceRuntimeController _workspaceRuntimeController;
    private readonly IWorkflowRuntimeController _workflowRuntimeController;
    private readonly WorkspaceBackupService _workspaceBackupService;
    private readonly LlmProviderHolder _llmHolder;
    private readonly ScriptExecutorService _scriptExecutorService;
    private readonly IDispatcher _uiDispatcher;
    private ObservableCollection<SecretViewModel>? _secretViewModels;
    /// <summary>
    /// This field is readonly yet nullable: it can only be set during construction, may still be
    /// null afterwards, and so every use needs a null check.
    /// </summary>
    private readonly PlaybackViewModel? _playbackViewModel;
    private readonly KeyboardManager _keyboardManager;
    private readonly HostedApiServerService _hostedApiServer;
    private readonly BrowserTabManager _browserTabManager;
    private readonly BrowserTabSyncService _tabSyncService;
    /// <summary>
    /// This stays null until a WebView2 environment is assigned. Because the field is not readonly,
    /// that assignment can happen after construction.
    /// </summary>
    private CoreWebView2Environment? _webViewEnvironment;
    private readonly TalletixLaunchOptions _launchOptions;
    private readonly WorkspaceSyncService _workspaceSyncService;
    private WorkspaceState? _loadedWorkspaceState;
    private readonly DocumentLayoutService _layoutService;
    private readonly CommandRegistry _commandRegistry;
    private readonly CommandPalette _commandPalette;
    private readonly TabSwitcher _tabSwitcher;
    private readonly DomainWhitelistService _domainWhitelistService;

    // ── Security Center: PDP ──
    private readonly McpAuditService _mcpAuditService;
    private readonly McpAuditRepository _mcpAuditRepo;
    private readonly McpToolApprovalService _mcpToolApproval;
    private readonly IMcpApprovalQueueService _mcpApprovalQueue;
    /// <summary>
    /// This int starts at 0 and is not readonly, so it can be overwritten after construction.
    /// </summary>
    private int _lastApprovalPendingCount;
    private readonly ISecretDialogMediator _secretDialogMediator;

    // ── Guidance system (additive, presentation-only) ──
    private readonly TourService _tourService;
    private readonly HintService _hintService;
    private readonly ChecklistService _checklistService;
    private readonly NotificationService _notificationService;
    /// <summary>
    /// The tour overlay and the active hint are nullable, so each is null until one is assigned.
    /// </summary>
    private TourOverlay? _tourOverlay;
    private HintRule? _activeHint;
    /// <summary>
    /// Both dismiss timers are nullable and not readonly, so each can be null and can be replaced
    /// after construction.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _hintDismissTimer;
    private System.Windows.Threading.DispatcherTimer? _toastDismissTimer;

    /// <summary>
    /// Unlike the two nullable timers above, this one is readonly and non-nullable. It must
    /// therefore be assigned during construction, and the same timer instance lasts for the
    /// window's whole lifetime.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _workerChipTimer;

    // External Workflow Operations Console window, held here until shutdown.
    private Talletix.Panels.WorkflowOperationsConsoleWindow? _workflowOperationsConsoleWindow;

    // Monitoring Console window, held here until application shutdown.
    private Talletix.Panels.MonitoringConsoleWindow? _monitoringConsoleWindow;

    /// <summary>
    /// This binds to the wide-character SetClassLongPtrW export of user32. It writes a value at
    /// index nIndex into the class data of the window identified by the handle and returns the
    /// previous value. Since class data is shared, the change affects every window of that class.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern nint SetClassLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    /// <summary>
    /// Register every shell command and hand the registry and owner window to
    /// the <see cref="CommandPalette"/>.
    /// </summary>
    private void InitializeCommandPalette()
    {
        // Registration runs first so that the registry is filled before it is handed to the
        // palette on the next line.
        RegisterCommands();
        _commandPalette.SetRegistry(_commandRegistry);
        // This hands the window over as the palette's owner. The OnShown assignment that follows
        // uses = rather than +=, so it replaces any delegate set earlier instead of adding to it.
        _commandPalette.SetOwnerWindow(this);
        // Mark the "open the command palette" checklist step the moment
        // the palette is actually shown.
        _commandPalette.OnShown = () => _checklistService.SetFlag("Checklist_PaletteOpened");
    }
}

using Talletix;
using Talletix.Actions;
using Talletix.Automation;
using Talletix.Data;
using Talletix.Input;
using Talletix.Scripting;

namespace Talletix.Services;

public class ScriptContextFactory : IScriptContextFactory
{
    private readonly IScriptExecutor _scriptExecutor;
    private readonly IBrowserTabManager _tabManager;
    private readonly IWebView2TabAccessor _webViews;
    private readonly IDocumentLayoutService _layoutService;
    private readonly LlmProviderHolder _llmHolder;
    private readonly ActionSequenceStorage _sequenceStorage;
    private readonly IActionPlayer _playbackManager;
    private readonly NetworkCaptureService _networkCaptureService;
    private readonly WorkspaceServiceManager _workspaceServices;
    private readonly IOcrService _ocrService;
    private readonly IExtractorDescriptorService _extractorDescriptorService;
    private readonly IExtractorCertificationHealthService _extractorCertificationHealthService;
    private readonly ITtsService _ttsService;
    private readonly IClipboardService _clipboardService;
    private readonly IDispatcher _dispatcher;
    private readonly IBrowserSurfaceAccessor _browserSurfaces;
    private readonly ISecretsService _secretsService;
    private readonly IAppSettingsRepository _appSettings;
    private readonly ITalletixHostInfoProvider _hostInfo;
    private readonly IHostFeaturePolicy _hostFeatures;
    private readonly IScriptIntegrationCapabilityProvider _scriptIntegrations;
    private readonly RobotsComplianceService _robotsService;
    private readonly IHtmlConversionService _htmlConversionService;
    private readonly IMongodbScriptService _mongodbScriptService;
    private readonly IPostgresScriptService _postgresScriptService;
    private readonly IElasticsearchScriptService _elasticsearchScriptService;
    private readonly IS3ScriptService _s3ScriptService;
    private readonly ChecklistService _checklistService;
    private readonly RequestInterceptionService _interceptionService;
    private readonly StrategyRegistry _strategyRegistry;
    private readonly Func<IWorkflowBroker>? _workflowBroker;
    private QueueWorkerService? _queueWorkerService;
    private IWhisperService? _whisperService;

    public ScriptContextFactory(
        IScriptExecutor scriptExecutor,
        IBrowserTabManager tabManager,
        IWebView2TabAccessor webViews,
        IDocumentLayoutService layoutService,
        LlmProviderHolder llmHolder,
        ActionSequenceStorage sequenceStorage,
        IActionPlayer playbackManager,
        NetworkCaptureService networkCaptureService,
        WorkspaceServiceManager workspaceServices,
        IOcrService ocrService,
        IExtractorDescriptorService extractorDescriptorService,
        IExtractorCertificationHealthService extractorCertificationHealthService,
        ITtsService ttsService,
        IClipboardService clipboardService,
        IDispatcher dispatcher,
        IBrowserSurfaceAccessor browserSurfaces,
        ISecretsService secretsService,
        IAppSettingsRepository appSettings,
        ITalletixHostInfoProvider hostInfo,
        IHostFeaturePolicy hostFeatures,
        IScriptIntegrationCapabilityProvider scriptIntegrations,
        RobotsComplianceService robotsService,
        IHtmlConversionService htmlConversionService,
        IMongodbScriptService mongodbScriptService,
        IPostgresScriptService postgresScriptService,
        IElasticsearchScriptService elasticsearchScriptService,
        IS3ScriptService s3ScriptService,
        ChecklistService checklistService,
        RequestInterceptionService interceptionService,
        StrategyRegistry strategyRegistry,
        // Only the desktop registers a broker, as an accessor: its broker, the workflow runtime
        // controller, is built from services that need this factory. Other hosts keep none, so
        // g.workflows.switch fails there.
        Func<IWorkflowBroker>? workflowBroker = null)
    {
        _scriptExecutor = scriptExecutor;
        _tabManager = tabManager;
        _webViews = webViews;
        _layoutService = layoutService;
        _llmHolder = llmHolder;
        _sequenceStorage = sequenceStorage;
        _playbackManager = playbackManager;
        _networkCaptureService = networkCaptureService;
        _workspaceServices = workspaceServices;
        _ocrService = ocrService;
        _extractorDescriptorService = extractorDescriptorService;
        _extractorCertificationHealthService = extractorCertificationHealthService;
        _ttsService = ttsService;
        _clipboardService = clipboardService;
        _dispatcher = dispatcher;
        _browserSurfaces = browserSurfaces;
        _secretsService = secretsService;
        _appSettings = appSettings;
        _hostInfo = hostInfo;
        _hostFeatures = hostFeatures;
        _scriptIntegrations = scriptIntegrations;
        _robotsService = robotsService;
        _htmlConversionService = htmlConversionService;
        _mongodbScriptService = mongodbScriptService;
        _postgresScriptService = postgresScriptService;
        _elasticsearchScriptService = elasticsearchScriptService;
        _s3ScriptService = s3ScriptService;
        _checklistService = checklistService;
        _interceptionService = interceptionService;
        _strategyRegistry = strategyRegistry;
        _workflowBroker = workflowBroker;
    }

    public void SetWorkerService(QueueWorkerService workerService)
    {
        _queueWorkerService = workerService;
    }

    public void SetWhisperService(IWhisperService whisperService)
    {
        _whisperService = whisperService;
    }
    
    public ScriptContext Create()
    {
        var inputService = _playbackManager.InputService as IWebViewInputService;
        var browserAutomationService = new BrowserAutomationService(_scriptExecutor, inputService, _ocrService, _dispatcher, _tabManager, _webViews, _browserSurfaces);
        var workflowName = _workspaceServices.ActiveWorkflowName;
        string? workflowPath = null;
        if (workflowName != null && _workspaceServices.CurrentWorkspace != null)
        {
            workflowPath = System.IO.Path.Combine(_workspaceServices.CurrentWorkspace.WorkflowsPath, workflowName);
        }

        return new ScriptContext
        {
            Browser = browserAutomationService,
            ScriptExecutor = _scriptExecutor,
            Panes = _scriptExecutor as IPaneManager,
            TabManager = _tabManager,
            Layout = _layoutService,
            Llm = _llmHolder.Current,
            Sequences = _sequenceStorage?.Repository,
            Playback = (IScriptPlaybackController)_playbackManager,
            NetworkCapture = _networkCaptureService,
            Store = _workspaceServices.Store,
            Queue = _workspaceServices.Queue,
            Search = _workspaceServices.Search,
            WorkflowLedger = _workspaceServices.WorkflowLedger,
            Extractors = _extractorDescriptorService,
            ExtractorHealth = _extractorCertificationHealthService,
            Workers = _queueWorkerService,
            Tts = _ttsService,
            Clipboard = _clipboardService,
            Secrets = _secretsService,
            AppSettings = _appSettings,
            HostInfo = _hostInfo.Current,
            HostFeatures = _hostFeatures,
            ScriptIntegrations = _scriptIntegrations,
            Robots = _robotsService,
            HtmlConversion = _htmlConversionService,
            Mongodb = _mongodbScriptService,
            Postgres = _postgresScriptService,
            Elasticsearch = _elasticsearchScriptService,
            S3 = _s3ScriptService,
            SetChecklistFlag = (key) => _checklistService.SetFlag(key),
            WorkflowName = workflowName,
            WorkflowPath = workflowPath,
            WorkspaceManager = _workspaceServices,
            WorkflowBroker = _workflowBroker?.Invoke(),
            Interception = _interceptionService,
            StrategyRegistry = _strategyRegistry,
            WhisperService = _whisperService
        };
    }
}

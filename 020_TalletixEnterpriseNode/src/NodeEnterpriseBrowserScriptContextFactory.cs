/*
 * Builds the script context for an Enterprise browser lease runtime. It exposes only the browser,
 * the tab scope, the extractor descriptors and health, the robots service and an integration
 * provider, and sets every other member to null. Each Create call returns a new context and a new
 * NodeEnterpriseBrowserScriptHost around the injected host, so script execution goes through the
 * same tab scope that is also handed out as TabManager. The integration provider is static, so all
 * instances share it.
 */
using Talletix.Enterprise.NodeClient;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Enterprise.Node;

internal sealed class NodeEnterpriseBrowserScriptContextFactory : IScriptContextFactory
{
    private IExtractorDescriptorService _descriptors;
    private IExtractorCertificationHealthService _health;
    private IRobotsComplianceService _robots;
    private IScriptHost _scriptHost;
    private IBrowserAutomationService _browser;
    private NodeEnterpriseBrowserTabScope _tabs;

    public NodeEnterpriseBrowserScriptContextFactory(
        IExtractorDescriptorService descriptors,
        IExtractorCertificationHealthService health,
        IRobotsComplianceService robots,
        IScriptHost scriptHost,
        IBrowserAutomationService browser,
        NodeEnterpriseBrowserTabScope tabs)
    {
        _descriptors = descriptors;
        _health = health;
        _robots = robots;
        _scriptHost = scriptHost;
        _browser = browser;
        _tabs = tabs;
    }

    public ScriptContext Create()
    {
        // Members that cannot be served here are set to null explicitly, so scripts that reach for
        // them get null instead of a working service.
        return new ScriptContext
        {
            Browser = _browser,
            ScriptExecutor = new NodeEnterpriseBrowserScriptHost(_scriptHost, _tabs),
            TabManager = _tabs,
            Layout = null,
            Llm = null,
            Sequences = null,
            Playback = null,
            NetworkCapture = null,
            Store = null,
            Queue = null,
            StrategyRegistry = null,
            Search = null,
            WorkflowLedger = null,
            Extractors = _descriptors,
            ExtractorHealth = _health,
            Workers = null,
            Tts = null,
            Clipboard = null,
            Secrets = null,
            AppSettings = null,
            HostInfo = null,
            HostFeatures = null,
            ScriptIntegrations = UnavailableIntegrations,
            Robots = _robots,
            HtmlConversion = null,
            Mongodb = null,
            Postgres = null,
            Elasticsearch = null,
            S3 = null,
            SetChecklistFlag = null,
            WorkflowName = null,
            WorkflowPath = null,
            WorkspaceManager = null,
            Interception = null,
            WhisperService = null,
            DefaultHeaders = null,
            HttpMessageHandler = null,
        };
    }

    /// <summary>
    /// Built once when the type is first used, from the contract descriptors and the Enterprise
    /// availability policy, which decides what each integration reports.
    /// </summary>
    private static readonly IScriptIntegrationCapabilityProvider UnavailableIntegrations =
        new ScriptIntegrationRegistry(
            ScriptIntegrationDescriptorCatalog.CreateContractDescriptors(),
            new NodeEnterpriseApiScriptIntegrationAvailabilityPolicy());
}

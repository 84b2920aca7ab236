using Talletix.Services;

namespace Talletix.Scripting;

public sealed partial class ScriptContext
{
    /// <summary>Which integrations (g.html, g.postgres, ...) this host offers; null offers none.</summary>
    public IScriptIntegrationCapabilityProvider? ScriptIntegrations { get; init; }
    public IHtmlConversionService? HtmlConversion { get; init; }
    public IMongodbScriptService? Mongodb { get; init; }
    public IPostgresScriptService? Postgres { get; init; }
    public IElasticsearchScriptService? Elasticsearch { get; init; }
    public IS3ScriptService? S3 { get; init; }
    public ISearchIndexService? Search { get; init; }
    public IRobotsComplianceService? Robots { get; init; }
    public INetworkCaptureService? NetworkCapture { get; init; }
}

namespace Talletix.Scripting;

/// <summary>
/// The integrations the script grammar knows, by contract only; hosts add the implementations.
/// </summary>
public static class ScriptIntegrationDescriptorCatalog
{
    public static IReadOnlyList<ScriptIntegrationDescriptor> CreateContractDescriptors() => new[]
    {
        ScriptIntegrationDescriptor.Create("html", "g.html", "HTML", typeof(IHtmlConversionService)),
        ScriptIntegrationDescriptor.Create("mongodb", "g.mongodb", "MongoDB", typeof(IMongodbScriptService)),
        ScriptIntegrationDescriptor.Create("postgres", "g.postgres", "PostgreSQL", typeof(IPostgresScriptService)),
        ScriptIntegrationDescriptor.Create("elasticsearch", "g.elasticsearch", "Elasticsearch", typeof(IElasticsearchScriptService)),
        ScriptIntegrationDescriptor.Create("s3", "g.s3", "S3", typeof(IS3ScriptService)),
        ScriptIntegrationDescriptor.Create("llm", "g.llm", "LLM", typeof(ILlmProvider)),
    };
}

/// <summary>
/// Full hosts: every described integration is available.
/// </summary>
public sealed class DefaultScriptIntegrationAvailabilityPolicy : IScriptIntegrationAvailabilityPolicy
{
    public ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability) => new(true, null);
}

/// <summary>
/// Hosts that register no integration backings: nothing is available.
/// </summary>
public sealed class UnavailableScriptIntegrationAvailabilityPolicy : IScriptIntegrationAvailabilityPolicy
{
    public ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability)
        => new(false, $"{capability.DisplayName} has no integration backing registered in this host.");
}

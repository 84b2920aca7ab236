namespace Talletix.Scripting;

/// <summary>
/// What hosts without an integration backing register: every call fails with the reason that no
/// backing is registered, and cache clearing does nothing.
/// </summary>
internal static class UnavailableScriptIntegrations
{
    public static readonly IScriptIntegrationCapabilityProvider Provider = new ScriptIntegrationRegistry(
        ScriptIntegrationDescriptorCatalog.CreateContractDescriptors(), new UnavailableScriptIntegrationAvailabilityPolicy());
}

public sealed class UnavailableHtmlConversionService() : PolicyAwareHtmlConversionService(null, UnavailableScriptIntegrations.Provider);

public sealed class UnavailablePostgresScriptService() : PolicyAwarePostgresScriptService(null, UnavailableScriptIntegrations.Provider);

public sealed class UnavailableMongodbScriptService() : PolicyAwareMongodbScriptService(null, UnavailableScriptIntegrations.Provider);

public sealed class UnavailableElasticsearchScriptService() : PolicyAwareElasticsearchScriptService(null, UnavailableScriptIntegrations.Provider);

public sealed class UnavailableS3ScriptService() : PolicyAwareS3ScriptService(null, UnavailableScriptIntegrations.Provider);

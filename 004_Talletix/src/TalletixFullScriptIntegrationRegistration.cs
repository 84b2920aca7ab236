/*
 * Registers the full edition's script integrations in the DI container. A singleton availability
 * policy feeds a singleton registry that describes six integrations, each by three strings plus an
 * interface type and an implementation type. For five of them, the concrete service is registered
 * under its own type. The interface then resolves to a policy-aware wrapper built from that
 * instance and an IScriptIntegrationCapabilityProvider taken from the container. Callers of the
 * interface therefore reach the real service only through the wrapper.
 */
using Talletix.Scripting;
using Talletix.Scripting.Html;
using Talletix.Scripting.MongoDb;
using Talletix.Scripting.Postgres;
using Talletix.Scripting.Elasticsearch;
using Talletix.Scripting.S3;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix;

/// <summary>
/// Edition-complete integration registrations for the full Talletix desktop
/// application. Every DI integration is exposed through the descriptor /
/// availability-policy / capability-provider boundary.
/// </summary>
public static class TalletixFullScriptIntegrationRegistration
{
    /// <summary>
    /// Returns the same collection so calls can be chained. Every registration here is a singleton,
    /// so each container builds at most one instance of each.
    /// </summary>
    public static IServiceCollection AddTalletixFullScriptIntegrations(this IServiceCollection services)
    {
        services.AddSingleton<IScriptIntegrationAvailabilityPolicy, DefaultScriptIntegrationAvailabilityPolicy>();
        // The factory runs on first resolution of the registry, so the policy is fetched at that
        // point and not when it is registered. The LLM entry maps ILlmProvider to
        // LlmProviderHolder, and this method adds no wrapper for it.
        services.AddSingleton(sp => new ScriptIntegrationRegistry(
            new[]
            {
                ScriptIntegrationDescriptor.Create("html", "g.html", "HTML", typeof(IHtmlConversionService), typeof(ReverseMarkdownHtmlConversionService)),
                ScriptIntegrationDescriptor.Create("mongodb", "g.mongodb", "MongoDB", typeof(IMongodbScriptService), typeof(MongodbScriptService)),
                ScriptIntegrationDescriptor.Create("postgres", "g.postgres", "PostgreSQL", typeof(IPostgresScriptService), typeof(PostgresScriptService)),
                ScriptIntegrationDescriptor.Create("elasticsearch", "g.elasticsearch", "Elasticsearch", typeof(IElasticsearchScriptService), typeof(ElasticsearchScriptService)),
                ScriptIntegrationDescriptor.Create("s3", "g.s3", "S3", typeof(IS3ScriptService), typeof(S3ScriptService)),
                ScriptIntegrationDescriptor.Create("llm", "g.llm", "LLM", typeof(ILlmProvider), typeof(Talletix.Services.LlmProviderHolder)),
            },
            sp.GetRequiredService<IScriptIntegrationAvailabilityPolicy>()));

        services.AddSingleton<ReverseMarkdownHtmlConversionService>();
        // The inner service is resolved by its concrete type because IHtmlConversionService itself
        // resolves to this wrapper.
        services.AddSingleton<IHtmlConversionService>(sp => new PolicyAwareHtmlConversionService(
            sp.GetRequiredService<ReverseMarkdownHtmlConversionService>(),
            sp.GetRequiredService<IScriptIntegrationCapabilityProvider>()));

        services.AddSingleton<MongodbScriptService>();
        // Same concrete-then-wrapper pattern as HTML.
        services.AddSingleton<IMongodbScriptService>(sp => new PolicyAwareMongodbScriptService(
            sp.GetRequiredService<MongodbScriptService>(),
            sp.GetRequiredService<IScriptIntegrationCapabilityProvider>()));

        services.AddSingleton<PostgresScriptService>();
        services.AddSingleton<IPostgresScriptService>(sp => new PolicyAwarePostgresScriptService(
            sp.GetRequiredService<PostgresScriptService>(),
            sp.GetRequiredService<IScriptIntegrationCapabilityProvider>()));

        services.AddSingleton<ElasticsearchScriptService>();
        services.AddSingleton<IElasticsearchScriptService>(sp => new PolicyAwareElasticsearchScriptService(
            sp.GetRequiredService<ElasticsearchScriptService>(),
            sp.GetRequiredService<IScriptIntegrationCapabilityProvider>()));

        services.AddSingleton<S3ScriptService>();
        // S3 is the last of the five wrapped integrations; LLM gets no wrapper here.
        services.AddSingleton<IS3ScriptService>(sp => new PolicyAwareS3ScriptService(
            sp.GetRequiredService<S3ScriptService>(),
            sp.GetRequiredService<IScriptIntegrationCapabilityProvider>()));

        return services;
    }
}

/*
 * Checks the integration capability list and the availability policy. The desktop registration
 * reports all six integrations available. A replacement policy makes the matching service wrappers
 * throw with the policy's reason. The standalone unavailable services refuse the calls made here,
 * while cache clearing does not throw.
 */
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Integrations;

public sealed class ScriptIntegrationPolicyTests
{
    [Fact]
    public void DesktopRegistration_ReportsEveryIntegrationAvailable()
    {
        using var services = IntegrationServers.DesktopServices();

        var capabilities = services.GetRequiredService<IScriptIntegrationCapabilityProvider>().Capabilities;

        // The assertion fixes both the set of ids and their order.
        Assert.Equal(new[] { "html", "mongodb", "postgres", "elasticsearch", "s3", "llm" }, capabilities.Select(c => c.Id));
        Assert.All(capabilities, c => Assert.True(c.Available));
    }

    [Fact]
    public async Task UnavailableByPolicy_MakesTheWrappersRefuseWithTheReason_BeforeAnyServerIsCalled()
    {
        using var services = IntegrationServers.DesktopServices(s =>
            s.AddSingleton<IScriptIntegrationAvailabilityPolicy>(new NoDatabasesPolicy()));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            services.GetRequiredService<IPostgresScriptService>().QueryAsync("Host=127.0.0.1;Port=1", "SELECT 1"));

        // The refusal names the integration as g.postgres and carries the policy's own reason
        // text.
        Assert.Contains("g.postgres is not available", error.Message);
        Assert.Contains("no databases here", error.Message);
        // The lookup passes "LLM" against the id "llm", so it matches regardless of case, and the
        // policy leaves that integration available.
        Assert.True(services.GetRequiredService<IScriptIntegrationCapabilityProvider>().GetCapability("LLM")!.Available);
    }

    [Fact]
    public async Task UnavailableServices_FailEveryCall_ButCacheClearingIsHarmless()
    {
        var s3 = new UnavailableS3ScriptService();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => s3.ListBucketsAsync(new S3ConnectionOptions("k", "http://127.0.0.1:1", "a", "b")));
        Assert.Contains("no integration backing", error.Message);
        Assert.Throws<InvalidOperationException>(() => ((IMongodbScriptService)new UnavailableMongodbScriptService()).Find(new(), "mongodb://127.0.0.1:1/db"));
        // The test passes only if InvalidateCache returns without throwing, unlike the calls above
        // it.
        s3.InvalidateCache();
    }

    /// <summary>
    /// Like the Node's lean profile, for the database integrations only.
    /// </summary>
    private sealed class NoDatabasesPolicy : IScriptIntegrationAvailabilityPolicy
    {
        /// <summary>
        /// Only the postgres and mongodb ids are refused, with a reason. Every other capability is
        /// available with a null reason.
        /// </summary>
        public ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability)
            => capability.Id is "postgres" or "mongodb" ? new(false, "no databases here") : new(true, null);
    }
}

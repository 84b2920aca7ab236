using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Node;
using Talletix.RemoteOps;
using Talletix.Scripting;
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Node;

/// <summary>
/// The Node as App_Startup wires it: AddTalletixNodePrototypeServices, the settings loaded before
/// the hosted API starts, then Remote Ops on 127.0.0.1 and the status the Node shows of it (its
/// routes over HTTP are RemoteOpsHostTests' part).
/// </summary>
[Collection("WorkspaceStores")]
public sealed class NodeRegistrationTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "talletix-node-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Registration_StartsRemoteOps_AndStatusShowsTheRunningHost()
    {
        await using var provider = BuildNode();
        // What App_Startup resolves before the window and the runtime start.
        provider.GetRequiredService<ScriptContextFactory>().SetWhisperService(provider.GetRequiredService<IWhisperService>());
        provider.GetRequiredService<IOperationalTelemetryEventRecorder>();

        var settings = provider.GetRequiredService<NodeSettingsService>();
        var port = await StartListeningAsync(provider);

        var status = provider.GetRequiredService<NodeStatusService>().GetSnapshot();
        Assert.Equal((true, true, $"http://127.0.0.1:{port}"), (status.RemoteOpsEnabled, status.RemoteOpsRunning, status.RemoteOpsUrl));
        var setup = provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot();
        Assert.Equal(("remoteOpsRunning", true, false), (setup.SetupState, setup.RemoteOpsReady, setup.RestartRequired));
        Assert.Equal($"http://127.0.0.1:{port}/api/ops/health", setup.RemoteOpsHealthUrl);
        // The port the running host holds is reported taken.
        Assert.False(settings.CheckRemoteOpsPort("127.0.0.1", port).Available);
        // A saved endpoint other than the one listening asks for a restart.
        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(settings.Load()) with { RemoteOpsPort = FreePort() }).Success);
        Assert.Equal("restartRequired", provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().SetupState);

        await provider.GetRequiredService<NodeRuntimeLifecycleService>().ShutdownAsync();
        Assert.False(provider.GetRequiredService<NodeStatusService>().GetSnapshot().RemoteOpsRunning);
        Assert.Equal("remoteOpsNotListening", provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().SetupState);
    }

    [Fact]
    public async Task RemoteOpsSavedOff_WhileListening_AsksForRestart()
    {
        await using var provider = BuildNode();
        var settings = provider.GetRequiredService<NodeSettingsService>();
        var hostedApi = provider.GetRequiredService<IHostedApiRuntimeService>();
        await StartListeningAsync(provider);

        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(settings.Load()) with { RemoteOpsEnabled = false }).Success);
        // The host still serves Remote Ops on the endpoint it started with.
        Assert.True(hostedApi.GetStatus().Running);
        Assert.Equal("restartRequired", provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().SetupState);
    }

    [Fact]
    public async Task RemoteOpsSavedOn_AfterStartingWithItOff_AsksForRestart()
    {
        await using var provider = BuildNode();
        var settings = provider.GetRequiredService<NodeSettingsService>();
        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(settings.Load()) with { RemoteOpsEnabled = false }).Success);
        settings.Load();
        var hostedApi = provider.GetRequiredService<IHostedApiRuntimeService>();
        await hostedApi.StartIfEnabledAsync();
        Assert.False(hostedApi.GetStatus().Running);
        Assert.Equal("remoteOpsDisabled", provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().SetupState);

        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(settings.Load()) with { RemoteOpsEnabled = true, RemoteOpsPort = FreePort() }).Success);
        Assert.Equal("restartRequired", provider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().SetupState);
    }

    private ServiceProvider BuildNode()
    {
        var services = new ServiceCollection();
        services.AddTalletixNodePrototypeServices(_dir, TalletixLaunchOptions.Disabled);
        // As the hosts do when no WPF application runs.
        services.AddSingleton<IDispatcher, InlineDispatcher>();
        return services.BuildServiceProvider();
    }

    /// <summary>Saves Remote Ops on at a free port and starts the host as the Node's start does; returns the port.</summary>
    private static async Task<int> StartListeningAsync(ServiceProvider provider)
    {
        var settings = provider.GetRequiredService<NodeSettingsService>();
        var port = FreePort();
        Assert.True(settings.Save(NodeSettingsService.CreateSaveRequest(settings.Load()) with { RemoteOpsEnabled = true, RemoteOpsPort = port }).Success);
        settings.Load();
        var hostedApi = provider.GetRequiredService<IHostedApiRuntimeService>();
        await hostedApi.StartIfEnabledAsync();
        Assert.True(hostedApi.GetStatus().Running, hostedApi.GetStatus().LastStartError);
        return port;
    }
}

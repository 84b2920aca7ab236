using System.Net;
using System.Net.Sockets;
using Talletix.Data;
using Talletix.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Talletix.HostedApi;

/// <summary>
/// Runs the Kestrel web host that serves Remote Ops and the web host modules (MCP among them).
/// The web container gets its own copies of the app's singletons through
/// AddHostedApiForwardedServices, so both containers share one object per service.
/// </summary>
public sealed class HostedApiServerService : IHostedApiRuntimeService, IAsyncDisposable
{
    private readonly IServiceProvider _appServices;
    private readonly TalletixLaunchOptions _launchOptions;
    private readonly IAppSettingsRepository _appSettings;
    private readonly IConsoleLogger _logger;
    private readonly IReadOnlyList<IHostedApiWebHostModule> _modules;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;
    private string _bindAddress = IPAddress.Loopback.ToString();
    private string? _lastStartError;
    // The Remote Ops mode of this run, fixed by the last start (or by StartIfEnabledAsync leaving
    // the host off) until a stop; null means the status follows the settings.
    private bool? _remoteOpsEnabled;

    public HostedApiServerService(
        IServiceProvider appServices,
        TalletixLaunchOptions launchOptions,
        IAppSettingsRepository appSettings,
        IConsoleLogger logger,
        IEnumerable<IHostedApiWebHostModule> modules)
    {
        _appServices = appServices;
        _launchOptions = launchOptions;
        _appSettings = appSettings;
        _logger = logger;
        _modules = modules.ToArray();
        Port = HostedApiEndpointResolver.ResolveServerPort(launchOptions, appSettings);
    }

    public bool IsRunning => _app is not null;

    /// <summary>
    /// The port in use while running, otherwise the port the next start would use.
    /// </summary>
    public int Port { get; private set; }

    public static bool ShouldRunHostedApiServer(TalletixLaunchOptions launchOptions, IAppSettingsRepository appSettings) =>
        HostedApiEndpointResolver.ShouldRunServer(launchOptions, appSettings);

    /// <summary>
    /// Loopback, private (RFC 1918), carrier-grade NAT (100.64/10, used by VPN overlays) and IPv6
    /// unique-local addresses. Wildcard and public addresses are refused, since Remote Ops does not
    /// authenticate clients.
    /// </summary>
    public static bool IsAllowedBindAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
        }

        var b = address.GetAddressBytes();
        return b[0] == 10 ||
               (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) ||
               (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }

    public HostedApiStatus GetStatus()
    {
        var running = IsRunning;
        var bindAddress = running ? _bindAddress : TryResolveBindAddress() ?? _bindAddress;
        var port = running ? Port : HostedApiEndpointResolver.ResolveServerPort(_launchOptions, _appSettings);
        return new HostedApiStatus(
            running || ShouldRunHostedApiServer(_launchOptions, _appSettings),
            _remoteOpsEnabled ?? HostedApiEndpointResolver.IsRemoteOpsEnabled(_launchOptions, _appSettings),
            running,
            bindAddress,
            port,
            FormatUrl(bindAddress, port),
            _lastStartError!);
    }

    public Task StartIfEnabledAsync(CancellationToken cancellationToken = default)
    {
        if (ShouldRunHostedApiServer(_launchOptions, _appSettings))
        {
            return StartAsync(cancellationToken);
        }

        // Left off, Remote Ops stays off until the next start, whatever is saved meanwhile.
        _remoteOpsEnabled = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the host when it is not running. A failure is logged and kept as the status's last
    /// start error rather than thrown, so callers check IsRunning or GetStatus afterwards.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        WebApplication? app = null;
        try
        {
            if (_app is not null)
            {
                return;
            }

            var address = HostedApiEndpointResolver.ResolveServerBindAddress(_launchOptions, _appSettings);
            if (!IsAllowedBindAddress(address))
            {
                throw new InvalidOperationException($"Bind address {address} is not loopback or a private/VPN address.");
            }

            var port = HostedApiEndpointResolver.ResolveServerPort(_launchOptions, _appSettings);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(address, port));
            builder.Services.AddHostedApiForwardedServices(_appServices, _launchOptions);
            foreach (var module in _modules)
            {
                module.ConfigureServices(builder.Services, _appServices, _launchOptions);
            }

            app = builder.Build();
            app.UseWebSockets();
            var remoteOpsEnabled = HostedApiEndpointResolver.IsRemoteOpsEnabled(_launchOptions, _appSettings);
            if (remoteOpsEnabled)
            {
                app.MapRemoteOpsEndpoints();
            }

            foreach (var module in _modules)
            {
                module.MapEndpoints(app);
            }

            await app.StartAsync(cancellationToken);
            _app = app;
            _remoteOpsEnabled = remoteOpsEnabled;
            Port = port;
            _bindAddress = address.ToString();
            _lastStartError = null;
            foreach (var module in _modules)
            {
                module.OnStarted(_appServices, _logger);
            }

            _logger.Log("INFO", $"Hosted API listening on {FormatUrl(_bindAddress, port)}");
        }
        catch (Exception ex)
        {
            _lastStartError = ex.Message;
            _logger.Log("ERROR", $"Hosted API failed to start: {ex.Message}");
            if (app is not null && _app is null)
            {
                await app.DisposeAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Blocking stop for UI callers; the wait runs on the thread pool so no UI context is needed.
    /// </summary>
    public void Stop() => Task.Run(() => StopAsync()).GetAwaiter().GetResult();

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var app = _app;
            _app = null;
            _remoteOpsEnabled = null;
            if (app is null)
            {
                return;
            }

            try
            {
                await app.StopAsync(cancellationToken);
            }
            finally
            {
                // Disposing the web container leaves the forwarded app singletons alive; it only
                // owns what it created itself.
                await app.DisposeAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private string? TryResolveBindAddress()
    {
        try
        {
            return HostedApiEndpointResolver.ResolveServerBindAddress(_launchOptions, _appSettings).ToString();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string FormatUrl(string bindAddress, int port) =>
        bindAddress.Contains(':') ? $"http://[{bindAddress}]:{port}" : $"http://{bindAddress}:{port}";
}

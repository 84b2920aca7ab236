using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Node;

namespace Talletix.Enterprise.Node;

public partial class App : Application
{
    /// <summary>
    /// Root passed to instance storage together with the instance id from the launch options.
    /// </summary>
    private static readonly string DefaultAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalletixEnterpriseNode");
    private ServiceProvider? _serviceProvider;
    private EnterpriseNodeInstanceStorage? _instanceStorage;
    private bool _startMinimized;
    public IServiceProvider Services { get; private set; } = null!;

    private async void App_Startup(object sender, StartupEventArgs e)
    {
        EnterpriseNodeLaunchOptions options;
        // Only ArgumentException from option parsing maps to exit code 2. Any other exception
        // escapes this async void handler.
        try { options = EnterpriseNodeLaunchOptions.Parse(e.Args); }
        catch (ArgumentException exception)
        {
            ReportStartupFailure(exception.Message, "Talletix Enterprise Node");
            Environment.ExitCode = 2;
            Shutdown(2);
            return;
        }

        EnterpriseNodeInstanceStorage storage;
        try { storage = EnterpriseNodeInstanceStorage.Open(DefaultAppDataPath, options.InstanceId); }
        catch (Exception exception)
        {
            ReportStartupFailure($"{exception.Message}\n\nSelect another local instance id or restore the node storage directory from backup before retrying.", "Talletix Enterprise Node");
            Environment.ExitCode = 22;
            Shutdown(22);
            return;
        }
        // Stored before settings are read so that OnExit still disposes the storage when
        // LoadSettings fails and the host shuts down.
        _instanceStorage = storage;
        NodeSettingsSnapshot settings;
        try { settings = storage.LoadSettings(); }
        catch (Exception exception)
        {
            // The exit code depends on matching this exact message text. Rewording that message
            // where settings are validated turns code 23 into 22.
            ReportStartupFailure(exception.Message.Contains("Remote node settings must remain inside", StringComparison.Ordinal)
                ? "Remote node settings could not be loaded because stored web-storage paths or origin metadata failed integrity validation. Choose a different instance id or restore the instance directory from a trusted backup."
                : exception.Message, "Talletix Enterprise Node");
            Environment.ExitCode = exception.Message.Contains("Remote node settings must remain inside", StringComparison.Ordinal) ? 23 : 22;
            Shutdown(Environment.ExitCode);
            return;
        }
        ServiceCollection services = new();
        services.AddNodeRuntimeRoot(storage.RuntimeRoot, storage.ToolkitRoot, storage.ConfigurationPath,
            storage.AuditLogPath, storage.ProtectedDataPath, storage.BrowserUserDataPath,
            options.IgnoreUserPreferences, options.BrowserWindowStatePathOverride ?? storage.BrowserWindowStatePath);
        services.AddSingleton(_ => storage);
        services.AddTalletixNodeEnterprise(new EnterpriseNodeOptions(storage.EnterpriseRoot));
        NodeWindow window = new(settings);
        // Set only after storage and settings have loaded. Failures reported before this point
        // always use a message box, even when a minimized start was requested.
        _startMinimized = options.StartMinimized;
        services.AddSingleton(window);
        _serviceProvider = services.BuildServiceProvider();
        // On failure, ExitHostAsync runs the full stop sequence on the built provider before
        // shutting down.
        try { await _serviceProvider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>().StartAsync(); }
        catch (Exception exception)
        {
            ReportStartupFailure(exception.Message, "Enterprise Node Startup Blocked");
            await ExitHostAsync();
            return;
        }
        EnterpriseNodeStatusWindow statusWindow = new(_serviceProvider.GetRequiredService<NodeEnterpriseControlPlane>());
        statusWindow.Owner = window; statusWindow.Closed += (_, _) => statusWindow.PrepareForShutdown();
        // True unless the main window starts minimized and is not already visible. With a
        // minimized start, the status window is never shown here.
        bool InitialOperationalWindowVisible()
        {
            WindowState state = options.StartMinimized ? WindowState.Minimized : window.WindowState;
            return state != WindowState.Minimized || window.IsVisible;
        }
        if (InitialOperationalWindowVisible()) statusWindow.Show();
        if (options.StartMinimized) window.WindowState = WindowState.Minimized; else window.Show();
    }

    private void ReportStartupFailure(string message, string title)
    {
        if (_startMinimized)
            Console.Error.WriteLine("The Enterprise Node could not start safely. Review the configured instance and retry with --show-window; retained state has not been reset.");
        else System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private async Task ExitHostAsync()
    {
        if (_serviceProvider is not null)
        {
            // Stop all protected Room and Charter work before the browser surface it depends on.
            await _serviceProvider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>().StopAsync();
            await _serviceProvider.GetRequiredService<NodeRuntimeLifecycleService>().ShutdownAsync();
            _serviceProvider.GetRequiredService<INodeBrowserSurfaceController>().PrepareForShutdown();
            await _serviceProvider.DisposeAsync();
            // Cleared so that OnExit, reached through Shutdown, does not stop or dispose these
            // services a second time.
            _serviceProvider = null;
        }
        _instanceStorage?.Dispose();
        // Cleared for the same reason, so OnExit does not dispose the storage again.
        _instanceStorage = null;
        foreach (EnterpriseNodeStatusWindow window in Windows.OfType<EnterpriseNodeStatusWindow>()) window.PrepareForShutdown();
        Shutdown();
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        // Each step runs only when its service is registered. A fault ends the remaining steps in
        // this block, but disposal below still runs.
        try
        {
            EnterpriseNodeRuntimeLifecycleService? enterprise = _serviceProvider?.GetService<EnterpriseNodeRuntimeLifecycleService>();
            if (enterprise is not null) await enterprise.StopAsync();
            _serviceProvider?.GetService<INodeBrowserSurfaceController>()?.PrepareForShutdown();
            NodeRuntimeLifecycleService? lifecycle = _serviceProvider?.GetService<NodeRuntimeLifecycleService>();
            if (lifecycle is not null) await lifecycle.ShutdownAsync();
        }
        catch { /* Exit must not be blocked by a faulted protected operation. */ }
        try { if (_serviceProvider is not null) await _serviceProvider.DisposeAsync(); else _serviceProvider?.Dispose(); }
        finally { _instanceStorage?.Dispose(); }
        base.OnExit(e);
    }
}

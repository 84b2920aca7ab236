/*
 * Starts and stops the Enterprise node host. Startup parses the launch switches, acquires
 * per-instance storage, builds the DI container, starts the enterprise runtime, and then shows the
 * node window and the status window. The first two failure stages set exit codes 2 and 22.
 * Teardown runs through ExitHostAsync, from the status window's exit action or a failed runtime
 * start, or through OnExit. Both stop the enterprise runtime first and release instance storage
 * last. ExitHostAsync nulls both fields, so the OnExit pass that follows its Shutdown call finds
 * nothing left to stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Node;
using Talletix.Services;

namespace Talletix.Enterprise.Node;

public partial class App : Application
{
    /// <summary>
    /// Root passed to instance storage together with the instance name from the launch options.
    /// </summary>
    private static readonly string DefaultAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalletixEnterpriseNode");
    /// <summary>
    /// Nulled after disposal so a later OnExit pass does not stop or dispose the same services
    /// again.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    private EnterpriseNodeInstanceStorage? _instanceStorage;
    /// <summary>
    /// Chooses between stderr and a message box in ReportStartupFailure.
    /// </summary>
    private bool _startMinimized;
    /// <summary>
    /// Holds null until the provider is built, partway through startup.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    private async void App_Startup(object sender, StartupEventArgs e)
    {
        EnterpriseNodeLaunchOptions options;
        TalletixLaunchOptions nodeOptions;
        // Only ArgumentException from option parsing maps to exit code 2. Any other exception
        // escapes this async void handler. The switches left after the Enterprise ones are the
        // ordinary node launch options.
        try
        {
            options = EnterpriseNodeLaunchOptions.Parse(e.Args);
            nodeOptions = TalletixLaunchOptions.Parse(EnterpriseNodeLaunchOptions.RemoveEnterpriseArguments(e.Args));
        }
        catch (ArgumentException exception)
        {
            ReportStartupFailure(exception.Message, "Talletix Enterprise Node");
            Environment.ExitCode = 2;
            Shutdown(2);
            return;
        }

        EnterpriseNodeInstanceStorage storage;
        // Any exception from acquiring storage, not only ArgumentException, maps to exit code 22.
        try { storage = EnterpriseNodeInstanceStorage.Acquire(DefaultAppDataPath, options.EnterpriseInstanceName); }
        catch (Exception exception)
        {
            ReportStartupFailure($"{exception.Message}\n\nSelect another local instance or restore the node storage directory from backup before retrying.", "Talletix Enterprise Node");
            Environment.ExitCode = 22;
            Shutdown(22);
            return;
        }
        // Stored at once so that OnExit still disposes the storage when a later step fails and
        // the host shuts down.
        _instanceStorage = storage;
        ServiceCollection services = new();
        // Services get the instance-specific AppDataPath from storage, not the shared root.
        services.AddTalletixEnterpriseNodeHostServices(storage.AppDataPath, options, nodeOptions);
        services.AddSingleton(storage);
        // Set only after storage has been acquired. Failures reported before this point always use
        // a message box, even when a minimized start was requested.
        bool startMinimized = nodeOptions.StartMinimized == true;
        _startMinimized = startMinimized;
        _serviceProvider = services.BuildServiceProvider();
        Services = _serviceProvider;
        // The node window becomes MainWindow before the runtime starts, but it is not shown until
        // startup succeeds.
        NodeWindow window = _serviceProvider.GetRequiredService<NodeWindow>();
        MainWindow = window;
        try { await _serviceProvider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>().StartAsync(); }
        catch (Exception exception)
        {
            ReportStartupFailure(exception.Message, "Enterprise Node Startup Blocked");
            // No exit code is set on this path, unlike the two earlier failures; the teardown
            // releases the provider and the storage.
            await ExitHostAsync();
            return;
        }
        EnterpriseNodeStatusWindow statusWindow = _serviceProvider.GetRequiredService<EnterpriseNodeStatusWindow>();
        // Owning the status window by the node window keeps it tied to that window.
        statusWindow.Owner = window; statusWindow.Closed += (_, _) => statusWindow.PrepareForShutdown();
        statusWindow.ConfigureExit(ExitHostAsync);
        statusWindow.ConfigureBrowserControl(() =>
        {
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        });
        // With a minimized start, the status window opens only if the node window is already
        // visible. Otherwise it opens unless the node window's own state is Minimized. For
        // example, a minimized start with the node window not yet shown gives false, so neither
        // window appears.
        bool InitialOperationalWindowVisible()
        {
            WindowState state = startMinimized ? WindowState.Minimized : window.WindowState;
            return state != WindowState.Minimized || window.IsVisible;
        }
        if (InitialOperationalWindowVisible()) statusWindow.Show();
        // A minimized start sets only the state and never calls Show, so the node window stays
        // hidden until the browser-control action shows it.
        if (startMinimized) window.WindowState = WindowState.Minimized; else window.Show();
    }

    private void ReportStartupFailure(string message, string title)
    {
        // The exception text is not written in this mode; only the fixed guidance line goes to
        // stderr.
        if (_startMinimized)
            Console.Error.WriteLine("The Enterprise Node could not start safely. Review the configured instance and retry with --show-window; retained state has not been reset.");
        else System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Stops the enterprise runtime, then the node runtime, then prepares the browser surface, and
    /// only then disposes the provider and releases storage.
    /// </summary>
    private async Task ExitHostAsync()
    {
        if (_serviceProvider is not null)
        {
            // Stop all protected Room and Charter work before the browser surface it depends on.
            await _serviceProvider.GetRequiredService<EnterpriseNodeRuntimeLifecycleService>().StopAsync();
            await _serviceProvider.GetRequiredService<NodeRuntimeLifecycleService>().ShutdownAsync();
            _serviceProvider.GetRequiredService<INodeBrowserSurfaceController>().PrepareForShutdown();
            await _serviceProvider.DisposeAsync();
            _serviceProvider = null;
        }
        _instanceStorage?.Dispose();
        _instanceStorage = null;
        // Status windows are prepared before Shutdown, so their own shutdown handling runs ahead
        // of application exit.
        foreach (EnterpriseNodeStatusWindow window in Windows.OfType<EnterpriseNodeStatusWindow>()) window.PrepareForShutdown();
        Shutdown();
    }

    /// <summary>
    /// OnExit is synchronous, so the async stop runs inside a nested dispatcher frame. That keeps
    /// the UI message loop pumping for any awaits that need it. The frame ends when the task
    /// completes.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        async Task StopServicesAsync()
        {
            try
            {
                // Here services are looked up with GetService and may be absent. This pass also
                // prepares the browser surface before the node runtime shuts down.
                EnterpriseNodeRuntimeLifecycleService? enterprise = _serviceProvider?.GetService<EnterpriseNodeRuntimeLifecycleService>();
                if (enterprise is not null) await enterprise.StopAsync();
                _serviceProvider?.GetService<INodeBrowserSurfaceController>()?.PrepareForShutdown();
                NodeRuntimeLifecycleService? lifecycle = _serviceProvider?.GetService<NodeRuntimeLifecycleService>();
                if (lifecycle is not null) await lifecycle.ShutdownAsync();
            }
            catch { /* Exit must not be blocked by a faulted protected operation. */ }
            try { if (_serviceProvider is not null) await _serviceProvider.DisposeAsync(); else _serviceProvider?.Dispose(); }
            finally { _instanceStorage?.Dispose(); }
        }
        Task stopping = StopServicesAsync();
        DispatcherFrame frame = new();
        // The continuation runs on the thread pool because the UI thread is blocked inside
        // PushFrame.
        stopping.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        // Stop errors are swallowed above, but a failure in disposal surfaces here after storage
        // has still been released by the finally block.
        stopping.GetAwaiter().GetResult();
        base.OnExit(e);
    }
}

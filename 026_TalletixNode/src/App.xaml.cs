/*
 * Bootstraps the WPF node. Startup parses the command-line options, builds the
 * dependency-injection container, shows the main window and tray, and starts the runtime. It then
 * chooses which startup surfaces to show from saved settings. On exit, services are torn down in
 * order and the container is disposed, with async work awaited through a nested dispatcher frame.
 */
using System.IO;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.RemoteOps;
using Microsoft.Extensions.DependencyInjection;

namespace Talletix.Node;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Per-user roaming application data folder, handed to service registration.
    /// </summary>
    private static readonly string AppDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalletixNode");

    private ServiceProvider? _serviceProvider;

    public IServiceProvider? Services { get; private set; }

    private async void App_Startup(object sender, System.Windows.StartupEventArgs e)
    {
        TalletixLaunchOptions launchOptions;
        try
        {
            launchOptions = TalletixLaunchOptions.Parse(e.Args);
        }
        catch (ArgumentException exception)
        {
            System.Windows.MessageBox.Show(
                exception.Message,
                "Invalid Talletix Node launch option",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            // Exit code 1; returning here leaves the provider null, so OnExit skips all service
            // teardown.
            Shutdown(1);
            return;
        }

        var services = new ServiceCollection();
        NodeServiceRegistration.AddTalletixNodePrototypeServices(services, AppDataPath, launchOptions);

        _serviceProvider = services.BuildServiceProvider();
        Services = _serviceProvider;
        var scriptContextFactory = _serviceProvider.GetRequiredService<ScriptContextFactory>();
        // The IWhisperService reaches the factory only after the container is built.
        scriptContextFactory.SetWhisperService(_serviceProvider.GetRequiredService<IWhisperService>());
        // The result is discarded; resolving only forces the recorder to be constructed at
        // startup.
        _serviceProvider.GetRequiredService<IOperationalTelemetryEventRecorder>();

        var window = _serviceProvider.GetRequiredService<NodeWindow>();
        MainWindow = window;
        window.Show();
        _serviceProvider.GetRequiredService<NodeTrayService>().Start();

        await window.StartRuntimeAsync();
        var settings = _serviceProvider.GetRequiredService<NodeSettingsService>().Load();
        // Status opens if the setting asks for it, or otherwise if setup is needed; for example,
        // ShowStatusOnStartup false with NeedsSetup true still opens it.
        if (settings.ShowStatusOnStartup)
        {
            _serviceProvider.GetRequiredService<NodeControlWindow>().ShowTab(NodeControlTab.Status);
        }
        else if (_serviceProvider.GetRequiredService<NodeSetupStatusService>().GetSnapshot().NeedsSetup)
        {
            _serviceProvider.GetRequiredService<NodeControlWindow>().ShowTab(NodeControlTab.Status);
        }

        // Any one of the three settings is enough to hide the browser surfaces.
        if (settings.StartMinimized || !settings.ShowBrowserSurfacesOnStartup || settings.HideBrowserSurfacesAfterStartup)
        {
            window.HideBrowserSurfaces();
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try
        {
            // Order is browser surfaces, then runtime, then tray; any exception is swallowed so
            // container disposal and base.OnExit still run.
            _serviceProvider?.GetService<INodeBrowserSurfaceController>()?.PrepareForShutdown();
            var runtime = _serviceProvider?.GetService<NodeRuntimeLifecycleService>();
            if (runtime is not null)
            {
                WaitWithDispatcher(runtime.ShutdownAsync());
            }

            _serviceProvider?.GetService<NodeTrayService>()?.Dispose();
        }
        catch
        {
        }

        if (_serviceProvider is not null)
        {
            WaitWithDispatcher(_serviceProvider.DisposeAsync().AsTask());
        }
        else
        {
            _serviceProvider?.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Blocks until the task ends while the dispatcher keeps running, so work the task marshals
    /// back to the UI thread still completes during exit.
    /// </summary>
    private static void WaitWithDispatcher(Task task)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        // Running on the thread pool lets the continuation end the frame while the UI thread sits
        // in PushFrame.
        task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        // The task is already finished here; this rethrows any failure it ended with.
        task.GetAwaiter().GetResult();
    }
}

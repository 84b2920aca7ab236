/*
 * Runs a WPF window that hosts the draft test services and a local HTTP listener for them. Main
 * accepts only "--config <path>", returning 2 for wrong arguments or an invalid configuration. It
 * then builds a status line above two tabs, one for draft tests and one for source preview. On
 * Loaded, it registers services, builds the provider, wires the browser tab manager, the script
 * executor and the per-tab capture and interception, creates the source inspector and starts the
 * HTTP host. On Closing, it tears these down in reverse. Both handlers share the captured
 * provider, server, owned list and stopping flag.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Talletix.Enterprise.Node;
using Talletix.Node;
using Talletix.Services;
using Talletix.Scripting;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Talletix.Workspace.TestRunner;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace Talletix.Workspace.TestRunner;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--config") return 2;
        DraftTestRunnerOptions options;
        try { options = DraftTestRunnerOptions.Read(Path.GetFullPath(args[1])); } catch { return 2; }
        // OnExplicitShutdown keeps Run going after the window closes, until the Closing handler
        // calls Shutdown once its asynchronous cleanup is done.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(new() { Source = new Uri("/Talletix.Node;component/Themes/LightTheme.xaml", UriKind.Relative) });
        var status = new TextBlock { Text = "Starting Studio development runner…", Margin = new(16) };
        TabControl tabs = new();
        ContentControl sourcePreview = new();
        TabControl modes = new() { Items = { new TabItem { Header = "Draft tests", Content = tabs }, new TabItem { Header = "Source preview", Content = sourcePreview } } };
        DockPanel root = new();
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);
        root.Children.Add(modes);
        Window window = new() { Title = "Talletix Studio — development runner", Width = 1100, Height = 800, Content = root };
        // These stay null until Loaded reaches them, so Closing has to cope with a startup that
        // failed partway.
        ServiceProvider? provider = null;
        WebApplication? server = null;
        List<IDisposable> owned = [];
        var stopping = false;
        window.Loaded += async (_, _) =>
        {
            // Each phase updates this name first, so the message and log name the phase that
            // threw.
            var stage = "runtime registration";
            try
            {
                Directory.CreateDirectory(options.DataDirectory);
                var services = new ServiceCollection();
                services.AddTalletixNodePrototypeServices(options.DataDirectory, new() { RemoteOpsEnabled = false, RemoteOpsEnabledOverride = false });
                services.AddTalletixIsolatedExtractorRuntimes();
                services.AddSingleton<IWorkspaceDraftTestExecutor, DraftTestExecutor>();
                DraftSourceBrowserInspector? inspector;
                // The container does not dispose instances that were registered as objects. The
                // disposable ones are therefore collected once each, compared by reference, and
                // disposed in the Closing handler's finally block.
                foreach (var instance in services.Select(static d => d.ImplementationInstance).OfType<IDisposable>())
                    if (!owned.Any(value => ReferenceEquals(value, instance))) owned.Add(instance);
                provider = services.BuildServiceProvider();
                stage = "browser initialization";
                var manager = provider.GetRequiredService<BrowserTabManager>();
                provider.GetRequiredService<NodeBrowserVisualHost>().Initialize(tabs);
                CoreWebView2Environment? environment = null;
                // The ??= creates the WebView2 environment on first request and reuses it for
                // every later tab. Its user data lives under the data directory.
                manager.Initialize(async () => environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(options.DataDirectory, "WebView2")));
                var scriptExecutor = provider.GetRequiredService<ScriptExecutorService>();
                scriptExecutor.Initialize(manager, manager, null, provider.GetRequiredService<Data.ActionSequenceStorage>(), provider.GetRequiredService<Actions.IActionPlayer>(), provider.GetRequiredService<IPaneManager>());
                var capture = provider.GetRequiredService<NetworkCaptureService>();
                var interception = provider.GetRequiredService<RequestInterceptionService>();
                // Each new tab gets the message handler plus network capture and request
                // interception. TabClosing reverses this with the same local function, so the -=
                // removes the delegate that was added.
                manager.TabInitialized += tab =>
                {
                    var webView = manager.GetWebViewForTab(tab.Id);
                    if (webView is null) return;
                    webView.WebMessageReceived += Receive;
                    capture.AttachToTab(webView, tab.Id, tab.Name);
                    interception.AttachToTab(webView, tab.Id);
                };
                manager.TabClosing += tab =>
                {
                    var webView = manager.GetWebViewForTab(tab.Id);
                    if (webView is null) return;
                    webView.WebMessageReceived -= Receive;
                    capture.DetachFromTab(webView);
                    interception.DetachFromTab(webView);
                };
                stage = "development listener";
                CoreWebView2Environment? inspectionEnvironment = null;
                // Source inspection uses its own lazily created environment and data folder. With
                // no configuration it gets empty options, and its callback switches to the source
                // preview tab at index 1.
                inspector = new(sourcePreview, async () => inspectionEnvironment ??= await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(options.DataDirectory, "SourceInspection")), options.SourceInspection ?? new([]), () => modes.SelectedIndex = 1);
                // The listener starts last, so requests arrive only after the executor, the
                // browser and the inspector are wired.
                server = await DraftTestHttpHost.StartAsync(options, provider.GetRequiredService<IWorkspaceDraftTestExecutor>(),
                    provider.GetRequiredService<Data.IMcpAuditRepository>(), inspector: inspector);
                status.Text = "Studio development runner connected · API and browser draft tests · Close this window to stop";

                // Only a JSON object whose string "type" equals "asyncScriptResult" is forwarded,
                // and it is forwarded as the original text. Messages that fail with the caught
                // exception types are dropped, so a page cannot break the handler.
                void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    try
                    {
                        var text = e.TryGetWebMessageAsString();
                        using var document = JsonDocument.Parse(text);
                        if (document.RootElement.ValueKind == JsonValueKind.Object &&
                            document.RootElement.TryGetProperty("type", out var kind) && kind.ValueKind == JsonValueKind.String &&
                            kind.GetString() == "asyncScriptResult") scriptExecutor.HandleAsyncScriptResult(text);
                    }
                    catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException) { }
                }
            }
            catch (Exception ex)
            {
                // After a failure the window stays open with this status. A failed log write is
                // ignored, for example when the data directory could not be created.
                status.Text = $"The development runner could not start during {stage}. See startup-error.log in its local data directory.";
                try { File.WriteAllText(Path.Combine(options.DataDirectory, "startup-error.log"), $"Stage: {stage}\n{ex}"); } catch { }
            }
        };
        window.Closing += async (_, e) =>
        {
            // Every close request is cancelled so the asynchronous cleanup can finish. The flag
            // makes later requests no-ops, and the window only goes away through app.Shutdown.
            e.Cancel = true;
            if (stopping) return;
            stopping = true;
            status.Text = "Stopping draft tests…";
            try
            {
                // The server stops first so that no new request reaches services being torn down.
                // The tabs close next, and then the provider is disposed.
                if (server is not null) { await server.StopAsync(); await server.DisposeAsync(); }
                provider?.GetService<BrowserTabManager>()?.CloseAllTabsNoCreate();
                if (provider is not null) await provider.DisposeAsync();
            }
            finally
            {
                // This finally block makes sure the collected instances are disposed and the
                // application shuts down even if an earlier cleanup step throws.
                foreach (var item in owned) item.Dispose();
                app.Shutdown();
            }
        };
        app.MainWindow = window;
        window.Show();
        // Run returns the exit code once Shutdown is called; the parameterless Shutdown gives 0.
        return app.Run();
    }
}

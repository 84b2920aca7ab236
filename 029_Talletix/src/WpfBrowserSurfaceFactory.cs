/*
 * Builds WPF browser tab controls from services fixed at construction, then starts them.
 * CreateSurface makes a control with the viewport services and feature options and attaches the
 * tab manager, domain policy and audit. InitializeSurfaceAsync must then run with a WebView2
 * environment. All surfaces from one factory share the same policy, audit and options objects.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Talletix.Services;

namespace Talletix;

public sealed class WpfBrowserSurfaceFactory : IBrowserSurfaceFactory
{
    private readonly IViewportRuntimeService _viewportRuntime;
    private readonly WebViewViewportEmulationService _viewportEmulation;
    private readonly BrowserSurfaceFeatureOptions _features;
    private readonly IBrowserDomainPolicy _domainPolicy;
    private readonly IBrowserDomainAudit _domainAudit;

    public WpfBrowserSurfaceFactory(
        IViewportRuntimeService viewportRuntime,
        WebViewViewportEmulationService viewportEmulation,
        BrowserSurfaceFeatureOptions features,
        IBrowserDomainPolicy? domainPolicy = null,
        IBrowserDomainAudit? domainAudit = null)
    {
        _viewportRuntime = viewportRuntime;
        _viewportEmulation = viewportEmulation;
        _features = features;
        // A missing policy or audit is replaced by a no-op object, so surfaces never receive null
        // here.
        _domainPolicy = domainPolicy ?? new NoopBrowserDomainPolicy();
        _domainAudit = domainAudit ?? new NoopBrowserDomainAudit();
    }

    public BrowserSurfaceFeatureOptions FeatureOptions => _features;

    public BrowserTabControl CreateSurface(BrowserTabInfo tab, IBrowserTabManager tabManager)
    {
        return new BrowserTabControl(_viewportRuntime, _viewportEmulation, _features)
        {
            TabManager = tabManager,
            DomainPolicy = _domainPolicy,
            DomainAudit = _domainAudit
        };
    }

    public async Task InitializeSurfaceAsync(
        BrowserTabControl surface,
        CoreWebView2Environment environment,
        BrowserTabInfo tab,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before starting, and the token is not passed to
        // InitializeAsync, so a later cancel does not stop it.
        cancellationToken.ThrowIfCancellationRequested();

        await surface.InitializeAsync(environment, tab);
    }
}

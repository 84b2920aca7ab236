using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Browser;

public sealed class ZzProbeTests
{
    [Fact]
    public void Probe1_Factory()
    {
        object f = new WpfBrowserSurfaceFactory(new ViewportRuntimeService(), new WebViewViewportEmulationService(new ViewportEmulationService()), BrowserSurfaceFeatureOptions.Node);
        Assert.NotNull(f);
    }

    [Fact]
    public void Probe2_TypeLoad()
    {
        var t = typeof(BrowserTabManager);
        Assert.NotNull(t.TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
    }

    [Fact]
    public void Probe3_Interface()
    {
        var t = typeof(IBrowserSurfaceAccessor);
        Assert.NotNull(t.GetMethods());
    }

    [Fact]
    public void Probe4_Clipboard()
    {
        object c = new Talletix.Scripting.WpfClipboardService(new InlineDispatcher());
        Assert.NotNull(c);
    }
}

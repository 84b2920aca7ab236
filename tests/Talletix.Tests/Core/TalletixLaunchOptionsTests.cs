/*
 * Checks how the launch option parser reads command-line switches. It covers the space-separated
 * and name=value forms, aliases, value trimming and a later negating switch. It also covers
 * rejection of out-of-range ports, unknown switches beside known ones, and automation-only options
 * used without --automation.
 */
using Talletix.Services;
using Xunit;

namespace Talletix.Tests.Core;

public sealed class TalletixLaunchOptionsTests
{
    [Fact]
    public void Parse_ReadsEveryOptionAndItsAliases()
    {
        // The two value forms are mixed, and the token value carries surrounding spaces that must
        // be trimmed.
        var options = TalletixLaunchOptions.Parse(new[]
        {
            "--cdp-port", "9222", "--automation", "--workspace=C:\\ws", "--webview-user-data-dir", "D:\\profile",
            "--dashboard-host", "127.0.0.1", "--dashboard-port=8080", "--automation-token", " secret ",
            "--remote-ops", "--bind-address", "127.0.0.1", "--port", "9631",
            "--node-name", "n1", "--node-role", "worker", "--start-minimized"
        });

        Assert.True(options.AutomationEnabled);
        Assert.Equal("C:\\ws", options.WorkspacePath);
        Assert.Equal("D:\\profile", options.EffectiveWebViewUserDataDirectory);
        Assert.Equal(9222, options.CdpPort);
        // The CDP port is turned into a remote debugging browser argument.
        Assert.Equal("--remote-debugging-port=9222", options.WebViewAdditionalBrowserArguments);
        Assert.True(options.ShouldStartDashboardServer);
        Assert.Equal("secret", options.AutomationToken);
        Assert.True(options.ShouldStartRemoteOpsServer);
        Assert.Equal("127.0.0.1", options.RemoteOpsHost);
        Assert.Equal(9631, options.RemoteOpsPort);
        Assert.Equal("n1", options.NodeName);
        Assert.Equal("worker", options.NodeRole);
        Assert.True(options.StartMinimized);

        // The long remote-ops names act as aliases of --bind-address and --port.
        var longForms = TalletixLaunchOptions.Parse(new[] { "--remote-ops-host", "0.0.0.0", "--remote-ops-port=7000" });
        Assert.Equal("0.0.0.0", longForms.RemoteOpsHost);
        Assert.Equal(7000, longForms.RemoteOpsPort);
        // Without --automation, automation stays off and no token is set.
        Assert.False(longForms.AutomationEnabled);
        Assert.Null(longForms.AutomationToken);
    }

    [Fact]
    public void Parse_NoRemoteOpsAfterRemoteOpsWins()
    {
        var options = TalletixLaunchOptions.Parse(new[] { "--remote-ops", "--no-remote-ops" });

        Assert.False(options.ShouldStartRemoteOpsServer);
        Assert.Equal(false, options.RemoteOpsEnabledOverride);
        Assert.True(options.HasRemoteOpsEnabledOverride);
    }

    [Fact]
    public void Parse_RejectsUnknownSwitchOnlyBesideAKnownOne()
    {
        // A command line with no known switch yields the shared Disabled instance, so unrelated
        // arguments are ignored. An unknown switch is an error only when a known switch is
        // present.
        Assert.Same(TalletixLaunchOptions.Disabled, TalletixLaunchOptions.Parse(new[] { "--verbose", "file.txt" }));
        var error = Assert.Throws<ArgumentException>(() => TalletixLaunchOptions.Parse(new[] { "--verbose", "--remote-ops" }));
        Assert.Contains("--verbose", error.Message);
    }

    [Theory]
    [InlineData("--port", "0")]
    [InlineData("--remote-ops-port", "65536")]
    [InlineData("--port", "+80")]
    public void Parse_RejectsPortOutOfRange(string name, string value)
    {
        Assert.Throws<ArgumentException>(() => TalletixLaunchOptions.Parse(new[] { name, value }));
    }

    [Fact]
    public void Parse_AutomationOnlyOptionNeedsAutomation()
    {
        // --cdp-port alone is rejected because it needs --automation.
        Assert.Throws<ArgumentException>(() => TalletixLaunchOptions.Parse(new[] { "--cdp-port", "9222" }));
    }
}

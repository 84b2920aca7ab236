using System;
using System.Threading.Tasks;
using Talletix.Data;
using Talletix.Services;
using Microsoft.Web.WebView2.Core;

namespace Talletix;

public sealed class WebViewViewportEmulationService
{
    private readonly ViewportEmulationService _commands;

    public WebViewViewportEmulationService(ViewportEmulationService commands)
    {
        _commands = commands;
    }

    public async Task ApplyAsync(CoreWebView2 webView, ViewportPreset preset, double visualScale)
    {
        foreach (var command in _commands.BuildCommandPlan(preset, visualScale))
        {
            await webView.CallDevToolsProtocolMethodAsync(command.Method, command.ParametersJson);
        }
    }

    public async Task ClearAsync(CoreWebView2 webView)
    {
        foreach (var command in _commands.BuildCommandPlan(ViewportPreset.Native, 1d))
        {
            await webView.CallDevToolsProtocolMethodAsync(command.Method, command.ParametersJson);
        }
    }
}

/*
 * Extends script hosting and WebView access with getters for the current WebView, layout service,
 * sequence repository and action player, plus console logging.
 */
using Talletix.Data;
using Talletix.Actions;
using Talletix.Scripting;
using Talletix.Services;
using Microsoft.Web.WebView2.Core;

namespace Talletix;

public interface IScriptExecutor : IScriptHost, IWebViewAccessor
{
    CoreWebView2? GetCurrentWebView();
    IDocumentLayoutService GetLayoutService();
    ISequenceRepository GetSequenceRepository();
    IActionPlayer GetPlaybackManager();
    void LogToConsole(string level, string message);

    void LogToConsole(string level, string message, string taskId);
}

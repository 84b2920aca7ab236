/*
 * Provides test doubles for the scripting tests. RecordingHost stands in for the script host:
 * every page-script call is recorded and answered by PageScript, and console lines are kept in
 * order. Logs that carry a task id are forwarded to the ScriptTaskManager set in Tasks. TempFolder
 * gives each test its own temporary directory for database files and removes it on disposal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Talletix.Automation;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Tests.Scripting;

/// <summary>A host without a browser that records console lines and, like ConsoleLogger, feeds task logs.</summary>
internal sealed class RecordingHost : IScriptHost
{
    public List<string> Lines { get; } = [];
    public ScriptTaskManager? Tasks { get; set; }
    public List<string> Scripts { get; } = [];
    /// <summary>
    /// By default every page script returns the text "null".
    /// </summary>
    public Func<string, string> PageScript { get; set; } = _ => "null";

    public Task<string> ExecuteScriptAsync(string script) { Scripts.Add(script); return Task.FromResult(PageScript(script)); }
    /// <summary>
    /// Every script variant funnels into ExecuteScriptAsync, so Scripts records each one; tab ids
    /// and timeouts are ignored.
    /// </summary>
    public Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000) => ExecuteScriptAsync(asyncScript);
    public Task<string> ExecuteScriptOnTabAsync(string tabId, string script) => ExecuteScriptAsync(script);
    public Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000) => ExecuteScriptAsync(asyncScript);
    public Task ExecuteEmbeddedScriptAsync(string resourceName) => Task.CompletedTask;
    public string GetCurrentUrl() => "";
    public IBrowserTabManager? GetBrowserTabManager() => null;
    public IDocumentLayoutService? GetLayoutService() => null;
    public void ShowPane(string paneName) { }
    public void HidePane(string paneName) { }
    public void TogglePane(string paneName) { }
    public void FocusPane(string paneName) { }
    /// <summary>
    /// Scripts may log from other threads, so Lines is locked.
    /// </summary>
    public void LogToConsole(string level, string message) { lock (Lines) Lines.Add($"{level}:{message}"); }
    public void LogToConsole(string level, string message, string taskId)
    {
        LogToConsole(level, message);
        // Without a Tasks manager, only the console line is kept.
        Tasks?.AppendLog(taskId, new TaskLogEntry { TaskId = taskId, Level = level, Message = message, Timestamp = DateTime.UtcNow });
    }
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named directory with this prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("talletix-script-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Delete failures are swallowed, so Dispose never throws.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

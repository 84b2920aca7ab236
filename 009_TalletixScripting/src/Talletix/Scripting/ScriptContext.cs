using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>
/// Everything a running script can reach through its g.* namespaces. Built per run by the host's
/// IScriptContextFactory; capabilities the host lacks stay null.
/// </summary>
public sealed partial class ScriptContext
{
    public IScriptHost ScriptExecutor { get; init; } = NullScriptHost.Instance;
    public IBrowserAutomationService Browser { get; init; } = null!;
    public IBrowserTabManager? TabManager { get; init; }
    public Talletix.Data.ISequenceRepository? Sequences { get; init; }
    public IScriptPlaybackController? Playback { get; init; }
    public ILlmProvider? Llm { get; init; }
    public ITtsService? Tts { get; init; }
    public IWhisperService? WhisperService { get; init; }
    /// <summary>Speech-to-text, the same service as WhisperService.</summary>
    public IWhisperService? Stt => WhisperService;
    public IClipboardService? Clipboard { get; init; }
    public TalletixHostInfo? HostInfo { get; init; }
    public IHostFeaturePolicy? HostFeatures { get; init; }
    public IPaneManager? Panes { get; init; }
    public StrategyRegistry? StrategyRegistry { get; init; }
    public Action<string>? SetChecklistFlag { get; init; }
    public string? WorkflowName { get; init; }
    public string? WorkflowPath { get; init; }
    /// <summary>Page reading options of this run, such as whether DOM reads pierce shadow roots.</summary>
    public ScriptPageOptions Page { get; init; } = new();

    // Set per run by whoever starts the script.
    public string? TaskId { get; set; }
    public ScriptTaskOrigin Origin { get; set; } = ScriptTaskOrigin.User;
    public CancellationToken CancellationToken { get; set; }
    /// <summary>The event data of a triggered script (g.trigger.getContext), else null.</summary>
    public Dictionary<string, object?>? TriggerContext { get; set; }
    /// <summary>The JSON arguments of a tool call that started this script, else null.</summary>
    public string? ToolArgsJson { get; set; }
}

public sealed class ScriptPageOptions
{
    public bool ShadowDom { get; set; }
}

/// <summary>Creates a fresh ScriptContext for each script run.</summary>
public interface IScriptContextFactory
{
    ScriptContext Create();
}

/// <summary>
/// What the host window offers scripts: running page JavaScript, panes, and the console.
/// </summary>
public interface IScriptHost : Talletix.Automation.IAutomationScriptExecutor
{
    Task<string> ExecuteScriptOnTabAsync(string tabId, string script);
    Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000);
    void ShowPane(string paneName);
    void HidePane(string paneName);
    void TogglePane(string paneName);
    void FocusPane(string paneName);
    void LogToConsole(string level, string message);
    void LogToConsole(string level, string message, string taskId);
}

/// <summary>A host with no browser: page calls fail, console output goes to standard output.</summary>
public sealed class NullScriptHost : IScriptHost
{
    public static NullScriptHost Instance { get; } = new();
    private static Task<string> NoBrowser() => Task.FromException<string>(new InvalidOperationException("No browser is available in this host."));
    public Task<string> ExecuteScriptAsync(string script) => NoBrowser();
    public Task<string> ExecuteAsyncScriptAsync(string asyncScript, int timeoutMs = 30000) => NoBrowser();
    public Task<string> ExecuteScriptOnTabAsync(string tabId, string script) => NoBrowser();
    public Task<string> ExecuteAsyncScriptOnTabAsync(string tabId, string asyncScript, int timeoutMs = 30000) => NoBrowser();
    public Task ExecuteEmbeddedScriptAsync(string resourceName) => NoBrowser();
    public string GetCurrentUrl() => "";
    public IBrowserTabManager? GetBrowserTabManager() => null;
    public IDocumentLayoutService? GetLayoutService() => null;
    public void ShowPane(string paneName) { }
    public void HidePane(string paneName) { }
    public void TogglePane(string paneName) { }
    public void FocusPane(string paneName) { }
    public void LogToConsole(string level, string message) => Console.WriteLine($"[{level}] {message}");
    public void LogToConsole(string level, string message, string taskId) => Console.WriteLine($"[{level}] [{taskId}] {message}");
}

/// <summary>What a script may drive of the sequence player that runs it.</summary>
public interface IScriptPlaybackController
{
    Talletix.Actions.PlaybackState State { get; }
    Task LoadSequenceAsync(Talletix.Actions.ActionSequence sequence);
    Task<Talletix.Actions.StepResult> ExecuteNextStepAsync();
    void Reset();
}

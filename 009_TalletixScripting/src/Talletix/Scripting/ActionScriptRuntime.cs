namespace Talletix.Scripting;

/// <summary>
/// Runs the script of a RunScript step in its language, with the player's browser, sequences,
/// playback and LLM, and with the current ForEach element exposed under its variable name.
/// </summary>
public sealed class ActionScriptRuntime(ScriptLanguageEngineRegistry registry, IScriptHost host) : IActionScriptRuntime
{
    public async Task<ScriptExecutionResult> ExecuteAsync(ActionScriptExecutionRequest request)
    {
        var context = new ScriptContext
        {
            ScriptExecutor = host,
            Browser = request.BrowserAutomation!,
            Sequences = request.SequenceRepository,
            Playback = request.Playback,
            Llm = request.Llm,
            Origin = ScriptTaskOrigin.Automation
        };
        using var engine = registry.Create(request.Step.ScriptLanguage, context, request.PromiseTimeout, CancellationToken.None);
        if (request.IterationContext is { } iteration)
        {
            engine.SetVariable(iteration.VariableName, new Dictionary<string, object?>
            {
                ["index"] = iteration.CurrentIndex,
                ["total"] = iteration.TotalCount,
                ["xpath"] = iteration.CurrentElementXPath,
                ["selector"] = iteration.ElementSelector
            });
        }
        if (request.ScriptDebuggingEnabled && engine.Debugger is { } debugger)
            request.DebuggerAttached?.Invoke(debugger);
        try
        {
            return await engine.ExecuteAsync(request.Step.Script ?? "");
        }
        finally
        {
            request.DebuggerDetached?.Invoke();
        }
    }
}

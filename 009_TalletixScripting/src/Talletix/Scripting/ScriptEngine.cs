namespace Talletix.Scripting;

/// <summary>
/// One script engine instance bound to one ScriptContext. Engines are created per run by the
/// language registry and disposed by whoever created them.
/// </summary>
public interface IScriptEngine : IDisposable
{
    bool SupportsDebugging { get; }
    IScriptDebugger? Debugger { get; }

    /// <summary>Runs the source. Failures come back as Success = false, not as exceptions.</summary>
    Task<ScriptExecutionResult> ExecuteAsync(string script);

    void SetVariable(string name, object? value);
    object? GetVariable(string name);

    /// <summary>Asks a running script to stop at its next opportunity.</summary>
    void Stop();
}

public sealed class ScriptExecutionResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>The values the script returned, in order.</summary>
    public List<object> ReturnValues { get; init; } = [];
    public TimeSpan Duration { get; init; }
}

public enum PauseReason
{
    Step,
    Breakpoint,
    ApiCall,
    Exception,
    Debugger
}

public sealed record ScriptLocation(int Line, int Column = 0);

public sealed class ScriptPauseInfo
{
    public required ScriptLocation Location { get; init; }
    public PauseReason Reason { get; init; }
    public string? ApiCallName { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyDictionary<string, object?> Variables { get; init; } = new Dictionary<string, object?>();
}

/// <summary>Step debugging of a running script.</summary>
public interface IScriptDebugger
{
    bool IsEnabled { get; set; }
    bool IsPaused { get; }
    event Action<ScriptPauseInfo>? Paused;
    event Action? Resumed;
    void SetBreakpoint(int line);
    void ClearBreakpoint(int line);
    IReadOnlyDictionary<string, object?> GetLocalVariables();
    void Continue();
    void StepInto();
    void StepOver();
    void StepOut();
    void Stop();
}

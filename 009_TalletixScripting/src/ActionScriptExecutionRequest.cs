using Talletix.Actions;
using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>
/// Describes one action-library execution request. The optional collaborators carry browser,
/// sequence, playback, LLM, and debugger capabilities.
/// </summary>
public sealed class ActionScriptExecutionRequest
{
    public required ActionStep Step { get; init; }

    /// <summary>
    /// Left unset, this is TimeSpan.Zero.
    /// </summary>
    public TimeSpan PromiseTimeout { get; init; }

    public IterationContext? IterationContext { get; init; }

    public bool ScriptDebuggingEnabled { get; init; }

    /// <summary>
    /// Each collaborator below may be null, so a consumer has to check for it rather than assume
    /// the capability is present.
    /// </summary>
    public IBrowserAutomationService? BrowserAutomation { get; init; }

    public ISequenceRepository? SequenceRepository { get; init; }

    public IScriptPlaybackController? Playback { get; init; }

    public ILlmProvider? Llm { get; init; }

    public Action<IScriptDebugger>? DebuggerAttached { get; init; }

    public Action? DebuggerDetached { get; init; }
}

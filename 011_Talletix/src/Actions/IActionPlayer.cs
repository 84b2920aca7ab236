using Talletix.Data;
using Talletix.Input;
using Talletix.Scripting;

namespace Talletix.Actions;

/// <summary>
/// Interface for action sequence playback.
/// </summary>
public interface IActionPlayer
{
    PlaybackState State { get; }
    ISequenceRepository? SequenceRepository { get; set; }
    IInputService? InputService { get; set; }
    ILlmProvider? Llm { get; set; }

    /// <summary>
    /// The events below give playback state, wait progress and console output, the last as two
    /// strings.
    /// </summary>
    event Action<PlaybackState>? StateChanged;
    event Action<WaitProgress>? WaitProgressChanged;
    event Action<string, string>? ConsoleMessage;
    Task LoadSequenceAsync(ActionSequence sequence);
    /// <summary>
    /// Both execution methods return a StepResult instead of throwing for each step.
    /// </summary>
    Task<StepResult> ExecuteNextStepAsync();
    Task<StepResult> RetryCurrentStepAsync();
    void SkipCurrentStep();
    void Reset();
    void Restart();
    ActionStep? GetCurrentStep();

    /// <summary>
    /// Called when a recording-related message is received from WebView2 JS.
    /// </summary>
    void HandleWebMessage(string messageJson);

    /// <summary>
    /// The members from here down control step debugging of page scripts while a sequence plays.
    /// </summary>
    event Action<ScriptPauseInfo>? ScriptPaused;
    event Action? ScriptResumed;
    event Action<IScriptDebugger>? DebuggerAttached;

    bool IsScriptDebuggingEnabled { get; set; }
    /// <summary>
    /// The ScriptContinue and Step methods below resume a script that is paused.
    /// </summary>
    bool IsScriptPaused { get; }
    void ScriptContinue();
    void ScriptStepInto();
    void ScriptStepOver();
    void ScriptStepOut();
    void ScriptStop();
}

/// <summary>
/// Interface for action recording (DOM-based event capture).
/// </summary>
public interface IActionRecorder
{
    /// <summary>
    /// This is true only between a successful start and the next stop.
    /// </summary>
    bool IsRecording { get; }

    /// <summary>
    /// Fires when a new step is recorded.
    /// </summary>
    event Action<ActionStep>? StepRecorded;

    /// <summary>
    /// Fires when recording state changes.
    /// </summary>
    event Action<bool>? RecordingStateChanged;

    /// <summary>
    /// Starts recording by injecting the recorder script into the page.
    /// </summary>
    Task StartRecordingAsync();

    /// <summary>
    /// Stops recording and returns the recorded steps.
    /// </summary>
    Task<List<ActionStep>> StopRecordingAsync();

    /// <summary>
    /// Handles a message from the injected recorder script.
    /// </summary>
    void HandleWebMessage(string messageJson);
}

/*
 * Plays a loaded action sequence in the browser one step at a time, keeping a single PlaybackState
 * object that each step handler updates and then announces through StateChanged.
 * ExecuteNextStepAsync takes the step at CurrentStepIndex and routes it: ForEach, RunScript and
 * RunSequence steps go to their own handlers, Click, EnterText and PressKey go to the browser
 * automation service, and all other steps go to the injected window.__actionPlayer script. The
 * top-level handlers record a StepResult and then either advance or set Error, while the
 * sub-sequence and child-step helpers only return results and leave the bookkeeping to their
 * caller. ForEach handlers push an IterationContext onto a shared stack so child steps and scripts
 * can refer to the current element. LoadSequenceAsync must run before any step, and RunScript
 * steps can attach a debugger whose pause and resume events are forwarded outward.
 */
using Talletix.Automation;
using Talletix.Data;
using Talletix.Input;
using Talletix.Scripting;
using Newtonsoft.Json;

namespace Talletix.Actions;

/// <summary>
/// Serves as the step player for the UI and also as the playback controller handed to the script
/// runtime, because RunScript requests pass this instance as Playback.
/// </summary>
public class ActionPlaybackManager : IActionPlayer, IScriptPlaybackController
{
    /// <summary>
    /// Runs JavaScript in the current page. It is used to inject the player module, execute steps,
    /// look up elements, highlight them and read the current URL.
    /// </summary>
    private readonly IAutomationScriptExecutor _scriptExecutor;
    /// <summary>
    /// Executes the code of RunScript steps. It receives a request that carries the iteration
    /// context, the services and the debugger callbacks.
    /// </summary>
    private readonly IActionScriptRuntime _scriptRuntime;
    /// <summary>
    /// Replaced with a new object on load, reset and restart, and changed in place while steps run.
    /// Holders of an earlier reference therefore see later changes only until the next replacement.
    /// </summary>
    private PlaybackState _state;
    /// <summary>
    /// Shared by top-level and sub-sequence ForEach handling. Only Reset and Restart clear it; each
    /// ForEach pops what it pushed.
    /// </summary>
    private readonly IterationContextStack _iterationStack = new();

    /// <summary>
    /// Repository for looking up sequences by ID (for RunSequence step type).
    /// </summary>
    public ISequenceRepository? SequenceRepository { get; set; }

    /// <summary>
    /// Input service for sending raw input via Windows API (O/S-level events).
    /// </summary>
    public IInputService? InputService { get; set; }
    /// <summary>
    /// LLM provider for say/query commands in RunScript steps.
    /// </summary>
    public ILlmProvider? Llm { get; set; }
    /// <summary>
    /// Singleton browser automation service (same instance used by voice commands).
    /// Used for CDP-based input simulation.
    /// </summary>
    public IBrowserAutomationService? BrowserAutomation { get; set; }

    /// <summary>
    /// Maximum time to wait for a Talletix.promise() to resolve. Default is 1440 minutes (1 day).
    /// Set to 0 or negative value for unlimited wait.
    /// </summary>
    public int PromiseTimeoutMinutes { get; set; } = 1440;

    /// <summary>
    /// Raised with the live _state instance after nearly every status, index or result change, so
    /// handlers should read it rather than keep it as a snapshot.
    /// </summary>
    public event Action<PlaybackState>? StateChanged;
    /// <summary>
    /// Raised only from HandleWebMessage, when the page posts a "waitProgress" message.
    /// </summary>
    public event Action<WaitProgress>? WaitProgressChanged;
    /// <summary>
    /// Fed by Log with the levels INFO, WARN, ERROR and DEBUG.
    /// </summary>
    public event Action<string, string>? ConsoleMessage; // level, message
    /// <summary>
    /// Forwarded from the attached debugger's Paused event through OnDebuggerPaused.
    /// </summary>
    public event Action<ScriptPauseInfo>? ScriptPaused;
    /// <summary>
    /// Forwarded from the attached debugger's Resumed event through OnDebuggerResumed.
    /// </summary>
    public event Action? ScriptResumed;
    /// <summary>
    /// Raised by AttachDebugger with the new debugger. Nothing in this class raises it when a
    /// debugger detaches.
    /// </summary>
    public event Action<IScriptDebugger?>? DebuggerAttached;
    
    /// <summary>
    /// Playback starts Idle with no sequence, so ExecuteNextStepAsync returns "No sequence loaded"
    /// until LoadSequenceAsync has run.
    /// </summary>
    public ActionPlaybackManager(IAutomationScriptExecutor scriptExecutor, IActionScriptRuntime scriptRuntime)
    {
        _scriptExecutor = scriptExecutor;
        _scriptRuntime = scriptRuntime;
        _state = new PlaybackState { Status = PlaybackStatus.Idle };
    }
    
    #region IActionPlayer Implementation

    /// <summary>
    /// Exposes the live state object itself, the same reference that StateChanged passes.
    /// </summary>
    public PlaybackState State => _state;
    /// <summary>
    /// True for every status other than Idle, including Ready, Completed and Error.
    /// </summary>
    public bool IsActive => _state?.Status != PlaybackStatus.Idle;
    public IterationContextStack IterationStack => _iterationStack;
    
    /// <summary>
    /// Loads the action player JS module into the browser.
    /// </summary>
    public async Task LoadSequenceAsync(ActionSequence sequence)
    {
        // The player module is injected before the state is touched, so an injection failure
        // propagates and leaves the previous sequence and state as they were.
        try
        {
            await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.actionPlayer.js");
        }
        catch (Exception)
        {
            throw;
        }
        
        // A new state object replaces the old one, starting at index 0 with an empty result list.
        // The iteration stack is not cleared here; only Reset and Restart clear it.
        _state = new PlaybackState
        {
            Sequence = sequence,
            CurrentStepIndex = 0,
            Status = PlaybackStatus.Ready,
            StepResults = new List<StepResult>()
        };
        StateChanged?.Invoke(_state);
    }
    
    public async Task<StepResult> ExecuteNextStepAsync()
    {
        // A Ready state with a sequence passes this check. An Idle state, meaning nothing loaded
        // or a Reset, returns a failure without raising any event.
        if (_state.Sequence == null || _state.Status == PlaybackStatus.Idle)
            return new StepResult { Success = false, Error = "No sequence loaded" };
        
        // Being past the end counts as success. For example, with 3 steps and index 3 the state
        // becomes Completed and no result is recorded.
        if (_state.CurrentStepIndex >= _state.Sequence.Steps.Count)
        {
            _state.Status = PlaybackStatus.Completed;
            StateChanged?.Invoke(_state);
            return new StepResult { Success = true };
        }
        
        // Status becomes Playing and is announced before routing, so observers see the step start.
        // Each handler then sets the final status.
        var step = _state.Sequence.Steps[_state.CurrentStepIndex];
        _state.Status = PlaybackStatus.Playing;
        StateChanged?.Invoke(_state);
        
        // Handle special step types
        if (step.Type == ActionStepType.ForEach)
        {
            // The special handlers record their own results, change status and raise StateChanged,
            // so their result is returned directly and skips the bookkeeping below.
            return await ExecuteForEachStepAsync(step);
        }
        if (step.Type == ActionStepType.RunScript)
        {
            return await ExecuteRunScriptStepAsync(step);
        }
        if (step.Type == ActionStepType.RunSequence)
        {
            return await ExecuteRunSequenceStepAsync(step);
        }
        
        // Handle input steps via CDP (Chrome DevTools Protocol)
        // CDP provides trusted input events
        if (IsInputStep(step.Type))
        {
            // Input steps never use the JavaScript path. If BrowserAutomation is null, that
            // handler throws and the exception leaves this method.
            return await ExecuteInputStepViaCdpAsync(step);
        }
        
        // Highlight the target element before executing the step
        await HighlightCurrentStepAsync();
        
        // Execute the step via JavaScript
        var stepJson = JsonConvert.SerializeObject(step);
        
        // Check if actionPlayer is available, if not try to load it
        var checkScript = @"typeof window.__actionPlayer !== 'undefined' && typeof window.__actionPlayer.executeStep === 'function'";
        // Re-injects the player module whenever the probe does not return exactly the string
        // "true", for example when the current page has no window.__actionPlayer.
        var playerCheck = await _scriptExecutor.ExecuteScriptAsync(checkScript);
        
        if (playerCheck != "true")
        {
            // Try to load the script on this page
            await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.actionPlayer.js");
        }
        
        // Escape the stepJson for embedding in the script
        var escapedStepJson = JsonConvert.SerializeObject(stepJson);
        // The step is serialized twice: first to JSON object text, then into a JSON string
        // literal. The script therefore passes executeStep a string with the step's JSON, and a
        // missing player inside the page still yields a failure object instead of a script error.
        var script = $@"
if (!window.__actionPlayer || !window.__actionPlayer.executeStep) {{
    return {{ success: false, error: 'actionPlayer not available' }};
}}
const result = await window.__actionPlayer.executeStep({escapedStepJson});
return result || {{ success: false, error: 'No result' }};";
        
        // The host timeout is the step's own timeout plus a 5000 ms margin, so a TimeoutMs of
        // 10000 waits 15000 ms. A zero or negative TimeoutMs uses 30000 ms. A null script result
        // is treated as the empty object "{}".
        var resultJson = await _scriptExecutor.ExecuteAsyncScriptAsync(script, step.TimeoutMs > 0 ? step.TimeoutMs + 5000 : 30000) ?? "{}";
        
        StepResult result;
        try
        {
            // A null deserialization becomes a failure that carries the raw text. An empty "{}" is
            // then overridden to success for step types whose TreatEmptyAsSuccess is true.
            result = JsonConvert.DeserializeObject<StepResult>(resultJson) ?? new StepResult { Success = false, Error = "No result returned. Raw: " + resultJson };
            
            // If result is empty {} but step type treats empty as success (like TriggerEvent), mark as success
            if (resultJson == "{}" && step.Type.TreatEmptyAsSuccess())
            {
                result = new StepResult { Success = true };
            }
            
            // If there's an error message, preserve it even on failure
            if (!result.Success && string.IsNullOrEmpty(result.Error))
            {
                // A failure without any message gets the raw JSON attached, so the step list
                // always shows some reason for it.
                result.Error = "Step failed. Raw JSON: " + resultJson;
            }
        }
        catch (Exception ex)
        {
            // Unparseable output becomes a failed result instead of an exception, so playback
            // reaches the status logic below.
            result = new StepResult { Success = false, Error = $"Failed to parse result: {ex.Message}. Raw: {resultJson}" };
        }
        
        // The id and index are stamped on every result, whatever the page returned, so
        // RetryCurrentStepAsync can match the last result to the current index.
        result.StepId = step.Id;
        result.StepIndex = _state.CurrentStepIndex;
        _state.StepResults.Add(result);
        
        // On success, the index advances and the state becomes Completed at the end or Paused
        // otherwise. A required failure sets Error and keeps the index, so a retry reruns the same
        // step. An optional failure advances as if the step had succeeded, but its failed result
        // is kept.
        if (result.Success)
        {
            _state.CurrentStepIndex++;
            
            // Check if playback is complete after this step
            if (_state.CurrentStepIndex >= _state.Sequence.Steps.Count)
            {
                _state.Status = PlaybackStatus.Completed;
            }
            else
            {
                _state.Status = PlaybackStatus.Paused; // Paused between steps for user control
            }
        }
        else if (!step.Optional)
        {
            _state.Status = PlaybackStatus.Error;
        }
        else
        {
            _state.CurrentStepIndex++;
            _state.Status = _state.CurrentStepIndex >= _state.Sequence.Steps.Count 
                ? PlaybackStatus.Completed 
                : PlaybackStatus.Paused;
        }
        
        // Clear highlight after step execution (step complete)
        await ClearHighlightAsync();
        
        // Raised once, after the highlight is cleared, carrying the final status and index for
        // this step.
        StateChanged?.Invoke(_state);
        
        return result;
    }
    
    /// <summary>
    /// Retry is allowed only from Error or Paused. If step 2 failed, the last result has index 2
    /// and CurrentStepIndex is still 2, so that result is removed and step 2 runs again. From
    /// Paused after step 2 succeeded, the index is 3, so nothing is removed and step 3 runs.
    /// </summary>
    public async Task<StepResult> RetryCurrentStepAsync()
    {
        if (_state.Status == PlaybackStatus.Error || _state.Status == PlaybackStatus.Paused)
        {
            // Remove last result if it was a failure for current step
            if (_state.StepResults.Count > 0)
            {
                var last = _state.StepResults[^1];
                // Only a result belonging to the current position is dropped, which keeps one
                // result for the retried step instead of stacking failures.
                if (last.StepIndex == _state.CurrentStepIndex)
                {
                    _state.StepResults.RemoveAt(_state.StepResults.Count - 1);
                }
            }
            return await ExecuteNextStepAsync();
        }
        return new StepResult { Success = false, Error = "Cannot retry in current state" };
    }
    
    /// <summary>
    /// Skipping records a result with Success true and the error text "Skipped by user", so the
    /// skipped position is still listed, and then advances. Ready, Idle and Completed states ignore
    /// the call.
    /// </summary>
    public void SkipCurrentStep()
    {
        if (_state.Status == PlaybackStatus.Paused || _state.Status == PlaybackStatus.Error || _state.Status == PlaybackStatus.Playing)
        {
            var sequence = RequireSequence();
            var step = sequence.Steps[_state.CurrentStepIndex];
            _state.StepResults.Add(new StepResult 
            { 
                StepId = step.Id, 
                StepIndex = _state.CurrentStepIndex, 
                Success = true, 
                Error = "Skipped by user" 
            });
            AdvanceToNextStep(sequence);
            StateChanged?.Invoke(_state);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null, so handlers that advance
    /// playback can rely on a non-null sequence.
    /// </summary>
    private ActionSequence RequireSequence()
    {
        return _state.Sequence ?? throw new InvalidOperationException("A sequence must be loaded before playback can execute steps.");
    }

    /// <summary>
    /// Advances the index and sets Completed once it passes the last step, or Paused otherwise.
    /// With 5 steps, index 4 becomes 5 and the state Completed. Callers raise StateChanged
    /// themselves.
    /// </summary>
    private void AdvanceToNextStep(ActionSequence sequence)
    {
        _state.CurrentStepIndex++;
        _state.Status = _state.CurrentStepIndex >= sequence.Steps.Count
            ? PlaybackStatus.Completed
            : PlaybackStatus.Paused;
    }
    
    /// <summary>
    /// Drops the sequence and all results, empties the iteration stack and returns to Idle. The
    /// attached script debugger is not touched.
    /// </summary>
    public void Reset()
    {
        _state = new PlaybackState { Status = PlaybackStatus.Idle };
        _iterationStack.Clear();
        StateChanged?.Invoke(_state);
    }
    
    /// <summary>
    /// A missing or empty sequence falls back to Reset, so the state ends up Idle. Otherwise the
    /// same sequence object restarts at index 0 in Ready with no results. The player module is not
    /// re-injected here.
    /// </summary>
    public void Restart()
    {
        if (_state.Sequence == null || _state.Sequence.Steps.Count == 0)
        {
            Reset();
            return;
        }
        
        _state = new PlaybackState
        {
            Sequence = _state.Sequence,
            CurrentStepIndex = 0,
            Status = PlaybackStatus.Ready,
            StepResults = new List<StepResult>()
        };
        _iterationStack.Clear();
        StateChanged?.Invoke(_state);
    }
    
    /// <summary>
    /// Returns null when nothing is loaded or the index is past the end. HighlightCurrentStepAsync
    /// relies on this to decide what to highlight.
    /// </summary>
    public ActionStep? GetCurrentStep()
    {
        if (_state.Sequence == null || _state.CurrentStepIndex >= _state.Sequence.Steps.Count)
            return null;
        return _state.Sequence.Steps[_state.CurrentStepIndex];
    }
    
    #endregion
    
    /// <summary>
    /// Asks the page for the XPaths of all matching elements and caps how many are used. It then
    /// pushes an iteration context, runs every child step for each element through
    /// ExecuteChildStepAsync, pops the context and records one aggregate result. Child results
    /// never enter StepResults.
    /// </summary>
    private async Task<StepResult> ExecuteForEachStepAsync(ActionStep forEachStep)
    {
        var sequence = RequireSequence();
        
        // Get all elements matching the selector
        var selector = forEachStep.Selector;

        // A missing selector returns a failure without adding it to StepResults or changing the
        // status.
        if (string.IsNullOrEmpty(selector))
        {
            return new StepResult { Success = false, Error = "ForEach step requires a selector" };
        }
        
        // If no child steps defined, just mark as success and move on
        if (forEachStep.ChildSteps == null || forEachStep.ChildSteps.Count == 0)
        {
            // With no child steps, playback advances without recording a result for this position.
            AdvanceToNextStep(sequence);
            StateChanged?.Invoke(_state);
            return new StepResult { Success = true };
        }
        
        var selectorType = forEachStep.SelectorType ?? "css";
        
        // Get all matching element XPaths
        var selectorJson = JsonConvert.SerializeObject(forEachStep.Selector);
        var selectorTypeJson = JsonConvert.SerializeObject(selectorType);
        // Selector and selector type are JSON-encoded so they arrive in the script as valid
        // JavaScript string literals, whatever quotes they contain.
        var getElementsScript = $"window.__actionPlayer.getElementXPaths({selectorJson}, {selectorTypeJson})";
        var elementsJson = await _scriptExecutor.ExecuteScriptAsync(getElementsScript);

        List<string> elementXPaths;
        try
        {
            // The result is decoded twice: first as a JSON string, then that string's content as a
            // JSON array of XPaths. Any failure in either decode gives an empty list, which is
            // handled as no match.
            var innerJson = JsonConvert.DeserializeObject<string>(elementsJson) ?? "[]";
            elementXPaths = JsonConvert.DeserializeObject<List<string>>(innerJson) ?? new List<string>();
        }
        catch
        {
            elementXPaths = new List<string>();
        }
        
        // With no matches, an optional ForEach records success and advances, while a required one
        // records the error and stops in Error. Because Success equals Optional here, the branch
        // below depends only on Optional.
        if (elementXPaths.Count == 0)
        {
            var result = new StepResult 
            { 
                Success = forEachStep.Optional,
                Error = forEachStep.Optional ? null : "No elements found matching selector",
                StepId = forEachStep.Id,
                StepIndex = _state.CurrentStepIndex
            };
            _state.StepResults.Add(result);
            
            if (result.Success || forEachStep.Optional)
            {
                AdvanceToNextStep(sequence);
            }
            else
            {
                _state.Status = PlaybackStatus.Error;
            }
            
            StateChanged?.Invoke(_state);
            return result;
        }
        
        // Limit iterations to prevent infinite loops
        var maxItems = forEachStep.MaxIterations > 0 ? forEachStep.MaxIterations : 100;
        // Iteration is capped at MaxIterations, or at 100 when that is zero or negative. With 250
        // matches and MaxIterations 0, only the first 100 elements are processed.
        if (elementXPaths.Count > maxItems)
        {
            elementXPaths = elementXPaths.Take(maxItems).ToList();
        }
        
        // Create iteration context
        var context = new IterationContext
        {
            TotalCount = elementXPaths.Count,
            ElementSelector = selector,
            SelectorType = selectorType,
            VariableName = forEachStep.IterationVariableName ?? "item",
            ElementXPaths = elementXPaths,
            ParentContextId = _iterationStack.Current?.Id
        };
        
        // Push context onto the stack
        _iterationStack.Push(context);
        
        // allSuccess only ever moves from true to false. lastError keeps the message of the most
        // recent required child that failed.
        var allSuccess = true;
        string? lastError = null;
        
        // Execute child steps for each element
        for (var i = 0; i < elementXPaths.Count; i++)
        {
            // Update iteration context for current index
            context.CurrentIndex = i;
            // The index and XPath are set before the children run, so variable substitution in
            // ExecuteChildStepAsync reads the current element from the context on top of the
            // stack.
            context.CurrentElementXPath = elementXPaths[i];
            
            // Update playback state to show which iteration we're on
            _state.CurrentIterationIndex = i;
            _state.TotalIterations = elementXPaths.Count;
            // These iteration fields let observers show progress such as "3 of 10". StateChanged
            // is raised once per element.
            _state.IterationContextId = context.Id;
            
            StateChanged?.Invoke(_state);
            
            // Execute each child step with iteration context
            foreach (var childStep in forEachStep.ChildSteps)
            {
                StepResult childResult;
                try
                {
                    // If a child throws, the context is popped before rethrowing so the shared
                    // stack stays balanced for later steps.
                    childResult = await ExecuteChildStepAsync(childStep, context);
                }
                catch
                {
                    _iterationStack.Pop();
                    throw;
                }
                
                // A failing required child inside a required ForEach stops at once. The iteration
                // fields are cleared, the state goes to Error and the message uses a 1-based
                // number, so a failure at i = 2 reports "iteration 3". This early result is not
                // added to StepResults. Inside an optional ForEach, the remaining children and
                // elements still run.
                if (!childResult.Success && !childStep.Optional)
                {
                    allSuccess = false;
                    lastError = childResult.Error;
                    if (!forEachStep.Optional)
                    {
                        _iterationStack.Pop();
                        _state.CurrentIterationIndex = null;
                        _state.TotalIterations = null;
                        _state.IterationContextId = null;
                        _state.Status = PlaybackStatus.Error;
                        StateChanged?.Invoke(_state);
                        return new StepResult 
                        { 
                            Success = false, 
                            Error = $"ForEach failed at iteration {i + 1}: {lastError}",
                            StepId = forEachStep.Id,
                            StepIndex = _state.CurrentStepIndex
                        };
                    }
                }
            }
        }
        
        // Pop iteration context
        _iterationStack.Pop();
        
        // Clear iteration state
        _state.CurrentIterationIndex = null;
        _state.TotalIterations = null;
        _state.IterationContextId = null;
        
        // All iterations complete
        var finalResult = new StepResult 
        { 
            Success = allSuccess,
            Error = allSuccess ? null : lastError,
            StepId = forEachStep.Id,
            StepIndex = _state.CurrentStepIndex
        };
        // Reaching this point with allSuccess false means the ForEach is optional, since a
        // required failure returned above. That is why playback advances regardless of the
        // aggregate outcome.
        _state.StepResults.Add(finalResult);
        AdvanceToNextStep(sequence);

        StateChanged?.Invoke(_state);
        return finalResult;
    }

    /// <summary>
    /// Executes a child step with iteration context awareness.
    /// Substitutes ${item} placeholders with the current element's XPath.
    /// </summary>
    private async Task<StepResult> ExecuteChildStepAsync(ActionStep step, IterationContext context)
    {
        // Remember the original values; they are restored after execution
        var originalSelector = step.Selector;
        // The step object belongs to the sequence and is changed in place, so both fields are
        // saved for the finally block below.
        var originalValue = step.Value;
        
        // Substitute variables in selector and value
        if (!string.IsNullOrEmpty(step.Selector))
        {
            // Substitution goes through the shared iteration stack, which holds the caller's
            // context on top while this method runs.
            step.Selector = _iterationStack.SubstituteVariables(step.Selector);
        }
        if (!string.IsNullOrEmpty(step.Value))
        {
            step.Value = _iterationStack.SubstituteVariables(step.Value);
        }
        
        // The step is serialized after substitution and encoded twice, the same way as on the
        // top-level path, so executeStep receives the substituted JSON as a string.
        var stepJson = JsonConvert.SerializeObject(JsonConvert.SerializeObject(step));
        var script = $@"
if (!window.__actionPlayer || !window.__actionPlayer.executeStep) {{
    return {{ success: false, error: 'actionPlayer not available' }};
}}
const result = await window.__actionPlayer.executeStep({stepJson});
return result || {{ success: false, error: 'No result' }};";
        
        string? resultJson;
        try
        {
            // The restore runs even if the script call throws. Without it, the next element would
            // see a selector already filled with the previous element's XPath instead of the
            // placeholder.
            resultJson = await _scriptExecutor.ExecuteAsyncScriptAsync(script, step.TimeoutMs > 0 ? step.TimeoutMs + 5000 : 30000);
        }
        finally
        {
            // Restore original step values
            step.Selector = originalSelector;
            step.Value = originalValue;
        }
        // A null script result is handled like an empty object, so TreatEmptyAsSuccess can still
        // apply.
        if (resultJson == null)
        {
            resultJson = "{}";
        }
        
        StepResult result;
        try
        {
            result = JsonConvert.DeserializeObject<StepResult>(resultJson) ?? new StepResult { Success = false, Error = "No result returned. Raw: " + resultJson };
            
            // Unlike the top-level path, a failure without an error message is not given the raw
            // JSON here.
            if (resultJson == "{}" && step.Type.TreatEmptyAsSuccess())
            {
                result = new StepResult { Success = true };
            }
        }
        catch (Exception ex)
        {
            result = new StepResult { Success = false, Error = $"Failed to parse result: {ex.Message}. Raw: {resultJson}" };
        }
        
        // Only StepId is set. Child steps have no position of their own in the main sequence, so
        // StepIndex keeps its default.
        result.StepId = step.Id;
        return result;
    }
    
    /// <summary>
    /// Executes a RunScript step that runs custom script code.
    /// </summary>
    private async Task<StepResult> ExecuteRunScriptStepAsync(ActionStep step)
    {
        // Logged before the sequence check, so the message appears even if RequireSequence then
        // throws.
        Log("INFO", $"RunScript: Executing {step.ScriptLanguage} script...");
        var sequence = RequireSequence();
        
        // An empty or null script counts as success and advances, with a warning logged.
        if (string.IsNullOrEmpty(step.Script))
        {
            Log("WARN", "RunScript: Empty script, skipping");
            var result = new StepResult { Success = true, StepId = step.Id, StepIndex = _state.CurrentStepIndex };
            _state.StepResults.Add(result);
            AdvanceToNextStep(sequence);
            StateChanged?.Invoke(_state);
            return result;
        }
        
        // The log preview keeps the first 100 characters plus "..." and removes line breaks, so
        // the script shows on a single console line.
        var scriptPreview = step.Script.Length > 100 ? step.Script.Substring(0, 100) + "..." : step.Script;
        Log("DEBUG", $"Script: {scriptPreview.Replace("\n", " ").Replace("\r", "")}");
        
        // A non-positive PromiseTimeoutMinutes becomes 365 days, so the script can wait far longer
        // than the default of 1440 minutes.
        var promiseTimeout = PromiseTimeoutMinutes > 0
            ? TimeSpan.FromMinutes(PromiseTimeoutMinutes)
            : TimeSpan.FromDays(365);

        // The request carries the current iteration context (null outside a ForEach), the
        // debugging flag as it is at call time, the shared services, this instance as the
        // controller, and the callbacks the runtime uses to attach and detach its debugger.
        var runtimeResult = await _scriptRuntime.ExecuteAsync(new ActionScriptExecutionRequest
        {
            Step = step,
            PromiseTimeout = promiseTimeout,
            IterationContext = _iterationStack.Current,
            ScriptDebuggingEnabled = _isScriptDebuggingEnabled,
            BrowserAutomation = BrowserAutomation,
            SequenceRepository = SequenceRepository,
            Playback = this,
            Llm = Llm,
            DebuggerAttached = AttachDebugger,
            DebuggerDetached = DetachDebugger
        });

        if (runtimeResult.Success)
        {
            Log("INFO", "RunScript: Completed successfully");
        }
        else
        {
            Log("ERROR", $"RunScript: Failed - {runtimeResult.Error}");
        }
        
        var stepResult = new StepResult 
        { 
            Success = runtimeResult.Success, 
            Error = runtimeResult.Error,
            StepId = step.Id, 
            StepIndex = _state.CurrentStepIndex
        };
        _state.StepResults.Add(stepResult);
        
        // The outcome rules match the JavaScript path: success or optional failure advances, and a
        // required failure sets Error.
        if (stepResult.Success)
        {
            AdvanceToNextStep(sequence);
        }
        else if (!step.Optional)
        {
            _state.Status = PlaybackStatus.Error;
        }
        else
        {
            AdvanceToNextStep(sequence);
        }
        
        StateChanged?.Invoke(_state);
        return stepResult;
    }
    
    
    /// <summary>
    /// Executes a RunSequence step that runs another sequence by ID or URL pattern matching.
    /// Looks up the sequence from the sequence repository and executes all its steps.
    /// </summary>
    private async Task<StepResult> ExecuteRunSequenceStepAsync(ActionStep step)
    {
        // An explicit SequenceId takes precedence over MatchByUrl. Each resolution failure goes
        // through CreateRunSequenceResult, which records the result and applies the usual
        // advance-or-Error rule.
        var playbackSequence = RequireSequence();
        ActionSequence? sequence = null;
        
        if (!string.IsNullOrEmpty(step.SequenceId))
        {
            // Direct ID lookup
            if (SequenceRepository == null)
            {
                return CreateRunSequenceResult(step, false, "SequenceRepository not available - cannot resolve sequence by ID");
            }
            
            // A missing repository or an unknown id always fails, even when the step is optional,
            // so the error-or-advance choice then depends only on Optional.
            sequence = SequenceRepository.GetById(step.SequenceId);
            
            if (sequence == null)
            {
                return CreateRunSequenceResult(step, false, $"Sequence not found: {step.SequenceId}");
            }
        }
        else if (step.MatchByUrl)
        {
            // URL pattern matching
            if (SequenceRepository == null)
            {
                return CreateRunSequenceResult(step, false, "SequenceRepository not available - cannot match by URL");
            }
            
            var currentUrl = _scriptExecutor.GetCurrentUrl();
            if (string.IsNullOrEmpty(currentUrl))
            {
                return CreateRunSequenceResult(step, false, "Cannot determine current URL for pattern matching");
            }
            
            // Matches the current page URL, optionally limited to one sequence type. When nothing
            // matches, an optional step records success with no error and advances.
            sequence = SequenceRepository.FindByUrlMatch(currentUrl, step.SequenceTypeFilter);
            
            if (sequence == null)
            {
                // Adds the type filter to the message only when one was set, for example " (type:
                // X)".
                var filterInfo = step.SequenceTypeFilter.HasValue ? $" (type: {step.SequenceTypeFilter})" : "";
                return CreateRunSequenceResult(step, step.Optional, 
                    step.Optional ? null : $"No sequence found matching URL: {currentUrl}{filterInfo}");
            }
        }
        else
        {
            return CreateRunSequenceResult(step, false, "RunSequence step requires either SequenceId or MatchByUrl=true");
        }
        
        // Mark the sequence as used
        SequenceRepository?.MarkUsed(sequence.Id);
        
        // Execute all steps in the target sequence
        var allSuccess = true;
        string? lastError = null;
        // Extracted text is collected only from successful sub-steps, then joined with "\n---\n"
        // into one ExtractedContent value.
        var extractedContent = new List<object>();
        
        // Runs the target's steps in order through helpers that leave the main playback state
        // alone. There is no highlight, and Click, EnterText and PressKey go through
        // ExecuteSubStepAsync in the page, not the automation service.
        foreach (var subStep in sequence.Steps)
        {
            StepResult subResult;
            
            // Handle special step types
            if (subStep.Type == ActionStepType.ForEach)
            {
                subResult = await ExecuteSubSequenceForEachAsync(subStep);
            }
            else if (subStep.Type == ActionStepType.RunScript)
            {
                subResult = await ExecuteSubSequenceRunScriptAsync(subStep);
            }
            else if (subStep.Type == ActionStepType.RunSequence)
            {
                // Allow nested RunSequence
                var savedIndex = _state.CurrentStepIndex;
                var savedStatus = _state.Status;
                var savedResultCount = _state.StepResults.Count;
                // A nested RunSequence reuses the top-level handler, which records a result and
                // changes index and status. The saved index, status and result count are restored
                // afterwards, so only its return value affects the outer run. For example, with 4
                // results before the call and 5 after, one is removed.
                subResult = await ExecuteRunSequenceStepAsync(subStep);
                _state.CurrentStepIndex = savedIndex;
                _state.Status = savedStatus;
                _state.StepResults.RemoveRange(savedResultCount, _state.StepResults.Count - savedResultCount);
            }
            else
            {
                subResult = await ExecuteSubStepAsync(subStep);
            }
            
            // Collect extracted content from sub-steps
            if (subResult.Success && !string.IsNullOrEmpty(subResult.ExtractedContent))
            {
                extractedContent.Add(subResult.ExtractedContent);
            }
            
            // A required sub-step failure stops the loop unless this RunSequence step is optional.
            // In that case the remaining steps still run and the final result is a failure that
            // still advances playback.
            if (!subResult.Success && !subStep.Optional)
            {
                allSuccess = false;
                lastError = subResult.Error;
                if (!step.Optional)
                {
                    break;
                }
            }
        }
        
        var finalResult = new StepResult 
        { 
            Success = allSuccess,
            Error = allSuccess ? null : lastError,
            StepId = step.Id, 
            StepIndex = _state.CurrentStepIndex,
            ExtractedContent = extractedContent.Count > 0 ? string.Join("\n---\n", extractedContent) : null
        };
        _state.StepResults.Add(finalResult);
        
        if (finalResult.Success)
        {
            AdvanceToNextStep(playbackSequence);
        }
        else if (!step.Optional)
        {
            _state.Status = PlaybackStatus.Error;
        }
        else
        {
            AdvanceToNextStep(playbackSequence);
        }
        
        StateChanged?.Invoke(_state);
        return finalResult;
    }
    
    /// <summary>
    /// Records a result for the lookup outcomes and applies the same rule as the other handlers:
    /// success or optional failure advances, and a required failure sets Error.
    /// </summary>
    private StepResult CreateRunSequenceResult(ActionStep step, bool success, string? error)
    {
        var sequence = RequireSequence();
        var result = new StepResult 
        { 
            Success = success, 
            Error = error, 
            StepId = step.Id, 
            StepIndex = _state.CurrentStepIndex 
        };
        _state.StepResults.Add(result);
        
        if (success)
        {
            AdvanceToNextStep(sequence);
        }
        else if (!step.Optional)
        {
            _state.Status = PlaybackStatus.Error;
        }
        else
        {
            AdvanceToNextStep(sequence);
        }
        
        StateChanged?.Invoke(_state);
        return result;
    }

    /// <summary>
    /// Executes a step within a sub-sequence (no highlight, no extra state updates).
    /// </summary>
    private async Task<StepResult> ExecuteSubStepAsync(ActionStep step)
    {
        // Runs a step in the page without a highlight, without checking for or re-injecting the
        // player module, and without touching playback state. The caller gets a result with only
        // StepId set.
        var stepJson = JsonConvert.SerializeObject(JsonConvert.SerializeObject(step));
        var script = $@"
if (!window.__actionPlayer || !window.__actionPlayer.executeStep) {{
    return {{ success: false, error: 'actionPlayer not available' }};
}}
const result = await window.__actionPlayer.executeStep({stepJson});
return result || {{ success: false, error: 'No result' }};";
        
        // Uses the same timeout rule as the top level: TimeoutMs plus 5000 ms, or 30000 ms when
        // TimeoutMs is not positive.
        var resultJson = await _scriptExecutor.ExecuteAsyncScriptAsync(script, step.TimeoutMs > 0 ? step.TimeoutMs + 5000 : 30000) ?? "{}";
        
        StepResult result;
        try
        {
            result = JsonConvert.DeserializeObject<StepResult>(resultJson) ?? new StepResult { Success = false, Error = "No result returned. Raw: " + resultJson };
            
            if (resultJson == "{}" && step.Type.TreatEmptyAsSuccess())
            {
                result = new StepResult { Success = true };
            }
        }
        catch (Exception ex)
        {
            result = new StepResult { Success = false, Error = $"Failed to parse result: {ex.Message}. Raw: {resultJson}" };
        }
        
        result.StepId = step.Id;
        return result;
    }
    
    /// <summary>
    /// Executes a ForEach step within a sub-sequence.
    /// </summary>
    private async Task<StepResult> ExecuteSubSequenceForEachAsync(ActionStep forEachStep)
    {
        // A missing selector or an empty child list counts as success here, whereas the top-level
        // ForEach fails on a missing selector.
        if (string.IsNullOrEmpty(forEachStep.Selector) || forEachStep.ChildSteps == null || forEachStep.ChildSteps.Count == 0)
        {
            return new StepResult { Success = true, StepId = forEachStep.Id };
        }
        
        var selectorType = forEachStep.SelectorType ?? "css";
        var selectorJson = JsonConvert.SerializeObject(forEachStep.Selector);
        var selectorTypeJson = JsonConvert.SerializeObject(selectorType);
        var getElementsScript = $"window.__actionPlayer.getElementXPaths({selectorJson}, {selectorTypeJson})";
        var elementsJson = await _scriptExecutor.ExecuteScriptAsync(getElementsScript);

        List<string> elementXPaths;
        try
        {
            var innerJson = JsonConvert.DeserializeObject<string>(elementsJson) ?? "[]";
            elementXPaths = JsonConvert.DeserializeObject<List<string>>(innerJson) ?? new List<string>();
        }
        catch
        {
            elementXPaths = new List<string>();
        }
        
        if (elementXPaths.Count == 0)
        {
            return new StepResult { 
                Success = forEachStep.Optional,
                Error = forEachStep.Optional ? null : "No elements found",
                StepId = forEachStep.Id
            };
        }
        
        var maxItems = forEachStep.MaxIterations > 0 ? forEachStep.MaxIterations : 100;
        if (elementXPaths.Count > maxItems)
        {
            elementXPaths = elementXPaths.Take(maxItems).ToList();
        }
        
        // This context has no ParentContextId, and the playback state's iteration fields are not
        // updated, so observers see no per-element progress for sub-sequences.
        var context = new IterationContext
        {
            TotalCount = elementXPaths.Count,
            ElementSelector = forEachStep.Selector ?? "",
            SelectorType = selectorType,
            VariableName = forEachStep.IterationVariableName ?? "item",
            ElementXPaths = elementXPaths
        };
        
        _iterationStack.Push(context);
        
        var allSuccess = true;
        string? lastError = null;
        
        for (var i = 0; i < elementXPaths.Count; i++)
        {
            context.CurrentIndex = i;
            context.CurrentElementXPath = elementXPaths[i];
            
            foreach (var childStep in forEachStep.ChildSteps)
            {
                StepResult childResult;
                try
                {
                    childResult = await ExecuteChildStepAsync(childStep, context);
                }
                catch
                {
                    _iterationStack.Pop();
                    throw;
                }
                
                // A failing required child ends the current element's remaining children. The
                // check after the child loop then stops all iteration unless the ForEach is
                // optional, in which case the next element proceeds.
                if (!childResult.Success && !childStep.Optional)
                {
                    allSuccess = false;
                    lastError = childResult.Error;
                    break;
                }
            }
            
            if (!allSuccess && !forEachStep.Optional)
            {
                break;
            }
        }
        
        // On normal exit the context is always popped, so nested use leaves the stack as it found
        // it.
        _iterationStack.Pop();
        
        return new StepResult 
        { 
            Success = allSuccess,
            Error = allSuccess ? null : lastError,
            StepId = forEachStep.Id
        };
    }
    
    /// <summary>
    /// Executes a RunScript step within a sub-sequence.
    /// </summary>
    private async Task<StepResult> ExecuteSubSequenceRunScriptAsync(ActionStep step)
    {
        // An empty script counts as success. Nothing is logged and no state changes, unlike the
        // top-level RunScript handler.
        if (string.IsNullOrEmpty(step.Script))
        {
            return new StepResult { Success = true, StepId = step.Id };
        }
        
        // Same timeout rule as the top level: a non-positive PromiseTimeoutMinutes becomes 365
        // days.
        var promiseTimeout = PromiseTimeoutMinutes > 0 ? TimeSpan.FromMinutes(PromiseTimeoutMinutes) : TimeSpan.FromDays(365);
        
        var runtimeResult = await _scriptRuntime.ExecuteAsync(new ActionScriptExecutionRequest
        {
            Step = step,
            PromiseTimeout = promiseTimeout,
            IterationContext = _iterationStack.Current,
            ScriptDebuggingEnabled = _isScriptDebuggingEnabled,
            BrowserAutomation = BrowserAutomation,
            SequenceRepository = SequenceRepository,
            Playback = this,
            Llm = Llm,
            DebuggerAttached = AttachDebugger,
            DebuggerDetached = DetachDebugger
        });

        return new StepResult 
        { 
            Success = runtimeResult.Success, 
            Error = runtimeResult.Error,
            StepId = step.Id
        };
    }

    /// <summary>
    /// Handles messages posted from the page. Only "waitProgress" messages are turned into
    /// WaitProgressChanged events, and malformed JSON or other types are silently dropped.
    /// </summary>
    public void HandleWebMessage(string messageJson)
    {
        try
        {
            var message = JsonConvert.DeserializeObject<PlayerMessage>(messageJson);
            if (message?.Type == "waitProgress")
            {
                var progress = new WaitProgress
                {
                    StepId = message.StepId,
                    Condition = message.Condition,
                    ElapsedMs = message.Elapsed,
                    TimeoutMs = message.Timeout,
                    ConditionMet = message.Found
                };
                WaitProgressChanged?.Invoke(progress);
            }
        }
        catch
        {
            // Ignore parse errors
        }
    }
    
    /// <summary>
    /// Shape of messages posted by the page player, with camelCase JSON names. Missing string
    /// fields default to empty strings, and missing numbers and flags to zero and false.
    /// </summary>
    private class PlayerMessage
    {
        [JsonProperty("type")] public string Type { get; set; } = "";
        [JsonProperty("stepId")] public string StepId { get; set; } = "";
        [JsonProperty("condition")] public string Condition { get; set; } = "";
        [JsonProperty("elapsed")] public int Elapsed { get; set; }
        [JsonProperty("timeout")] public int Timeout { get; set; }
        [JsonProperty("found")] public bool Found { get; set; }
    }
    
    /// <summary>
    /// Every console line goes through ConsoleMessage, so nothing is logged when no one has
    /// subscribed.
    /// </summary>
    private void Log(string level, string message)
    {
        ConsoleMessage?.Invoke(level, message);
    }
    
    /// <summary>
    /// Checks if a step type is an input/interaction step that is executed via CDP.
    /// </summary>
    private static bool IsInputStep(ActionStepType type)
    {
        // Exactly these three step types are routed to the browser automation service by
        // ExecuteNextStepAsync.
        return type switch
        {
            ActionStepType.Click => true,
            ActionStepType.EnterText => true,
            ActionStepType.PressKey => true,
            _ => false
        };
    }

    /// <summary>
    /// Executes an input step via Chrome DevTools Protocol (CDP).
    /// This method requires CDP execution and reports any failure as a failed step result;
    /// there is no fallback to JavaScript execution.
    /// </summary>
    private async Task<StepResult> ExecuteInputStepViaCdpAsync(ActionStep step)
    {
        // A missing automation service throws before the try block, so it propagates instead of
        // becoming a failed result. Inside the try, an unsuccessful result is turned into an
        // exception so one catch handles both cases.
        var sequence = RequireSequence();
        if (BrowserAutomation == null)
        {
            throw new InvalidOperationException("Browser automation service is required for input steps. CDP must be available.");
        }

        try
        {
            Log("INFO", $"CDP: Executing {step.Type} on {step.Selector ?? "(no selector)"}");
            // The highlight reads the current step from state and swallows its own errors, so it
            // cannot block the input step.
            await HighlightCurrentStepAsync();
            var cdpResult = await BrowserAutomation.ExecuteCdpStepAsync(step);
            if (!cdpResult.Success)
            {
                throw new InvalidOperationException(cdpResult.Error ?? "CDP input step failed.");
            }

            await ClearHighlightAsync();
            var result = new StepResult { Success = true, StepId = step.Id, StepIndex = _state.CurrentStepIndex };
            _state.StepResults.Add(result);
            AdvanceToNextStep(sequence);
            StateChanged?.Invoke(_state);
            return result;
        }
        catch (Exception ex)
        {
            // An optional failure sets Paused without advancing, so the step stays current until
            // it is retried or skipped. A required failure sets Error. LastError is set only on
            // this path.
            var result = new StepResult { Success = false, Error = ex.Message, StepId = step.Id, StepIndex = _state.CurrentStepIndex };
            _state.StepResults.Add(result);
            _state.Status = step.Optional ? PlaybackStatus.Paused : PlaybackStatus.Error;
            _state.LastError = ex.Message;
            StateChanged?.Invoke(_state);
            return result;
        }
    }

    /// <summary>
    /// Executes a step via JavaScript (executeStep method).
    /// </summary>
    private async Task<StepResult> ExecuteStepViaJavaScriptAsync(ActionStep step)
    {
        // Returns the page's result stamped with the current index, without changing state or
        // setting StepId.
        var stepJson = JsonConvert.SerializeObject(JsonConvert.SerializeObject(step));
        var script = $@"
if (!window.__actionPlayer || !window.__actionPlayer.executeStep) {{
    return {{ success: false, error: 'actionPlayer not available' }};
}}
const result = await window.__actionPlayer.executeStep({stepJson});
return result || {{ success: false, error: 'No result' }};";

        var resultJson = await _scriptExecutor.ExecuteAsyncScriptAsync(script, step.TimeoutMs > 0 ? step.TimeoutMs + 5000 : 30000) ?? "{}";
        var result = JsonConvert.DeserializeObject<StepResult>(resultJson) ?? new StepResult { Success = false, Error = "No result returned" };
        result.StepIndex = _state.CurrentStepIndex;
        return result;
    }

    /// <summary>
    /// Highlights the current step's target element in the browser.
    /// </summary>
    private async Task HighlightCurrentStepAsync()
    {
        // Highlights the step at CurrentStepIndex, not a step passed in, and does nothing when
        // there is none.
        var step = GetCurrentStep();
        if (step == null) return;
        
        try
        {
            // Re-injects the player module when pulseHighlight is missing. Any failure here,
            // including the injection, is ignored.
            var checkScript = @"typeof window.__actionPlayer !== 'undefined' && typeof window.__actionPlayer.pulseHighlight === 'function'";
            var playerCheck = await _scriptExecutor.ExecuteScriptAsync(checkScript);
            if (playerCheck != "true")
            {
                await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.actionPlayer.js");
            }

            // A null selector or selector type serializes to the JavaScript literal null.
            var selectorJson = JsonConvert.SerializeObject(step.Selector);
            var typeJson = JsonConvert.SerializeObject(step.SelectorType);
            var script = $"window.__actionPlayer.pulseHighlight({selectorJson}, {typeJson})";
            await _scriptExecutor.ExecuteScriptAsync(script);
        }
        catch (Exception)
        {
            // Ignore highlight failures
        }
    }
    
    /// <summary>
    /// Clears the highlight from elements.
    /// </summary>
    private async Task ClearHighlightAsync()
    {
        // There is no availability check or error handling here, so a failing script surfaces to
        // the caller.
        await _scriptExecutor.ExecuteScriptAsync("window.__actionPlayer.clearHighlight()");
    }

    #region Script Debugging
    
    /// <summary>
    /// Read into each RunScript request and copied to the debugger's IsEnabled on attach. Changing
    /// it does not update a debugger that is already attached.
    /// </summary>
    private bool _isScriptDebuggingEnabled;
    /// <summary>
    /// Holds at most one debugger, the one from the most recent attach. All the Script* controls
    /// are no-ops while it is null.
    /// </summary>
    private IScriptDebugger? _currentDebugger;
    
    /// <summary>
    /// Enables or disables step-through debugging for RunScript steps.
    /// When enabled, RunScript will pause at breakpoints and statements.
    /// </summary>
    public bool IsScriptDebuggingEnabled
    {
        get => _isScriptDebuggingEnabled;
        set => _isScriptDebuggingEnabled = value;
    }
    
    /// <summary>
    /// True if a script is currently paused at a breakpoint.
    /// </summary>
    public bool IsScriptPaused => _currentDebugger?.IsPaused ?? false;
    
    /// <summary>
    /// Continue execution until next breakpoint or completion.
    /// </summary>
    public void ScriptContinue() => _currentDebugger?.Continue();
    
    /// <summary>
    /// Execute one statement, stepping into function calls.
    /// </summary>
    public void ScriptStepInto() => _currentDebugger?.StepInto();
    
    /// <summary>
    /// Execute one statement, stepping over function calls.
    /// </summary>
    public void ScriptStepOver() => _currentDebugger?.StepOver();
    
    /// <summary>
    /// Continue until the current function returns.
    /// </summary>
    public void ScriptStepOut() => _currentDebugger?.StepOut();
    
    /// <summary>
    /// Stop script execution entirely.
    /// </summary>
    public void ScriptStop() => _currentDebugger?.Stop();
    
    /// <summary>
    /// Called when a debugger is created for a script.
    /// Sets up event forwarding.
    /// </summary>
    private void AttachDebugger(IScriptDebugger debugger)
    {
        // Copies the debugging flag, subscribes to pause and resume, and then announces the
        // debugger, so listeners can control it as soon as they hear of it.
        _currentDebugger = debugger;
        if (_currentDebugger != null)
        {
            _currentDebugger.IsEnabled = _isScriptDebuggingEnabled;
            _currentDebugger.Paused += OnDebuggerPaused;
            _currentDebugger.Resumed += OnDebuggerResumed;
            DebuggerAttached?.Invoke(_currentDebugger);
        }
    }
    
    /// <summary>
    /// Called when a script completes or errors. Clears the debugger state.
    /// </summary>
    private void DetachDebugger()
    {
        // Unsubscribes before clearing, so later events from that debugger no longer reach this
        // class, and IsScriptPaused reports false afterwards.
        if (_currentDebugger != null)
        {
            _currentDebugger.Paused -= OnDebuggerPaused;
            _currentDebugger.Resumed -= OnDebuggerResumed;
            _currentDebugger = null;
        }
    }
    
    private void OnDebuggerPaused(ScriptPauseInfo info)
    {
        // Logs the paused line and reason before forwarding, so the console shows where the script
        // stopped.
        Log("DEBUG", $"Script paused at line {info.Location.Line}: {info.Reason}");
        ScriptPaused?.Invoke(info);
    }
    
    private void OnDebuggerResumed()
    {
        // Logs the resume before forwarding, so the console and ScriptResumed listeners see it in
        // the same order.
        Log("DEBUG", "Script resumed");
        ScriptResumed?.Invoke();
    }
    
    #endregion
}

/*
 * Captures user actions on the page as ActionSteps by injecting recorder scripts through the
 * script executor and collecting what they report. StartRecordingAsync clears the step list, loads
 * the utility and recorder scripts, then calls start. While recording, HandleWebMessage appends
 * each reported action and raises StepRecorded. StopRecordingAsync calls stop and, if the script
 * returns a JSON array, replaces the live list with steps built from that array.
 */
using Talletix.Automation;
using Newtonsoft.Json;

namespace Talletix.Actions;

/// <summary>
/// Manages DOM-based action recording. Injects a JavaScript recorder into the
/// page that captures clicks, typing, and selects as ActionSteps.
/// </summary>
public class ActionRecordingManager : IActionRecorder
{
    private readonly IAutomationScriptExecutor _scriptExecutor;
    private bool _isRecording;
    /// <summary>
    /// HandleWebMessage appends to this list and StopRecordingAsync may replace it.
    /// StartRecordingAsync clears whichever list object is current at that moment.
    /// </summary>
    private List<ActionStep> _recordedSteps = [];

    public bool IsRecording => _isRecording;
    public event Action<ActionStep>? StepRecorded;
    public event Action<bool>? RecordingStateChanged;
    public IReadOnlyList<ActionStep> RecordedSteps => _recordedSteps;

    public ActionRecordingManager(IAutomationScriptExecutor scriptExecutor)
    {
        _scriptExecutor = scriptExecutor;
    }

    public async Task StartRecordingAsync()
    {
        // A second start while already recording does nothing, so the steps collected so far are
        // not cleared.
        if (_isRecording)
            return;

        _recordedSteps.Clear();

        // Inject the DOM utilities and action recorder scripts
        await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.domUtils.js");
        // The utility script is injected before the recorder script, and start is called only
        // after both have run.
        await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.actionRecorder.js");

        // Start recording
        await _scriptExecutor.ExecuteScriptAsync("window.__actionRecorder.start()");

        // The flag is set only after all three script calls complete, so if one of them throws,
        // recording stays off.
        _isRecording = true;
        RecordingStateChanged?.Invoke(true);
    }

    public async Task<List<ActionStep>> StopRecordingAsync()
    {
        // When not recording, the current list is returned without calling into the page.
        if (!_isRecording)
            return _recordedSteps;

        var result = await _scriptExecutor.ExecuteScriptAsync("window.__actionRecorder.stop()");
        // The flag is cleared whatever the script returns, so HandleWebMessage drops any messages
        // that arrive late.
        _isRecording = false;
        RecordingStateChanged?.Invoke(false);

        // Parse the recorded actions
        if (!string.IsNullOrEmpty(result))
        {
            try
            {
                var actions = JsonConvert.DeserializeObject<List<RecordedAction>>(result);
                if (actions is not null)
                {
                    // Orders are rebuilt from array position, so three actions get orders 0, 1 and
                    // 2, replacing the orders assigned during live recording.
                    _recordedSteps = actions.Select((a, i) => a.ToActionStep(i)).ToList();
                }
            }
            catch { /* Parsing failed, keep existing steps */ }
        }

        return _recordedSteps;
    }

    /// <summary>
    /// Called when a recorded action message is received from WebView2 JS.
    /// </summary>
    public void HandleWebMessage(string messageJson)
    {
        // Messages that arrive outside a recording session are dropped.
        if (!_isRecording) return;

        try
        {
            var message = JsonConvert.DeserializeObject<RecorderMessage>(messageJson);
            if (message?.Type == "actionRecorded" && message.Action is not null)
            {
                // The order is the list length before the add, so the first live step gets 0 and
                // the second gets 1.
                var step = message.Action.ToActionStep(_recordedSteps.Count);
                _recordedSteps.Add(step);
                StepRecorded?.Invoke(step);
            }
        }
        catch (Exception)
        {
            // Ignore parsing errors for non-recorder messages
        }
    }

    private class RecorderMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "";

        [JsonProperty("action")]
        public RecordedAction? Action { get; set; }
    }

    private class RecordedAction
    {
        [JsonProperty("type")]
        public string Type { get; set; } = "";

        [JsonProperty("selector")]
        public string? Selector { get; set; }

        [JsonProperty("selectorType")]
        public string SelectorType { get; set; } = "css";

        [JsonProperty("value")]
        public string? Value { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        public ActionStep ToActionStep(int order)
        {
            // Any type string not listed here, including an empty one, falls back to Click.
            var stepType = Type switch
            {
                "Click" => ActionStepType.Click,
                "EnterText" => ActionStepType.EnterText,
                "ExtractContent" => ActionStepType.ExtractContent,
                "ScrollTo" => ActionStepType.ScrollTo,
                _ => ActionStepType.Click
            };

            // A missing selectorType key keeps the "css" default. Only an explicit JSON null
            // reaches the "xpath" fallback.
            return new ActionStep
            {
                Id = Guid.NewGuid().ToString(),
                Type = stepType,
                Selector = Selector,
                SelectorType = SelectorType ?? "xpath",
                Value = Value,
                Description = Description,
                Order = order
            };
        }
    }
}

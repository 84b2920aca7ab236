using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talletix.Actions;

/// <summary>
/// Type of action step in a sequence.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ActionStepType
{
    /// <summary>
    /// Click an element.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        TreatEmptyAsSuccess = true,
        Category = "Action",
        Description = "Click an element"
    )]
    Click,

    /// <summary>
    /// Type text into an input field.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        TreatEmptyAsSuccess = true,
        Category = "Action",
        Description = "Enter text into an input field"
    )]
    EnterText,

    /// <summary>
    /// Press a keyboard key (Enter, Tab, Escape, etc.).
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = false,
        TreatEmptyAsSuccess = true,
        Category = "Action",
        Description = "Press a keyboard key (Enter, Tab, Escape, etc.)"
    )]
    PressKey,

    /// <summary>
    /// Extract content from an element.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        Category = "Action",
        Description = "Extract text content from an element"
    )]
    ExtractContent,

    /// <summary>
    /// Scroll to an element.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        TreatEmptyAsSuccess = true,
        Category = "Action",
        Description = "Scroll to bring an element into view"
    )]
    ScrollTo,

    /// <summary>
    /// Wait for an element to be visible.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait for element to be visible"
    )]
    WaitForVisible,

    /// <summary>
    /// Wait for an element to be clickable (visible and enabled).
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait for element to be visible and enabled"
    )]
    WaitForClickable,

    /// <summary>
    /// Wait for an element to contain specific text.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait for element to contain specific text"
    )]
    WaitForText,

    /// <summary>
    /// Wait for a certain number of elements matching a selector.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait until N elements match the selector"
    )]
    WaitForElementCount,

    /// <summary>
    /// Wait for network activity to settle (no requests for specified ms).
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = false,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait for network activity to settle"
    )]
    WaitForNetworkIdle,

    /// <summary>
    /// Wait for a fixed time.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = false,
        HasTimeout = true,
        Category = "Wait",
        Description = "Wait for a fixed duration"
    )]
    WaitForTime,

    /// <summary>
    /// Iterate over elements matching a selector, executing child steps for each.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = true,
        Category = "Control",
        Description = "Iterate over elements matching selector"
    )]
    ForEach,

    /// <summary>
    /// Execute an embedded Lua script.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = false,
        Category = "Control",
        Description = "Execute a Lua script"
    )]
    RunScript,

    /// <summary>
    /// Execute another sequence by ID or by URL pattern match.
    /// </summary>
    [StepTypeMetadata(
        RequiresSelector = false,
        Category = "Control",
        Description = "Execute another sequence (by ID or URL pattern match)"
    )]
    RunSequence
}

/// <summary>
/// Represents a single step in an action sequence.
/// </summary>
public class ActionStep
{
    /// <summary>
    /// Step IDs are what StepManager uses to find, move and remove steps, so duplicates make only
    /// the first reachable.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Type has no initializer, so a step built without one defaults to Click, the first enum
    /// member.
    /// </summary>
    [JsonProperty("type")]
    public ActionStepType Type { get; set; }

    /// <summary>
    /// CSS selector for the target element.
    /// </summary>
    [JsonProperty("selector")]
    public string? Selector { get; set; }

    /// <summary>
    /// Selector type: css, xpath, or text. Default is text-contains.
    /// </summary>
    [JsonProperty("selectorType")]
    public string? SelectorType { get; set; } = "text-contains";

    /// <summary>
    /// Value for actions like EnterText.
    /// </summary>
    [JsonProperty("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Key name for PressKey action (Enter, Tab, Escape, etc.).
    /// </summary>
    [JsonProperty("key")]
    public string? Key { get; set; }

    /// <summary>
    /// Optional description of the step.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Timeout in milliseconds for wait operations.
    /// </summary>
    [JsonProperty("timeoutMs")]
    public int TimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Polling interval in milliseconds for wait operations.
    /// </summary>
    [JsonProperty("pollingIntervalMs")]
    public int PollingIntervalMs { get; set; } = 100;

    /// <summary>
    /// Whether the step is optional (won't fail if element not found).
    /// </summary>
    [JsonProperty("optional")]
    public bool Optional { get; set; }

    /// <summary>
    /// Execution order.
    /// </summary>
    [JsonProperty("order")]
    public int Order { get; set; }

    /// <summary>
    /// For WaitForText action: expected text.
    /// </summary>
    [JsonProperty("expectedText")]
    public string? ExpectedText { get; set; }

    /// <summary>
    /// For WaitForElementCount action: expected element count.
    /// </summary>
    [JsonProperty("expectedCount")]
    public int ExpectedCount { get; set; }

    /// <summary>
    /// For WaitForNetworkIdle: how long network must be idle.
    /// </summary>
    [JsonProperty("networkIdleMs")]
    public int NetworkIdleMs { get; set; } = 500;

    // ===== ForEach specific properties =====

    /// <summary>
    /// Child steps to execute for each iteration (for ForEach type).
    /// </summary>
    [JsonProperty("childSteps")]
    public List<ActionStep> ChildSteps { get; set; } = new();

    /// <summary>
    /// Maximum iterations to prevent infinite loops.
    /// </summary>
    [JsonProperty("maxIterations")]
    public int MaxIterations { get; set; } = 100;

    /// <summary>
    /// Variable name for current element XPath during iteration.
    /// Access via {{varName}} in child steps.
    /// </summary>
    [JsonProperty("iterationVariableName")]
    public string? IterationVariableName { get; set; } = "item";

    // ===== URL matching flags =====

    /// <summary>
    /// Whether the sequence to run is matched by the current URL instead of by ID.
    /// </summary>
    [JsonProperty("matchByUrl")]
    public bool MatchByUrl { get; set; }

    /// <summary>
    /// Sequence type filter for URL matching (Workflow, Extraction, Utility).
    /// </summary>
    [JsonProperty("sequenceTypeFilter")]
    public SequenceType? SequenceTypeFilter { get; set; }

    // ===== Script execution properties =====

    /// <summary>
    /// Embedded Lua script (for RunScript action).
    /// </summary>
    [JsonProperty("script")]
    public string? Script { get; set; }

    /// <summary>
    /// Language for embedded script execution.
    /// </summary>
    [JsonProperty("scriptLanguage")]
    public ScriptLanguage ScriptLanguage { get; set; }

    // ===== Sequence execution properties =====

    /// <summary>
    /// Sequence ID to execute (for RunSequence action).
    /// </summary>
    [JsonProperty("sequenceId")]
    public string? SequenceId { get; set; }

    /// <summary>
    /// Browser tab ID to execute in (null = main tab).
    /// </summary>
    [JsonProperty("browserTabId")]
    public string? BrowserTabId { get; set; }

    // ===== Debugging properties =====

    /// <summary>
    /// Whether this step has a breakpoint set (runtime only, not serialized).
    /// </summary>
    [JsonIgnore]
    public bool IsBreakpoint { get; set; }
}

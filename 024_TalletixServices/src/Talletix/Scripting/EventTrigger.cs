using System.Text.Json.Serialization;

namespace Talletix.Scripting;

/// <summary>The contents of an events.json file.</summary>
public sealed class EventsConfig
{
    [JsonPropertyName("triggers")]
    public List<EventTrigger>? Triggers { get; set; }
}

/// <summary>
/// One events.json trigger: which event ("on-open-browser", "on-navigated", "url-match",
/// "external-queue", "dom-mutation", ...) starts which script.
/// </summary>
public sealed class EventTrigger
{
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    /// <summary>Script to run, relative to the folder holding the events.json file.</summary>
    [JsonPropertyName("script")]
    public string Script { get; set; } = "";

    /// <summary>url-match: glob over the whole URL.</summary>
    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    /// <summary>external-queue: script that polls the outside source.</summary>
    [JsonPropertyName("source")]
    public string? Source { get; set; }

    /// <summary>external-queue: poll interval in seconds.</summary>
    [JsonPropertyName("interval")]
    public int Interval { get; set; }

    /// <summary>dom-mutation: the watched element(s).</summary>
    [JsonPropertyName("selector")]
    public string? Selector { get; set; }

    [JsonPropertyName("selectors")]
    public List<string>? Selectors { get; set; }

    /// <summary>dom-mutation: watched attributes ("textContent" for text); all changes when empty.</summary>
    [JsonPropertyName("attributes")]
    public List<string>? Attributes { get; set; }

    /// <summary>dom-mutation: exhaust, buffer or sample.</summary>
    [JsonPropertyName("strategy")]
    public string? Strategy { get; set; }

    /// <summary>dom-mutation buffer/sample window in milliseconds.</summary>
    [JsonPropertyName("bufferWindow")]
    public int BufferWindow { get; set; }

    /// <summary>dom-mutation: quiet time per node before a change is posted, in milliseconds.</summary>
    [JsonPropertyName("debounce")]
    public int Debounce { get; set; }

    /// <summary>Folder of the events.json the trigger came from; set on load.</summary>
    [JsonIgnore]
    public string? BasePath { get; set; }
}

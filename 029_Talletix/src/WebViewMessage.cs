/*
 * Data shapes for JSON exchanged with a web view, mapped by Newtonsoft through the JsonProperty
 * names. These are a wide message class, event data for a picked element, and a script result
 * keyed by a correlation id. Keys absent from a message leave non-nullable strings empty and
 * nullable ones null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Fields from several groups share this one class, so a given message may fill only some of them,
/// and nothing here checks which.
/// </summary>
public class WebViewMessage
{
    [JsonProperty("type")]
    public string Type { get; set; } = "";
    
    [JsonProperty("xpaths")]
    public List<string> Xpaths { get; set; } = new List<string>();
    
    [JsonProperty("count")]
    public int Count { get; set; }
    
    [JsonProperty("hasParent")]
    public bool HasParent { get; set; }
    
    [JsonProperty("previewText")]
    public string PreviewText { get; set; } = "";
    
    [JsonProperty("level")]
    public string Level { get; set; } = "";
    
    /// <summary>
    /// The wire key is message, not the C# property name.
    /// </summary>
    [JsonProperty("message")]
    public string ConsoleMessage { get; set; } = "";
    
    [JsonProperty("xpath")]
    public string Xpath { get; set; } = "";
    
    [JsonProperty("cssSelector")]
    public string CssSelector { get; set; } = "";
    
    [JsonProperty("tagName")]
    public string TagName { get; set; } = "";
    
    [JsonProperty("id")]
    public string ElementId { get; set; } = "";
    
    [JsonProperty("classes")]
    public string Classes { get; set; } = "";
    
    [JsonProperty("text")]
    public string Text { get; set; } = "";
    
    /// <summary>
    /// These Dom-prefixed fields are nullable, so a missing key stays null instead of becoming
    /// empty, and callers can tell absent from blank.
    /// </summary>
    [JsonProperty("selector")]
    public string? DomSelector { get; set; }
    
    [JsonProperty("oldValue")]
    public string? DomOldValue { get; set; }
    
    [JsonProperty("newValue")]
    public string? DomNewValue { get; set; }
    
    [JsonProperty("attribute")]
    public string? DomAttribute { get; set; }
    
    [JsonProperty("mutationType")]
    public string? DomMutationType { get; set; }
    
    [JsonProperty("elementId")]
    public string? DomElementId { get; set; }
    
    [JsonProperty("elementClass")]
    public string? DomElementClass { get; set; }
    
    [JsonProperty("timestamp")]
    public string? DomTimestamp { get; set; }
}

public class PickerSelectionEventArgs : EventArgs
{
    public string Xpath { get; set; } = "";
    public string CssSelector { get; set; } = "";
    public string TagName { get; set; } = "";
    public string ElementId { get; set; } = "";
    public string Classes { get; set; } = "";
    public string Text { get; set; } = "";
    public bool HasParent { get; set; }
}

public class AsyncScriptResultMessage
{
    [JsonProperty("type")]
    public string Type { get; set; } = "";

    [JsonProperty("correlationId")]
    public string CorrelationId { get; set; } = "";

    [JsonProperty("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Declared as object, so Newtonsoft keeps nested JSON as a token object or primitive rather
    /// than a concrete type.
    /// </summary>
    [JsonProperty("result")]
    public object? Result { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }
}

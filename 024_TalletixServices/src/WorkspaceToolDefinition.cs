using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Services;

/// <summary>The contents of a tools.json file.</summary>
public sealed class WorkspaceToolsConfig
{
    [JsonPropertyName("tools")]
    public List<WorkspaceToolDefinition>? Tools { get; set; }
}

/// <summary>One tools.json entry: a script that AI clients can call as an MCP tool.</summary>
public sealed class WorkspaceToolDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Script to run, relative to the folder holding the tools.json file.</summary>
    [JsonPropertyName("script")]
    public string Script { get; set; } = "";

    /// <summary>JSON schema of the tool's arguments.</summary>
    [JsonPropertyName("inputSchema")]
    public JsonElement? InputSchema { get; set; }

    /// <summary>Folder of the tools.json the tool came from; set on load.</summary>
    [JsonIgnore]
    public string? BasePath { get; set; }
}

/*
 * Holds the node's runtime settings and loads and saves them as an indented JSON file in the app
 * data folder. Every load and save passes through Normalize. It fills missing sections, trims
 * text, repairs blank ids, out-of-range ports and buffer sizes, and stamps the current version. A
 * missing file is created from defaults on first load.
 */
using System.Text.Json;

namespace Talletix.Node;

public sealed class NodeRuntimeSettings
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    /// <summary>
    /// Each new instance gets a fresh id. A loaded file without a nodeId therefore keeps this
    /// generated one, which Load does not write back.
    /// </summary>
    public string NodeId { get; set; } = NewNodeId();

    public string NodeName { get; set; } = string.Empty;

    public string NodeRole { get; set; } = string.Empty;

    public NodeRemoteOpsSettings RemoteOps { get; set; } = new();

    public NodeWorkspaceSettings Workspace { get; set; } = new();

    public NodeStartupSettings Startup { get; set; } = new();

    public string ObserverUrl { get; set; } = string.Empty;

    public string WebViewUserDataDirectory { get; set; } = string.Empty;

    public bool KeepBrowserSurfacesVisibleDuringWorkers { get; set; } = true;

    public int ActivityLogBufferSize { get; set; } = 500;

    public static NodeRuntimeSettings CreateDefault()
    {
        return new NodeRuntimeSettings();
    }

    private static string NewNodeId()
    {
        return $"talletix-{Guid.NewGuid():N}";
    }
}

public sealed class NodeRemoteOpsSettings
{
    public bool Enabled { get; set; }

    public string BindAddress { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 9631;
}

public sealed class NodeStartupSettings
{
    public bool StartMinimized { get; set; }

    public bool ShowBrowserSurfacesOnStartup { get; set; } = true;

    public bool HideBrowserSurfacesAfterStartup { get; set; }

    public bool ShowStatusOnStartup { get; set; }
}

public sealed class JsonNodeRuntimeSettingsStore : INodeRuntimeSettingsStore
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public JsonNodeRuntimeSettingsStore(NodeRuntimePaths paths)
    {
        SettingsPath = Path.Combine(paths.AppDataPath, "node-settings.json");
    }

    public string SettingsPath { get; }

    public NodeRuntimeSettings Load()
    {
        if (!File.Exists(SettingsPath))
        {
            var defaults = Normalize(NodeRuntimeSettings.CreateDefault());
            // Writes the defaults at once so the generated NodeId is kept on disk for later loads.
            Save(defaults);
            return defaults;
        }

        // A file holding the JSON literal null deserializes to null, which Normalize replaces with
        // defaults.
        return Normalize(JsonSerializer.Deserialize<NodeRuntimeSettings>(File.ReadAllText(SettingsPath), JsonOptions));
    }

    public void Save(NodeRuntimeSettings settings)
    {
        var normalized = Normalize(settings);
        // Creates the folder only when the path has a directory part; CreateDirectory does nothing
        // if the folder already exists.
        var directory = Path.GetDirectoryName(SettingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Changes the given instance in place and returns it, so Save also normalizes the caller's own
    /// object.
    /// </summary>
    private static NodeRuntimeSettings Normalize(NodeRuntimeSettings? settings)
    {
        settings ??= NodeRuntimeSettings.CreateDefault();
        settings.Version = NodeRuntimeSettings.CurrentVersion;
        if (string.IsNullOrWhiteSpace(settings.NodeId))
        {
            // A blank id gets a fresh "talletix-" id followed by 32 hex digits.
            settings.NodeId = NodeRuntimeSettings.CreateDefault().NodeId;
        }

        settings.NodeName = TrimToEmpty(settings.NodeName);
        settings.NodeRole = TrimToEmpty(settings.NodeRole);
        settings.RemoteOps ??= new NodeRemoteOpsSettings();
        settings.RemoteOps.BindAddress = string.IsNullOrWhiteSpace(settings.RemoteOps.BindAddress)
            ? "127.0.0.1"
            : settings.RemoteOps.BindAddress.Trim();
        // A port of 0 or 70000 is reset to 9631, while 8080 is kept.
        if (settings.RemoteOps.Port is < 1 or > 65535)
        {
            settings.RemoteOps.Port = 9631;
        }

        settings.Workspace ??= new NodeWorkspaceSettings();
        settings.Workspace.Path = TrimToEmpty(settings.Workspace.Path);
        settings.Startup ??= new NodeStartupSettings();
        settings.ObserverUrl = TrimToEmpty(settings.ObserverUrl);
        settings.WebViewUserDataDirectory = TrimToEmpty(settings.WebViewUserDataDirectory);
        // A buffer size of 20 becomes 50, 20000 becomes 10000, and 500 stays.
        settings.ActivityLogBufferSize = Math.Clamp(settings.ActivityLogBufferSize, 50, 10000);
        return settings;
    }

    private static string TrimToEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}

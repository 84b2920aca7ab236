namespace Talletix.Node;

/// <summary>
/// The node's data folder, where node-settings.json, the settings database and the default
/// WebView2 profile live.
/// </summary>
public sealed class NodeRuntimePaths
{
    public NodeRuntimePaths(string appDataPath)
    {
        AppDataPath = Path.GetFullPath(appDataPath);
    }

    public string AppDataPath { get; }

    /// <summary>
    /// Used when neither launch arguments nor settings name a WebView2 profile folder.
    /// </summary>
    public string DefaultWebViewUserDataDirectory => Path.Combine(AppDataPath, "WebView2");
}

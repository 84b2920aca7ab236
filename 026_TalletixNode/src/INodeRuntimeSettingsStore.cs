/*
 * Contract for loading and saving node runtime settings at an exposed path.
 */
using Talletix.Services;

namespace Talletix.Node
{
    public interface INodeRuntimeSettingsStore
    {
        string SettingsPath { get; }
        NodeRuntimeSettings Load();
        void Save(NodeRuntimeSettings settings);
    }
}

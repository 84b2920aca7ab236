/*
 * Contract to query, toggle and describe the node's startup registration command.
 */
using Microsoft.Win32;

namespace Talletix.Node
{
    public interface INodeStartupRegistration
    {
        bool IsEnabled();
        void SetEnabled(bool enabled);
        string StartupCommand { get; }
    }
}

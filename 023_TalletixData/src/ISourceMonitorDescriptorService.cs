/*
 * Loads and reloads source monitor descriptors for the current workspace.
 */
namespace Talletix.Data
{
    public interface ISourceMonitorDescriptorService
    {
        SourceMonitorLoadResult LoadCurrentWorkspace();
        SourceMonitorLoadResult ReloadCurrentWorkspace();
    }
}

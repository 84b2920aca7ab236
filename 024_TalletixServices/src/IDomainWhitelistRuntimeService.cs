/*
 * Declares loading workspace domains from a root path, and unloading them.
 */
namespace Talletix.Services;

public interface IDomainWhitelistRuntimeService
{
    void LoadWorkspaceDomains(string workspaceRootPath);
    void UnloadWorkspaceDomains();
}

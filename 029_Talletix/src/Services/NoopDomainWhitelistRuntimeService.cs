namespace Talletix.Services;

/// <summary>
/// The default when no domain whitelist runs: workspaces' domain lists are neither loaded nor
/// enforced (NoopBrowserDomainPolicy allows every domain).
/// </summary>
public sealed class NoopDomainWhitelistRuntimeService : IDomainWhitelistRuntimeService
{
    public void LoadWorkspaceDomains(string workspaceRootPath)
    {
    }

    public void UnloadWorkspaceDomains()
    {
    }
}

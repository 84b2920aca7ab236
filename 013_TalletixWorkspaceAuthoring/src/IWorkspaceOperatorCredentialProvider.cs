namespace Talletix.Workspace.Authoring;

/// <summary>Supplies the bearer token of the signed-in operator; it may return a refreshed one on each call.</summary>
public interface IWorkspaceOperatorCredentialProvider
{
    ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

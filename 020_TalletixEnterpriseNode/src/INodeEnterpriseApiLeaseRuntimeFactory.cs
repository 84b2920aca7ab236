namespace Talletix.Enterprise.Node;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Opens owned API lease runtimes through an existing in-process API client contract.
/// </summary>
public interface INodeEnterpriseApiLeaseRuntimeFactory
{
    /// <summary>
    /// Opens the Node-owned API lease runtime for the selected workspace root.
    /// </summary>
    Task<NodeEnterpriseApiLeaseRuntimeOpenResult> OpenAsync(string workspaceRootPath, CancellationToken cancellationToken = default);
}

namespace Talletix.Enterprise.Node;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Opens Node-owned API lease execution sessions from operation-authored execution workspaces.
/// </summary>
public interface INodeEnterpriseLeaseExecutionSessionFactory
{
    /// <summary>
    /// Opens a target-domain-scoped execution session for the provided workspace root.
    /// </summary>
    Task<NodeEnterpriseLeaseExecutionSessionOpenResult> OpenAsync(string workspaceRootPath, string targetDomain, CancellationToken cancellationToken = default);
}

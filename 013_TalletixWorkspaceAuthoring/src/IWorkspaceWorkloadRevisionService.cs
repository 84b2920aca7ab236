/*
 * Declares the contract for approving workload revisions within an authoring scope, adding that
 * approval to the read operations it inherits.
 */
using Talletix.Semantics.Audit;

namespace Talletix.Workspace.Authoring;

/// <summary>Approves workload revisions within one authoring scope.</summary>
public interface IWorkspaceWorkloadRevisionService : IWorkspaceWorkloadRevisionReader
{
    /// <summary>
    /// Each approval call must supply the scope, the command and an audit mutation context; the
    /// cancellation token is the only optional argument.
    /// </summary>
    ValueTask<WorkspaceWorkloadRevisionApproval> ApproveAsync(
        WorkspaceAuthoringScope scope,
        WorkspaceApproveWorkloadRevisionCommand command,
        OperationalAuditMutationContext audit,
        CancellationToken token = default);
}

using Talletix.Data;

namespace Talletix.Services;

/// <summary>
/// Read-only view over the MCP audit log used by checklist predicates to
/// inspect whether any MCP tool invocation has been recorded.
/// </summary>
public sealed class AuditChecklistState : IChecklistMcpAuditState
{
    private readonly IMcpAuditRepository _repository;

    public AuditChecklistState(IMcpAuditRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// True once the repository reports at least one audit entry.
    /// </summary>
    public bool HasAuditEntries() => _repository.Count() > 0;
}

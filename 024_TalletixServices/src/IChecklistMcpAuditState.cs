/*
 * Declares a single boolean query reporting whether audit entries exist.
 */
namespace Talletix.Services;

public interface IChecklistMcpAuditState
{
    bool HasAuditEntries();
}

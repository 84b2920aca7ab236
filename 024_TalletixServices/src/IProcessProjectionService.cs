/*
 * Contract for producing a process projection from an optional query.
 */
namespace Talletix.Services;

public interface IProcessProjectionService
{
    Semantics.Processes.ProcessProjection GetProjection(
        Semantics.Processes.ProcessProjectionQuery? query = null);
}

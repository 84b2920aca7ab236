/*
 * Declares one void hook that receives a persistence boundary name.
 */
namespace Talletix.Services;

public interface IPipelineExecutionFaultInjector
{
    void AfterPersistenceBoundary(string boundary);
}

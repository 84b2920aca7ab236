using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>
/// Runs the dom-mutation triggers of events.json: the runtime services hand it the current
/// trigger set after every workflow switch or reload.
/// </summary>
public interface IDomMutationRuntimeService
{
    void ConfigureTriggers(IReadOnlyList<EventTrigger> domMutationTriggers, Workspace workspace);
}

/*
 * Declares one asynchronous operation that runs an action script request and returns its execution
 * result.
 */
using System.Threading.Tasks;

namespace Talletix.Scripting;

public interface IActionScriptRuntime
{
    Task<ScriptExecutionResult> ExecuteAsync(ActionScriptExecutionRequest request);
}

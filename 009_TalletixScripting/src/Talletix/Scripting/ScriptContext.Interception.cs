using Talletix.Data;

namespace Talletix.Scripting;

public sealed partial class ScriptContext
{
    /// <summary>Request interception (g.intercept): rules, and the paused request of an intercept script.</summary>
    public IRequestInterceptionService? Interception { get; init; }
}

/// <summary>A request paused for an intercept script.</summary>
public interface IPendingInterceptRequest
{
    string Url { get; }
    string Method { get; }
    Dictionary<string, string> Headers { get; }
    string? PostData { get; }
    string? ResourceType { get; }
}

/// <summary>
/// Interception as scripts drive it: rules, and the decision for the request that started the
/// running intercept script (found by its task id).
/// </summary>
public interface IRequestInterceptionService
{
    bool IsEnabled { get; }
    void Enable();
    void Disable();
    string AddRule(InterceptionRule rule);
    bool RemoveRule(string id);
    void ClearRules();
    IReadOnlyList<InterceptionRule> GetRules();
    IPendingInterceptRequest? GetPendingRequest(string taskId);
    bool SignalContinue(string taskId, Dictionary<string, string>? modifiedHeaders = null, string? modifiedUrl = null);
    bool SignalRespond(string taskId, int statusCode, Dictionary<string, string>? headers, string? body);
    bool SignalAbort(string taskId, string? reason = null);
}

/*
 * Lets scripts switch request interception on and off, manage rules that run a script for matching
 * URLs, and decide what happens to the request that started an intercept script. Each call
 * resolves the service from ctx.Interception when it runs. All of them throw when it is missing,
 * except isEnabled, which reports false. The handler calls getRequest, continue, respond and abort
 * find the pending request by the context's task id. continue, respond and abort turn the
 * service's false result into an error, so a script learns its decision did not apply.
 */
using System.ComponentModel;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.intercept: request interception rules, and the decision an intercept script makes for the
/// request that started it (found by its task id).
/// </summary>
[ScriptNamespace("intercept", "Request interception: rules that run a script for matching requests, and that script's decision.")]
public sealed class InterceptNamespace(ScriptContext ctx)
{
    /// <summary>
    /// A getter rather than a stored field, so the service is looked up again on each call.
    /// </summary>
    private IRequestInterceptionService Interception => ctx.Interception
        ?? throw new InvalidOperationException("Interception service not available");

    /// <summary>The pending request's task: handler calls work only inside a script started for an intercepted request.</summary>
    private string HandlerTaskId => ctx.TaskId ?? throw new InvalidOperationException("Not inside an intercept script handler");

    [Description("Turns request interception on.")]
    public bool enable()
    {
        Interception.Enable();
        return true;
    }

    [Description("Turns request interception off.")]
    public bool disable()
    {
        Interception.Disable();
        return true;
    }

    /// <summary>False when no interception service exists, instead of an error like the other calls.</summary>
    [Description("Whether request interception is on.")]
    public bool isEnabled() => ctx.Interception?.IsEnabled ?? false;

    /// <summary>Option values that are not strings are stringified; only method is used.</summary>
    [Description("Runs scriptPath for requests whose URL matches pattern (options.method narrows it); returns the rule id.")]
    public string addRule(string pattern, string scriptPath, Dictionary<string, object?>? options = null)
    {
        var interception = Interception;
        var method = options?.GetValueOrDefault("method");
        // Every rule added here has the Script action; the id returned is the one the service
        // assigns.
        return interception.AddRule(new InterceptionRule
        {
            UrlPattern = pattern,
            ScriptPath = scriptPath,
            Action = InterceptionAction.Script,
            Method = method as string ?? method?.ToString()
        });
    }

    [Description("Removes the rule with this id; false when there was none.")]
    public bool removeRule(string ruleId) => Interception.RemoveRule(ruleId);

    [Description("Removes every interception rule.")]
    public bool clearRules()
    {
        Interception.ClearRules();
        return true;
    }

    [Description("The interception rules: id, urlPattern, method, action, scriptPath.")]
    public List<Dictionary<string, object?>> listRules() => Interception.GetRules().Select(rule =>
    {
        // Keys for a missing method or scriptPath are left out rather than set to null, so scripts
        // see them as absent.
        var table = new Dictionary<string, object?> { ["id"] = rule.Id, ["urlPattern"] = rule.UrlPattern };
        if (rule.Method != null) table["method"] = rule.Method;
        // The enum name in lower case: InterceptionAction.Script becomes "script".
        table["action"] = rule.Action.ToString().ToLowerInvariant();
        if (rule.ScriptPath != null) table["scriptPath"] = rule.ScriptPath;
        return table;
    }).ToList();

    [Description("The request this intercept script handles: url, method, headers, postData, resourceType.")]
    public Dictionary<string, object?> getRequest()
    {
        // Outside a handler, HandlerTaskId throws first; inside one whose request is no longer
        // pending, this second error applies.
        var request = Interception.GetPendingRequest(HandlerTaskId)
            ?? throw new InvalidOperationException("No pending intercept request for this task");
        var table = new Dictionary<string, object?>
        {
            ["url"] = request.Url,
            ["method"] = request.Method,
            ["headers"] = request.Headers
        };
        // postData and resourceType are added only when the request has them, as with the optional
        // rule keys.
        if (request.PostData != null) table["postData"] = request.PostData;
        if (request.ResourceType != null) table["resourceType"] = request.ResourceType;
        return table;
    }

    /// <summary>Header values that are not strings are dropped.</summary>
    [Description("Lets the request go on, with options.url and options.headers replacing its own.")]
    public bool @continue(Dictionary<string, object?>? options = null)
    {
        // The service and the task id are resolved before options are read, so a missing service
        // or handler context fails first.
        var interception = Interception;
        var taskId = HandlerTaskId;
        // Only a headers dictionary counts, and it keeps only string values: {a: "x", b: 2} passes
        // just a. With no headers option, null is passed. A url option passes only when it is a
        // string.
        var headers = (options?.GetValueOrDefault("headers") as Dictionary<string, object?>)?
            .Where(kvp => kvp.Value is string).ToDictionary(kvp => kvp.Key, kvp => (string)kvp.Value!);
        // False when no request is waiting, for example after a second continue, respond or abort.
        if (!interception.SignalContinue(taskId, headers, options?.GetValueOrDefault("url") as string))
            throw new InvalidOperationException("No pending intercept request for this task");
        return true;
    }

    [Description("Answers the request with response { status (200), body, contentType, headers }.")]
    public bool respond(InterceptMockResponse response)
    {
        var interception = Interception;
        var taskId = HandlerTaskId;
        // The script's own headers dictionary is changed in place. A contentType replaces a
        // "Content-Type" entry only when the key matches it exactly.
        var headers = response.Headers ?? new Dictionary<string, string>();
        if (response.ContentType != null) headers["Content-Type"] = response.ContentType;
        if (!interception.SignalRespond(taskId, response.Status, headers, response.Body))
            throw new InvalidOperationException("No pending intercept request for this task");
        return true;
    }

    /// <summary>Takes a bare reason string or options with errorReason; anything else aborts with no reason.</summary>
    [Description("Fails the request, with a reason string or options.errorReason.")]
    public bool abort(object? reasonOrOptions = null)
    {
        var interception = Interception;
        var taskId = HandlerTaskId;
        // abort("timeout") and abort({errorReason: "timeout"}) give the same reason. abort(5) and
        // abort({errorReason: 5}) both give null.
        var reason = reasonOrOptions as string ?? (reasonOrOptions as Dictionary<string, object?>)?.GetValueOrDefault("errorReason") as string;
        if (!interception.SignalAbort(taskId, reason))
            throw new InvalidOperationException("No pending intercept request for this task");
        return true;
    }
}

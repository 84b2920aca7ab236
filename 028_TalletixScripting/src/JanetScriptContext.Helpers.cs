using JanetSharp;
using Talletix.Data;

namespace Talletix.Scripting;

/// <summary>Argument readers the g.* registrations share.</summary>
public partial class JanetScriptContext
{
    /// <summary>The queue and store collection used when a script names none.</summary>
    private const string DefaultQueueName = "default";
    private const string DefaultStoreCollection = "default";

    /// <summary>True when args[index] is a non-empty string.</summary>
    private static bool TryGetRequiredString(ReadOnlySpan<Janet> args, int index, out string value)
    {
        value = args.Length > index && args[index].Type == JanetType.String ? args[index].AsString()! : "";
        return value.Length > 0;
    }

    /// <summary>args[index] when it is a string, else null (absent, nil or another type).</summary>
    private static string? GetOptionalString(ReadOnlySpan<Janet> args, int index) =>
        args.Length > index && args[index].Type == JanetType.String ? args[index].AsString() : null;

    /// <summary>
    /// The S3 connection at args[index]: a saved connection's name, or a table with :endpoint,
    /// :accessKey, :secretKey and optional :region and :sessionToken. Absent means the saved
    /// connection named "default".
    /// </summary>
    private S3ConnectionOptions ResolveScriptS3ConnectionSelector(ReadOnlySpan<Janet> args, int index = 0)
    {
        var selector = args.Length > index ? args[index] : Janet.Nil;
        return Namespaces.S3Namespace.ResolveConnection(_ctx, selector.Type is JanetType.Table or JanetType.Struct or JanetType.String ? ConvertJanetValueToObject(selector) : null);
    }

    /// <summary>A required, non-empty selector string under key.</summary>
    private string GetShadowSelector(Janet options, string key)
    {
        var selector = GetRequiredShadowOption(options, key, JanetType.String).AsString()!;
        return string.IsNullOrWhiteSpace(selector) ? throw new JanetException($"waitForShadowReady option {key} must not be empty") : selector;
    }

    /// <summary>The option under key, which must be present and of one of the given types.</summary>
    private Janet GetRequiredShadowOption(Janet options, string key, params JanetType[] types)
    {
        var value = GetOpt(options, key);
        if (!types.Contains(value.Type))
            throw new JanetException($"waitForShadowReady option {key} must be {string.Join(" or ", types.Select(t => t.ToString().ToLowerInvariant()))}");
        return value;
    }

    /// <summary>A tuple of byte values (0-255) as base64.</summary>
    private static string JanetTupleToBase64(Janet tuple) =>
        Namespaces.S3Namespace.BytesToBase64(EnumerateJanetSequence(tuple).Select(ConvertJanetValueToObject));

    /// <summary>Like ReadOptionalLlmNumber, but the number must be whole.</summary>
    private int? ReadOptionalLlmInteger(Janet options, string name) =>
        Namespaces.LlmNamespace.WholeOption(ReadOptionalLlmNumber(options, name), name);

    /// <summary>The strings of an array or tuple; null for nil.</summary>
    private static string[]? GetJanetValueStringArray(Janet value) =>
        value.Type == JanetType.Nil ? null : EnumerateJanetSequence(value).Select(v => v.AsString()!).ToArray();
}

/// <summary>How g.dom waits around an interaction: for the element, on failure, and for a navigation.</summary>
public sealed class InteractionOptions
{
    public bool WaitForNavigation { get; set; }
    public int NavigationTimeout { get; set; } = 30000;
    public int ElementTimeout { get; set; } = 10000;
    public int Retries { get; set; }
}

public sealed class ContentOptions
{
    /// <summary>Kept for scripts that pass it; extracted text has no links to resolve.</summary>
    public string? BaseUri { get; set; }
    public int ElementTimeout { get; set; } = 10000;
    /// <summary>Collapses runs of whitespace and trims.</summary>
    public bool CleanText { get; set; }
}

internal static class BrowserInteraction
{
    /// <summary>
    /// Waits for the element (when there is one), runs the action, retrying it up to Retries more
    /// times while it fails, then waits for the page to settle when WaitForNavigation is set.
    /// </summary>
    public static async Task<(bool success, string? error)> RunAsync(IBrowserAutomationService browser, string? selector,
        InteractionOptions options, Func<Task<(bool success, string error)>> action, CancellationToken cancellationToken)
    {
        (bool success, string? error) result = (false, null);
        for (var attempt = 0; attempt <= options.Retries && !result.success; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (selector != null)
            {
                var (found, error) = await browser.WaitForElementAsync(selector, options.ElementTimeout);
                if (!found) { result = (false, error); continue; }
            }
            result = await action();
        }
        if (result.success && options.WaitForNavigation)
            result = await browser.WaitForDomStableAsync(options.NavigationTimeout);
        return result;
    }
}

internal static class BrowserContentHelper
{
    public static async Task<string> ExtractContentAsync(IBrowserAutomationService browser, string selector, ContentOptions options, CancellationToken cancellationToken)
    {
        var (found, waitError) = await browser.WaitForElementAsync(selector, options.ElementTimeout);
        if (!found) throw new InvalidOperationException(waitError ?? $"Element '{selector}' not found");
        cancellationToken.ThrowIfCancellationRequested();
        var (success, error, content) = await browser.ExtractContentAsync(selector);
        if (!success) throw new InvalidOperationException(error ?? $"Extracting '{selector}' failed");
        return options.CleanText ? System.Text.RegularExpressions.Regex.Replace(content ?? "", @"\s+", " ").Trim() : content ?? "";
    }
}

public partial class JanetScriptContext
{
    private static readonly System.Text.Json.JsonSerializerOptions ScriptJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>A host result as plain dictionaries and lists with camelCase names.</summary>
    private static object? ToScriptValue(object value) => Namespaces.ScriptApi.FromJson(System.Text.Json.JsonSerializer.Serialize(value, ScriptJson));

    /// <summary>A script value (as ToScriptValue made it) back into a host type; name labels the argument in errors.</summary>
    private static T FromScriptValue<T>(object? value, string name) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value, ScriptJson), ScriptJson)
        ?? throw new ArgumentException($"Argument '{name}' is not a valid {typeof(T).Name}.", name);
}

/// <summary>Calls out to tools outside the app on a script's behalf.</summary>
internal static class ScriptMcpMethodDispatch
{
    /// <summary>
    /// g.llm.claudeCode: runs the Claude Code CLI (`claude -p PROMPT`, optionally in a working
    /// directory) and returns its answer text; a non-zero exit is an error with its stderr.
    /// </summary>
    public static Janet ClaudeAsync(ReadOnlySpan<Janet> args)
    {
        if (args.Length < 1 || args[0].Type != JanetType.String) throw new JanetException("claudeCode requires a prompt string");
        return Janet.From(Namespaces.LlmNamespace.RunClaude(args[0].AsString()!, args.Length > 1 && args[1].Type == JanetType.String ? args[1].AsString()! : null));
    }
}

/// <summary>The workflow ledger item a worker task's queue item links to through its envelope.</summary>
internal sealed record WorkerWorkflowContext(string TaskId, string QueueName, string? QueueItemId, string ItemId);

internal static class WorkerWorkflowHelper
{
    public static WorkerWorkflowContext GetContext(IQueueWorkerService workers, string? taskId)
    {
        var worker = (string.IsNullOrWhiteSpace(taskId) ? null : workers.GetWorkerContext(taskId))
            ?? throw new InvalidOperationException("Not running in a worker context");
        var itemId = Talletix.Services.QueueLedgerConsistencyHelper.ExtractWorkflowItemId(worker.QueueItemJsonData)
            ?? throw new InvalidOperationException("The worker's queue item has no workflow envelope");
        return new WorkerWorkflowContext(taskId!, worker.QueueName, worker.QueueItemId, itemId);
    }

    public static Dictionary<string, object?> ToDictionary(WorkerWorkflowContext context) => new()
    {
        ["taskId"] = context.TaskId,
        ["queueName"] = context.QueueName,
        ["queueItemId"] = context.QueueItemId,
        ["itemId"] = context.ItemId
    };

    public static WorkflowItem GetItem(IWorkflowLedgerRepository ledger, IQueueWorkerService workers, string? taskId) =>
        ledger.GetItemById(GetContext(workers, taskId).ItemId) ?? throw new InvalidOperationException("The linked workflow item no longer exists");

    public static WorkflowItem Claim(IWorkflowLedgerRepository ledger, IQueueWorkerService workers, string leaseOwner, TimeSpan leaseDuration, DateTime? nowUtc, string? taskId) =>
        ledger.ClaimItem(GetContext(workers, taskId).ItemId, new WorkflowClaimOptions { LeaseOwner = leaseOwner, LeaseDuration = leaseDuration, NowUtc = nowUtc });
}

internal sealed class WorkflowQueueEnqueueRequest
{
    public string? QueueName { get; init; }
    public string PayloadJson { get; init; } = "null";
    public required WorkflowItemUpsert Item { get; init; }
    public int? QueuePriority { get; init; }
    public int? QueueMaxRetries { get; init; }
    public string? QueueGroup { get; init; }
    public string? EventType { get; init; }
    public string? EventMessage { get; init; }
    public string? EventIdempotencyKey { get; init; }
    public string? EventMetadataJson { get; init; }
}

internal sealed record WorkflowQueueEnqueueResult(string QueueName, WorkflowItem Item, WorkflowEvent Event, bool Enqueued, bool IdempotentReplay);

internal static class WorkflowQueueEnqueueHelper
{
    /// <summary>
    /// Upserts the ledger item, records the enqueue event and enqueues the payload in the linked
    /// envelope {"payload", "workflow": {itemId, workflowName, itemKey, runId}}. An event whose
    /// idempotency key was already recorded is a replay: nothing is enqueued again. The item's metadata
    /// keeps the queue work (queueName, queuePayload, queue options), as pipeline execution writes it,
    /// so recovery can requeue the item.
    /// </summary>
    public static WorkflowQueueEnqueueResult Enqueue(IWorkflowLedgerRepository ledger, IScriptQueueRepository queue, WorkflowQueueEnqueueRequest request)
    {
        var queueName = string.IsNullOrWhiteSpace(request.QueueName) ? throw new ArgumentException("queueName is required.") : request.QueueName;
        var metadata = (string.IsNullOrWhiteSpace(request.Item.MetadataJson) ? null : System.Text.Json.Nodes.JsonNode.Parse(request.Item.MetadataJson) as System.Text.Json.Nodes.JsonObject)
            ?? new System.Text.Json.Nodes.JsonObject();
        metadata["queueName"] = queueName;
        metadata["queuePayload"] = System.Text.Json.Nodes.JsonNode.Parse(request.PayloadJson);
        metadata["queue"] = new System.Text.Json.Nodes.JsonObject { ["priority"] = request.QueuePriority ?? 1, ["maxRetries"] = request.QueueMaxRetries ?? 3, ["group"] = request.QueueGroup };
        var item = ledger.UpsertItem(request.Item with { MetadataJson = metadata.ToJsonString() });
        var previous = request.EventIdempotencyKey == null ? null : ledger.GetEventByIdempotencyKey(item.Id, request.EventIdempotencyKey);
        if (previous != null)
            return new WorkflowQueueEnqueueResult(queueName, item, previous, false, true);
        var evt = ledger.AppendEvent(item.Id, new WorkflowEventAppend
        {
            EventType = request.EventType ?? "queued",
            RunId = request.Item.RunId,
            Message = request.EventMessage,
            IdempotencyKey = request.EventIdempotencyKey,
            MetadataJson = request.EventMetadataJson
        });
        var envelope = new System.Text.Json.Nodes.JsonObject
        {
            ["payload"] = System.Text.Json.Nodes.JsonNode.Parse(request.PayloadJson),
            ["workflow"] = new System.Text.Json.Nodes.JsonObject
            {
                ["itemId"] = item.Id,
                ["workflowName"] = item.WorkflowName,
                ["itemKey"] = item.ItemKey,
                ["runId"] = request.Item.RunId
            }
        };
        queue.Enqueue(queueName, envelope.ToJsonString(), request.QueuePriority ?? 1, request.QueueMaxRetries ?? 3, request.QueueGroup!);
        return new WorkflowQueueEnqueueResult(queueName, item, evt, true, false);
    }
}

internal static class WorkflowLedgerScriptHelper
{
    /// <summary>
    /// The item an itemRef table names: its id, or when that is blank the item under workflowName
    /// and itemKey, which costs an extra ledger read.
    /// </summary>
    public static string ResolveItemId(Func<IWorkflowLedgerRepository> ledger, string? id, string? workflowName, string? itemKey)
    {
        if (!string.IsNullOrWhiteSpace(id))
            return id;

        if (!string.IsNullOrWhiteSpace(workflowName) && !string.IsNullOrWhiteSpace(itemKey))
        {
            var item = ledger().GetItem(workflowName, itemKey);
            if (item == null)
                throw new InvalidOperationException($"Workflow item '{workflowName}/{itemKey}' was not found.");
            return item.Id;
        }

        throw new ArgumentException("itemRef must be an item ID, { id }, or { workflowName, itemKey }.");
    }

    /// <summary>
    /// The status option picks how the run closes: "failed" and "cancelled" keep lastError,
    /// anything else completes it.
    /// </summary>
    public static WorkflowRun FinishRun(IWorkflowLedgerRepository ledger, string runId, string? status, string? lastError, string? metadataJson) => status switch
    {
        "failed" => ledger.FailRun(runId, lastError, metadataJson),
        "cancelled" => ledger.CancelRun(runId, lastError, metadataJson),
        _ => ledger.FinishRun(runId, metadataJson!)
    };
}

internal static class NetworkCaptureScriptHelper
{
    /// <summary>
    /// Waits for the first captured request whose URL contains the pattern (case-insensitive
    /// substring, not a regex) and whose method matches when one is given.
    /// </summary>
    public static NetworkTrafficEntry WaitForRequest(INetworkCaptureService capture, string urlPattern, string? method, int timeoutMs)
    {
        var tcs = new TaskCompletionSource<NetworkTrafficEntry>();

        void Handler(NetworkTrafficEntry entry)
        {
            if (!entry.Url.Contains(urlPattern, StringComparison.OrdinalIgnoreCase))
                return;
            if (method != null && !entry.Method.Equals(method, StringComparison.OrdinalIgnoreCase))
                return;
            tcs.TrySetResult(entry);
        }

        // Only requests captured after this point can match; traffic that arrived earlier is
        // not searched.
        capture.TrafficCaptured += Handler;

        try
        {
            // When the timeout elapses, the wait fails with a TimeoutException instead of
            // returning nil.
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var registration = timeout.Token.Register(() =>
                tcs.TrySetException(new TimeoutException($"No matching request for '{urlPattern}' within {timeoutMs}ms")));

            // Blocks the script's thread. The handler runs on whichever thread raises
            // RequestCaptured.
            return tcs.Task.GetAwaiter().GetResult();
        }
        finally
        {
            // Always unsubscribed, even on timeout, so handlers do not pile up across calls.
            capture.TrafficCaptured -= Handler;
        }
    }

    public static string BodyToString(byte[] body, string? contentType)
    {
        // The content type is matched by substring, case-sensitive, so "text/html" and
        // "application/json" decode as UTF-8. "TEXT/HTML" or an unknown type is returned as
        // base64.
        if (contentType != null && (
            contentType.Contains("text") || contentType.Contains("json") ||
            contentType.Contains("xml") || contentType.Contains("html") ||
            contentType.Contains("javascript") || contentType.Contains("css")))
        {
            return System.Text.Encoding.UTF8.GetString(body);
        }
        return Convert.ToBase64String(body);
    }
}

/// <summary>The reply g.intercept.respond gives a paused request.</summary>
public sealed class InterceptMockResponse
{
    public int Status { get; set; } = 200;
    public string? Body { get; set; }
    public string? ContentType { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}

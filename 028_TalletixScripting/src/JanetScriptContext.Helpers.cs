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
        if (selector.Type is JanetType.Table or JanetType.Struct)
        {
            var endpoint = GetStringOpt(selector, "endpoint") ?? throw new JanetException("S3 connection requires :endpoint");
            return new S3ConnectionOptions(endpoint, endpoint, GetStringOpt(selector, "accessKey") ?? "",
                GetStringOpt(selector, "secretKey") ?? "", GetStringOpt(selector, "region"), GetStringOpt(selector, "sessionToken"));
        }
        var name = selector.Type == JanetType.String ? selector.AsString()! : "default";
        var saved = (_ctx.Secrets ?? throw new InvalidOperationException("g.s3 requires the secret store for its connections."))
            .GetS3Connection(name) ?? throw new InvalidOperationException($"No S3 connection named '{name}' is saved.");
        return new S3ConnectionOptions(name, saved.Endpoint, saved.AccessKey, saved.SecretKey, saved.Region, saved.SessionToken);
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
        Convert.ToBase64String(EnumerateJanetSequence(tuple).Select(b => b.Type == JanetType.Number && b.AsNumber() is >= 0 and <= 255 and var n && n == Math.Floor(n)
            ? (byte)n : throw new JanetException("putObject bytes must be integers from 0 to 255")).ToArray());

    /// <summary>Like ReadOptionalLlmNumber, but the number must be whole.</summary>
    private int? ReadOptionalLlmInteger(Janet options, string name)
    {
        var number = ReadOptionalLlmNumber(options, name);
        if (number is { } n && (n != Math.Floor(n) || n < int.MinValue || n > int.MaxValue))
            throw new ArgumentException($"Option '{name}' must be an integer.", name);
        return (int?)number;
    }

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
        var start = new System.Diagnostics.ProcessStartInfo("claude") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-p");
        start.ArgumentList.Add(args[0].AsString()!);
        if (args.Length > 1 && args[1].Type == JanetType.String) start.WorkingDirectory = args[1].AsString()!;
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("claude could not be started");
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? Janet.From(output.Trim()) : throw new InvalidOperationException($"claude exited with {process.ExitCode}: {error.Result.Trim()}");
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

/// <summary>The reply g.intercept.respond gives a paused request.</summary>
internal sealed class InterceptMockResponse
{
    public int Status { get; set; } = 200;
    public string? Body { get; set; }
    public string? ContentType { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
}

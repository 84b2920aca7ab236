using System.Text.Json;
using Talletix.Data;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// The g.* calls the Lua and JavaScript engines share (log, wait, store, queue, http, tool, trigger). Values cross
/// as JSON text so each engine only converts its own values to and from JSON.
/// </summary>
public sealed class ScriptApi(ScriptContext ctx)
{
    private readonly HttpNamespace _http = new(ctx, new NavNamespace(ctx));

    public void log(string level, string message)
    {
        if (ctx.TaskId != null) ctx.ScriptExecutor.LogToConsole(level, message, ctx.TaskId);
        else ctx.ScriptExecutor.LogToConsole(level, message);
    }

    /// <summary>Sleeps, waking early (with an error) when the run is stopped.</summary>
    public void wait(int ms) => Task.Delay(ms, ctx.CancellationToken).GetAwaiter().GetResult();

    /// <summary>JSON text as plain .NET values: dictionaries, lists, strings, doubles, bools, null.</summary>
    public static object? FromJson(string json) => FromElement(JsonDocument.Parse(json).RootElement);

    private static object? FromElement(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => FromElement(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Select(FromElement).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>The arguments a tool call or certification run handed the script (ToolArgsJson), or "null".</summary>
    public string toolArgs() => string.IsNullOrEmpty(ctx.ToolArgsJson) ? "null" : ctx.ToolArgsJson;

    /// <summary>The event data of a triggered script (TriggerContext) as JSON; outside a trigger it fails, as in Janet.</summary>
    public string triggerContext() => JsonSerializer.Serialize(ctx.TriggerContext ?? throw new InvalidOperationException("Not running in a trigger context"));

    private IScriptStoreRepository Store => ctx.Store ?? throw new InvalidOperationException("No workspace store is open.");
    private IScriptQueueRepository Queue => ctx.Queue ?? throw new InvalidOperationException("No workspace queue is open.");

    public void storePut(string collection, string key, string json) => Store.Upsert(collection, key, json);

    /// <summary>The document's JSON, or "null" when the key is not stored.</summary>
    public string storeGet(string collection, string key)
    {
        var doc = Store.GetByKey(collection, key);
        return doc is null ? "null" : StoreDocumentData.ToJson(doc.BsonData);
    }

    public bool storeDelete(string collection, string key) => Store.Delete(collection, key);
    public int storeCount(string collection) => Store.Count(collection);

    public void queueEnqueue(string name, string json, int priority = 1) => Queue.Enqueue(name, json, priority);

    /// <summary>{"checkoutId": ..., "data": ...} for the next item, or "null" when the queue is empty.</summary>
    public string queueDequeue(string name)
    {
        var next = Queue.Dequeue(name);
        if (next is not { } item) return "null";
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["checkoutId"] = item.CheckoutId,
            ["id"] = item.Item.Id,
            ["data"] = JsonDocument.Parse(item.Item.JsonData).RootElement
        });
    }

    public void queueCommit(string checkoutId) => Queue.Commit(checkoutId);
    public void queueRelease(string checkoutId) => Queue.Release(checkoutId);
    public int queueCount(string name) => Queue.Count(name);

    /// <summary>Takes HttpRequestOptions as JSON (url, method, body, timeout, headers), returns the response as JSON.</summary>
    public string http(string optionsJson)
    {
        var options = JsonSerializer.Deserialize<HttpRequestOptions>(optionsJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("Options argument required");
        if (string.IsNullOrEmpty(options.Url)) throw new InvalidOperationException("url is required");
        return JsonSerializer.Serialize(_http.makeHttpRequest(options).GetAwaiter().GetResult());
    }
}

namespace Talletix.Scripting;

/// <summary>A TypeScript-style type: a name plus optional array marker, e.g. "string[]".</summary>
public sealed record TsType(string Name, bool IsArray = false)
{
    public string ToTypeString() => IsArray ? Name + "[]" : Name;
    public override string ToString() => ToTypeString();
}

public sealed record TsParameter(string Name, TsType Type, bool Optional = false, string? Description = null);

public sealed record TsProperty(string Name, TsType Type, bool Optional = false, string? Description = null);

public sealed record TsInterface(string Name, List<TsProperty> Properties);

/// <summary>One script-callable function; FullName is how scripts call it after "g.", e.g. "store.put".</summary>
public sealed record TsMethod(string Name, string? Namespace, List<TsParameter> Parameters, TsType ReturnType, string Description, bool IsAsync = false)
{
    public string FullName => Namespace == null ? Name : Namespace + "." + Name;

    public string ToSignatureString() =>
        $"{FullName}({string.Join(", ", Parameters.Select(p => $"{p.Name}{(p.Optional ? "?" : "")}: {p.Type.ToTypeString()}"))}): {ReturnType.ToTypeString()}";
}

public sealed record TsNamespace(string PropertyName, string Description, List<TsMethod> Methods);

/// <summary>
/// The g.* API that the JavaScript and Lua engines expose (see ClearScriptEngine's prelude and
/// LuaScriptEngine's tables), described for completion, signature help and the API browser.
/// </summary>
public static class ApiRegistry
{
    static TsType T(string name, bool array = false) => new(name, array);
    static TsParameter P(string name, string type, string? description = null, bool optional = false) => new(name, T(type), optional, description);

    /// <summary>Functions called directly on g.</summary>
    public static IReadOnlyList<TsMethod> Methods { get; } =
    [
        new("log", null, [P("level", "string", "INFO, WARN, ERROR or DEBUG"), P("message", "string")], T("void"), "Writes a line to the console, tagged with the running task."),
        new("wait", null, [P("ms", "number", "Milliseconds to sleep")], T("void"), "Sleeps; wakes early with an error when the run is stopped."),
    ];

    public static IReadOnlyList<TsNamespace> Namespaces { get; } =
    [
        new("store", "Documents in the workspace store, by collection and key.",
        [
            new("put", "store", [P("collection", "string"), P("key", "string"), P("value", "any", "Any JSON value")], T("void"), "Inserts or replaces the document under the key."),
            new("get", "store", [P("collection", "string"), P("key", "string")], T("any"), "The document, or null when the key is not stored."),
            new("delete", "store", [P("collection", "string"), P("key", "string")], T("boolean"), "Deletes the document; false when there was none."),
            new("count", "store", [P("collection", "string")], T("number"), "How many documents the collection holds."),
        ]),
        new("queue", "Work queues of the workspace: enqueue, check out, commit or release items.",
        [
            new("enqueue", "queue", [P("queue", "string"), P("value", "any"), P("priority", "number", "Higher runs first (default 1)", true)], T("void"), "Adds an item to the queue."),
            new("dequeue", "queue", [P("queue", "string")], T("QueueCheckout"), "Checks out the next item, or returns null when the queue is empty."),
            new("commit", "queue", [P("checkoutId", "string")], T("void"), "Marks a checked-out item done."),
            new("release", "queue", [P("checkoutId", "string")], T("void"), "Puts a checked-out item back in the queue."),
            new("count", "queue", [P("queue", "string")], T("number"), "How many items wait in the queue."),
        ]),
        new("http", "Plain HTTP requests outside the browser; relative URLs resolve against the active page.",
        [
            new("makeHttpRequest", "http", [P("options", "HttpRequestOptions")], T("HttpResponse"), "Sends the request; HTTP error codes are returned, not thrown.", true),
        ]),
    ];

    public static IReadOnlyList<TsInterface> Interfaces { get; } =
    [
        new("HttpRequestOptions",
        [
            new("url", T("string"), false, "Absolute, or relative to the active page"),
            new("method", T("string"), true, "GET when left out"),
            new("body", T("string"), true),
            new("timeout", T("number"), true, "Milliseconds; 30000 when left out"),
            new("headers", T("Record<string, string>"), true),
        ]),
        new("HttpResponse",
        [
            new("status", T("number")), new("statusText", T("string")), new("body", T("string")),
            new("headers", T("Record<string, string>")),
        ]),
        new("QueueCheckout",
        [
            new("checkoutId", T("string"), false, "Pass to queue.commit or queue.release"),
            new("id", T("number")), new("data", T("any"), false, "The enqueued value"),
        ]),
    ];

    public static IEnumerable<TsMethod> GetAllMethods() => Methods.Concat(Namespaces.SelectMany(n => n.Methods));
}

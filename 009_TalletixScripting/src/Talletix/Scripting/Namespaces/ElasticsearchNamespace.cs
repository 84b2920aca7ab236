/*
 * Lets scripts talk to an Elasticsearch cluster. The lower-case functions are the script entry
 * points: they fill in defaults and forward to the PascalCase methods. Those methods build
 * connection options from url, user and password on every call and pass the request to the
 * context's Elasticsearch service. Values going out are serialized with System.Text.Json, and JSON
 * coming back is parsed into plain values by ScriptApi.FromJson. Every service call is waited on
 * synchronously, so the script blocks until the cluster answers or the script's cancellation token
 * fires.
 */
using System.ComponentModel;
using System.Text.Json;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.elasticsearch: a cluster addressed by URL with optional basic credentials, over the host's
/// IElasticsearchScriptService. Documents and queries cross as plain .NET values. The script
/// functions take Janet's order: url, then index and its arguments, with user and password after.
/// </summary>
[ScriptNamespace("elasticsearch", "An Elasticsearch cluster addressed by URL with optional basic credentials.")]
public sealed class ElasticsearchNamespace(ScriptContext ctx, string? connectionName)
{
    /// <summary>
    /// The service is resolved on each access, not in the constructor. A host without the service
    /// can still create the namespace and fails only when a function is called.
    /// </summary>
    private IElasticsearchScriptService Service => ctx.Elasticsearch ?? throw new InvalidOperationException("g.elasticsearch requires an Elasticsearch script service.");

    /// <summary>
    /// Blocks the calling thread until the task finishes. GetAwaiter().GetResult() rethrows the
    /// task's own exception instead of wrapping it in an AggregateException.
    /// </summary>
    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private static ElasticsearchConnectionOptions Connection(string url, string? user, string? pass) =>
        new($"{url}|{user}", url, Username: user, Password: pass);

    /// <summary>
    /// A null response stays null instead of reaching the JSON parser.
    /// </summary>
    private static object? Parse(string? json) => json == null ? null : ScriptApi.FromJson(json);

    public bool ClusterPing(string url, string? user, string? pass) => Run(Service.PingAsync(Connection(url, user, pass), ctx.CancellationToken));

    /// <summary>
    /// The connection name given at construction labels the diagnosis; without one, the url does.
    /// </summary>
    public Dictionary<string, object?> DiagnoseConnection(string url, string? user, string? pass) =>
        Run(Service.DiagnoseAsync(Connection(url, user, pass), connectionName ?? url, ctx.CancellationToken));

    public Dictionary<string, object?> ClusterInfo(string url, string? user, string? pass) => Run(Service.InfoAsync(Connection(url, user, pass), ctx.CancellationToken));

    /// <summary>Mappings and settings, when given, become the body of the index creation.</summary>
    public bool CreateIndex(string url, string index, string? user, string? pass, object? mappings, object? settings)
    {
        // Only the sections supplied are added. With only mappings the body is {"mappings": ...};
        // with neither, null is sent rather than an empty object.
        var body = new Dictionary<string, object?>();
        if (mappings != null) body["mappings"] = mappings;
        if (settings != null) body["settings"] = settings;
        return Run(Service.CreateIndexAsync(Connection(url, user, pass), index, body.Count > 0 ? JsonSerializer.Serialize(body) : null, ctx.CancellationToken));
    }

    public bool DeleteIndex(string url, string index, string? user, string? pass) => Run(Service.DeleteIndexAsync(Connection(url, user, pass), index, ctx.CancellationToken));

    /// <summary>Indexes under the given id, or a new one; returns the id and whether it was stored.</summary>
    public Dictionary<string, object?> IndexDocument(string url, string index, object? document, string? user, string? pass, string? id)
    {
        // Only null asks for a new id, formatted as 32 hex digits without hyphens. An empty string
        // is kept as given.
        id ??= Guid.NewGuid().ToString("N");
        var stored = Run(Service.IndexAsync(Connection(url, user, pass), index, id, JsonSerializer.Serialize(document), ctx.CancellationToken));
        return new Dictionary<string, object?> { ["id"] = id, ["success"] = stored };
    }

    public object? GetDocument(string url, string index, string id, string? user, string? pass) =>
        Parse(Run(Service.GetAsync(Connection(url, user, pass), index, id, ctx.CancellationToken)));

    /// <summary>
    /// The whole list goes to the service as one JSON array, and the three counts come back as a
    /// tuple.
    /// </summary>
    public (int Total, int Successful, int Failed) BulkIndex(string url, string index, List<object?> documents, string? user, string? pass) =>
        Run(Service.BulkAsync(Connection(url, user, pass), index, JsonSerializer.Serialize(documents), cancellationToken: ctx.CancellationToken));

    /// <summary>Runs the query body with from and size added unless it sets them itself.</summary>
    public object? Search(string url, string index, string query, string? user, string? pass, int from, int size)
    {
        // A query that does not parse to a JSON object, such as an array, is replaced by an empty
        // object, so only from and size are sent.
        var body = ScriptApi.FromJson(query) as Dictionary<string, object?> ?? new();
        // TryAdd keeps any key the query already has. With query {"size":5}, from 0 and size 20,
        // the body sent is {"size":5,"from":0}.
        body.TryAdd("from", from);
        body.TryAdd("size", size);
        return Parse(Run(Service.SearchAsync(Connection(url, user, pass), index, JsonSerializer.Serialize(body), ctx.CancellationToken)));
    }

    [Description("True when the cluster answers.")]
    public bool ping(string url, string? user = null, string? pass = null) => ClusterPing(url, user, pass);

    [Description("Checks the connection step by step; returns what was found.")]
    public Dictionary<string, object?> diagnose(string url, string? user = null, string? pass = null) => DiagnoseConnection(url, user, pass);

    [Description("Returns the cluster's name and version information.")]
    public Dictionary<string, object?> info(string url, string? user = null, string? pass = null) => ClusterInfo(url, user, pass);

    [Description("Creates an index, with optional mappings and settings; returns whether it was created.")]
    public bool createIndex(string url, string index, string? user = null, string? pass = null, object? mappings = null, object? settings = null) =>
        CreateIndex(url, index, user, pass, mappings, settings);

    [Description("Deletes an index; returns whether it was deleted.")]
    public bool deleteIndex(string url, string index, string? user = null, string? pass = null) => DeleteIndex(url, index, user, pass);

    [Description("Indexes a document under id, or a new id; returns {id, success}.")]
    public Dictionary<string, object?> index(string url, string index, object? document, string? user = null, string? pass = null, string? id = null) =>
        IndexDocument(url, index, document, user, pass, id);

    [Description("Returns the document stored under id, or null.")]
    public object? get(string url, string index, string id, string? user = null, string? pass = null) => GetDocument(url, index, id, user, pass);

    [Description("Indexes an array of documents in one bulk request; returns {total, successful, failed}.")]
    public Dictionary<string, object?> bulk(string url, string index, object? documents, string? user = null, string? pass = null)
    {
        // Anything that is not a List<object?> is refused before any request is made. The tuple of
        // counts is then reshaped into a dictionary for the script.
        var (total, successful, failed) = BulkIndex(url, index,
            documents as List<object?> ?? throw new InvalidOperationException("bulk requires an array or tuple of documents"), user, pass);
        return new Dictionary<string, object?> { ["total"] = total, ["successful"] = successful, ["failed"] = failed };
    }

    /// <summary>
    /// A null query becomes "{}", which Search parses into an empty object. A given query is
    /// serialized here and parsed again in Search so that from and size can be merged into it.
    /// </summary>
    [Description("Runs a query body (default {}), from 0 and size 20 unless it sets them; returns the search response.")]
    public object? search(string url, string index, string? user = null, string? pass = null, object? query = null, int from = 0, int size = 20) =>
        Search(url, index, query == null ? "{}" : JsonSerializer.Serialize(query), user, pass, from, size);
}

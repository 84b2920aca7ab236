using System.Text.Json;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.elasticsearch: a cluster addressed by URL with optional basic credentials, over the host's
/// IElasticsearchScriptService. Documents and queries cross as plain .NET values.
/// </summary>
[ScriptNamespace("elasticsearch", "An Elasticsearch cluster addressed by URL with optional basic credentials.")]
public sealed class ElasticsearchNamespace(ScriptContext ctx, string? connectionName)
{
    private IElasticsearchScriptService Service => ctx.Elasticsearch ?? throw new InvalidOperationException("g.elasticsearch requires an Elasticsearch script service.");

    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    private static ElasticsearchConnectionOptions Connection(string url, string? user, string? pass) =>
        new($"{url}|{user}", url, Username: user, Password: pass);

    private static object? Parse(string? json) => json == null ? null : ScriptApi.FromJson(json);

    public bool ClusterPing(string url, string? user, string? pass) => Run(Service.PingAsync(Connection(url, user, pass), ctx.CancellationToken));

    public Dictionary<string, object?> DiagnoseConnection(string url, string? user, string? pass) =>
        Run(Service.DiagnoseAsync(Connection(url, user, pass), connectionName ?? url, ctx.CancellationToken));

    public Dictionary<string, object?> ClusterInfo(string url, string? user, string? pass) => Run(Service.InfoAsync(Connection(url, user, pass), ctx.CancellationToken));

    /// <summary>Mappings and settings, when given, become the body of the index creation.</summary>
    public bool CreateIndex(string url, string index, string? user, string? pass, object? mappings, object? settings)
    {
        var body = new Dictionary<string, object?>();
        if (mappings != null) body["mappings"] = mappings;
        if (settings != null) body["settings"] = settings;
        return Run(Service.CreateIndexAsync(Connection(url, user, pass), index, body.Count > 0 ? JsonSerializer.Serialize(body) : null, ctx.CancellationToken));
    }

    public bool DeleteIndex(string url, string index, string? user, string? pass) => Run(Service.DeleteIndexAsync(Connection(url, user, pass), index, ctx.CancellationToken));

    /// <summary>Indexes under the given id, or a new one; returns the id and whether it was stored.</summary>
    public Dictionary<string, object?> IndexDocument(string url, string index, object? document, string? user, string? pass, string? id)
    {
        id ??= Guid.NewGuid().ToString("N");
        var stored = Run(Service.IndexAsync(Connection(url, user, pass), index, id, JsonSerializer.Serialize(document), ctx.CancellationToken));
        return new Dictionary<string, object?> { ["id"] = id, ["success"] = stored };
    }

    public object? GetDocument(string url, string index, string id, string? user, string? pass) =>
        Parse(Run(Service.GetAsync(Connection(url, user, pass), index, id, ctx.CancellationToken)));

    public (int Total, int Successful, int Failed) BulkIndex(string url, string index, List<object?> documents, string? user, string? pass) =>
        Run(Service.BulkAsync(Connection(url, user, pass), index, JsonSerializer.Serialize(documents), cancellationToken: ctx.CancellationToken));

    /// <summary>Runs the query body with from and size added unless it sets them itself.</summary>
    public object? Search(string url, string index, string query, string? user, string? pass, int from, int size)
    {
        var body = ScriptApi.FromJson(query) as Dictionary<string, object?> ?? new();
        body.TryAdd("from", from);
        body.TryAdd("size", size);
        return Parse(Run(Service.SearchAsync(Connection(url, user, pass), index, JsonSerializer.Serialize(body), ctx.CancellationToken)));
    }
}

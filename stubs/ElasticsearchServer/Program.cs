// Stands in for an Elasticsearch 9 server for the integration tests: the REST calls that
// Elastic.Clients.Elasticsearch makes for the script service (ping, info, index exists/create/
// delete, index and get a document, _bulk, _search with match_all/term/match/range/bool), on
// in-memory indices. Every answer carries the product header the client checks.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 9200;
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
// The client gzips request bodies.
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
var indices = new ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>>();

app.Use(async (context, next) =>
{
    context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
    await next();
});

app.MapMethods("/", new[] { "HEAD" }, () => Results.Ok());
app.MapGet("/", () => Results.Json(new
{
    name = "talletix-es-standin", cluster_name = "talletix", cluster_uuid = "standin-0001",
    version = new { number = "9.0.0", build_flavor = "default", build_type = "docker", build_hash = "standin", build_date = "2025-01-01T00:00:00Z", build_snapshot = false, lucene_version = "10.0.0", minimum_wire_compatibility_version = "8.18.0", minimum_index_compatibility_version = "8.0.0" },
    tagline = "You Know, for Search"
}));
app.MapMethods("/{index}", new[] { "HEAD" }, (string index) => indices.ContainsKey(index) ? Results.Ok() : Results.NotFound());
app.MapPut("/{index}", (string index) => indices.TryAdd(index, new())
    ? Results.Json(new { acknowledged = true, shards_acknowledged = true, index })
    : Error(400, "resource_already_exists_exception", $"index [{index}] already exists"));
app.MapDelete("/{index}", (string index) => indices.TryRemove(index, out _)
    ? Results.Json(new { acknowledged = true })
    : Error(404, "index_not_found_exception", $"no such index [{index}]"));

app.MapPut("/{index}/_doc/{id}", async (string index, string id, HttpRequest request) =>
{
    var doc = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
    if (doc is null)
        return Error(400, "mapper_parsing_exception", "failed to parse, document is empty");
    var created = Index(index, id, doc);
    // _version is always 1 here; Elasticsearch increments it on each write to the same id.
    return Results.Json(new { _index = index, _id = id, _version = 1, result = created ? "created" : "updated" }, statusCode: created ? 201 : 200);
});
app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
    indices.TryGetValue(index, out var docs) && docs.TryGetValue(id, out var doc)
        ? Results.Json(new { _index = index, _id = id, found = true, _source = doc })
        : Results.Json(new { _index = index, _id = id, found = false }, statusCode: 404));

// NDJSON action/document pairs; only the index action is supported.
app.MapPost("/{index}/_bulk", async (string index, HttpRequest request) =>
{
    var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
    var items = new JsonArray();
    var errors = false;
    // The path's index is used even when an action line names its own _index, which Elasticsearch
    // honours per action.
    for (var i = 0; i + 1 < lines.Length; i += 2)
    {
        var action = JsonNode.Parse(lines[i])?["index"];
        var id = action?["_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
        JsonObject? doc = null;
        try { doc = JsonNode.Parse(lines[i + 1]) as JsonObject; } catch (JsonException) { }
        if (doc is null)
        {
            errors = true;
            items.Add(new JsonObject { ["index"] = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = 400, ["error"] = new JsonObject { ["type"] = "document_parsing_exception", ["reason"] = "not a JSON object" } } });
            continue;
        }
        // Writes are searchable at once here; Elasticsearch shows them to search only after a
        // refresh.
        var created = Index(index, id, doc);
        items.Add(new JsonObject { ["index"] = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = created ? 201 : 200, ["result"] = created ? "created" : "updated" } });
    }
    return Results.Json(new JsonObject { ["took"] = 1, ["errors"] = errors, ["items"] = items });
});

app.MapPost("/{index}/_search", async (string index, HttpRequest request) =>
{
    if (!indices.TryGetValue(index, out var docs))
        return Error(404, "index_not_found_exception", $"no such index [{index}]");
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();
    var query = body["query"] as JsonObject;
    // Hits come in ordinal id order, each with a fixed score of 1.0, where Elasticsearch ranks
    // them by relevance score.
    var matches = docs.OrderBy(d => d.Key, StringComparer.Ordinal).Where(d => Search.Matches(d.Value, query)).ToList();
    var from = body["from"]?.GetValue<int>() ?? 0;
    var size = body["size"]?.GetValue<int>() ?? 10;
    var hits = new JsonArray(matches.Skip(from).Take(size)
        .Select(d => (JsonNode)new JsonObject { ["_index"] = index, ["_id"] = d.Key, ["_score"] = 1.0, ["_source"] = d.Value.DeepClone() }).ToArray());
    return Results.Json(new JsonObject
    {
        ["took"] = 1, ["timed_out"] = false,
        ["hits"] = new JsonObject { ["total"] = new JsonObject { ["value"] = matches.Count, ["relation"] = "eq" }, ["max_score"] = matches.Count > 0 ? 1.0 : null, ["hits"] = hits }
    });
});

app.Run();

bool Index(string index, string id, JsonObject doc)
{
    var docs = indices.GetOrAdd(index, _ => new());
    var created = !docs.ContainsKey(id);
    docs[id] = doc;
    return created;
}

static IResult Error(int status, string type, string reason)
    => Results.Json(new { error = new { root_cause = new[] { new { type, reason } }, type, reason }, status }, statusCode: status);

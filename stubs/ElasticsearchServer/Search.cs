/*
 * Decides whether a stored document matches one query clause, recursing through bool clauses and
 * reading only the first key of each query object. Unlike Elasticsearch, nothing is analyzed or
 * scored: match needs every query word in the field rather than any one of them, and term compares
 * raw JSON values except that numbers compare as doubles.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The query DSL subset: match_all, term, terms, match (all words, case-insensitive), range and
/// bool (must, filter, should, must_not).
/// </summary>
static class Search
{
    public static bool Matches(JsonObject doc, JsonObject? query)
    {
        if (query is null || query.Count == 0)
            return true;
        var (kind, spec) = query.First();
        return kind switch
        {
            "match_all" => true,
            "term" => Fields(spec).All(f => Equal(Get(doc, f.Key), Value(f.Value))),
            "terms" => Fields(spec).All(f => f.Value!.AsArray().Any(v => Equal(Get(doc, f.Key), v))),
            "match" => Fields(spec).All(f => Words(Get(doc, f.Key)).IsSupersetOf(Words(Value(f.Value, "query")))),
            "range" => Fields(spec).All(f => InRange(Get(doc, f.Key), f.Value!.AsObject())),
            "bool" => Bool(doc, spec!.AsObject()),
            _ => throw new NotSupportedException($"query [{kind}] is not supported by the stand-in")
        };
    }

    private static bool Bool(JsonObject doc, JsonObject spec)
    {
        IEnumerable<JsonObject> Clauses(string name) => spec[name] switch
        {
            JsonArray array => array.Select(c => c!.AsObject()),
            JsonObject single => new[] { single },
            _ => Array.Empty<JsonObject>()
        };
        var should = Clauses("should").ToList();
        return Clauses("must").Concat(Clauses("filter")).All(c => Matches(doc, c))
            && !Clauses("must_not").Any(c => Matches(doc, c))
            && (should.Count == 0 || should.Any(c => Matches(doc, c)));
    }

    private static IEnumerable<KeyValuePair<string, JsonNode?>> Fields(JsonNode? spec) => spec!.AsObject();

    /// <summary>
    /// {"field": value} or {"field": {"value"/"query": value}}.
    /// </summary>
    private static JsonNode? Value(JsonNode? spec, string key = "value") => spec is JsonObject o ? o[key] : spec;

    private static JsonNode? Get(JsonObject doc, string path)
    {
        JsonNode? current = doc;
        foreach (var part in path.Replace(".keyword", "").Split('.'))
            current = current is JsonObject o ? o[part] : null;
        return current;
    }

    private static bool Equal(JsonNode? actual, JsonNode? expected) => actual switch
    {
        JsonArray array => array.Any(item => Equal(item, expected)),
        null => expected is null,
        _ => expected is not null && (IsNumber(actual) && IsNumber(expected)
            ? actual.GetValue<double>() == expected.GetValue<double>()
            : actual.ToJsonString() == expected.ToJsonString())
    };

    private static bool IsNumber(JsonNode node) => node.GetValueKind() == JsonValueKind.Number;

    private static HashSet<string> Words(JsonNode? node)
        => (node?.ToString() ?? "").ToLowerInvariant().Split(new[] { ' ', ',', '.', '-', ':', ';', '!', '?' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    private static bool InRange(JsonNode? actual, JsonObject bounds)
    {
        if (actual is null)
            return false;
        int Cmp(JsonNode bound) => IsNumber(actual) && IsNumber(bound)
            ? actual.GetValue<double>().CompareTo(bound.GetValue<double>())
            : string.CompareOrdinal(actual.ToString(), bound.ToString());
        return bounds.All(b => b.Key switch
        {
            "gt" => Cmp(b.Value!) > 0,
            "gte" => Cmp(b.Value!) >= 0,
            "lt" => Cmp(b.Value!) < 0,
            "lte" => Cmp(b.Value!) <= 0,
            _ => true
        });
    }
}

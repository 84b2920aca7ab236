/*
 * Runs Lua scripts with the g.* API. The constructor builds a nested table of functions from the
 * shared ScriptApi's function names. Each function serialises its Lua arguments to a JSON array,
 * calls the API by name and turns the JSON reply back into a Lua value. ExecuteAsync runs a chunk
 * under a token source linked to the caller's token, and Stop cancels that source. Values cross
 * between Lua and .NET only as JSON, through ToNode and FromNode.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Lua;
using Lua.Standard;
using Talletix.Scripting.Namespaces;

namespace Talletix.Scripting;

/// <summary>Lua 5.2 scripts on LuaCSharp.</summary>
public sealed class LuaScriptLanguageEngineFactory : IScriptLanguageEngineFactory
{
    public ScriptLanguage Language => ScriptLanguage.Lua;
    public string DisplayName => "Lua";
    public string ImplementationName => "LuaCSharp";
    public IReadOnlyCollection<string> Aliases { get; } = ["lua"];
    public IReadOnlyCollection<string> FileExtensions { get; } = [".lua"];
    public bool SupportsDebugging => false;

    public IScriptEngine Create(ScriptLanguageEngineCreateRequest request)
        => new LuaScriptEngine(request.Context, request.CancellationToken);
}

/// <summary>
/// Runs Lua with the g.* API of the shared ScriptApi. The chunk's return values
/// become the result's ReturnValues.
/// </summary>
public sealed class LuaScriptEngine : IScriptEngine
{
    /// <summary>
    /// One state serves the whole engine, so globals set by SetVariable or by a script remain for
    /// later ExecuteAsync calls on the same instance.
    /// </summary>
    private readonly LuaState _state = LuaState.Create();
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// The token source of the run in progress, or null between runs; Stop cancels it.
    /// </summary>
    private CancellationTokenSource? _run;

    public LuaScriptEngine(ScriptContext ctx, CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
        _state.OpenStandardLibraries();
        var api = new ScriptApi(ctx);
        var g = new LuaTable();
        // A dotted name such as a.b.c becomes g.a.b.c: each segment but the last reuses an
        // existing subtable or adds a new one, and the last segment holds the function.
        foreach (var name in JsonSerializer.Deserialize<string[]>(api.FunctionNames())!)
        {
            var path = name.Split('.');
            var table = g;
            foreach (var key in path[..^1])
            {
                if (!table[key].TryRead<LuaTable>(out var child)) table[key] = child = new LuaTable();
                table = child;
            }
            // Arguments are joined into a JSON array, so a call with 1 and "x" sends [1,"x"]; the
            // loop's name is captured per iteration, so each function calls its own entry.
            table[path[^1]] = Fn(a => FromJson(api.Call(name, "[" + string.Join(",", a.Select(ToJson)) + "]")));
        }
        _state.Environment["g"] = g;
    }

    public bool SupportsDebugging => false;
    public IScriptDebugger? Debugger => null;

    public async Task<ScriptExecutionResult> ExecuteAsync(string script)
    {
        var started = DateTime.UtcNow;
        // Linked, so either the caller's token or Stop ends the run.
        _run = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
        try
        {
            var results = await _state.DoStringAsync(script, "script", _run.Token);
            // Nil results are dropped, so "return nil, 5" gives one return value; every other
            // value is converted through JSON by ScriptApi.FromJson.
            return new ScriptExecutionResult
            {
                Success = true,
                ReturnValues = results.Where(v => v.Type != LuaValueType.Nil)
                    .Select(v => ScriptApi.FromJson(ToJson(v))!).ToList(),
                Duration = DateTime.UtcNow - started
            };
        }
        catch (Exception ex)
        {
            // Lua errors, cancellation and host failures all come back as an unsuccessful result
            // carrying the exception's message; none is thrown to the caller.
            return new ScriptExecutionResult { Success = false, Error = ex.Message, Duration = DateTime.UtcNow - started };
        }
        finally
        {
            // Cleared, so a Stop after the run has nothing to cancel.
            _run.Dispose();
            _run = null;
        }
    }

    /// <summary>
    /// Null serialises to "null", which sets the global to nil.
    /// </summary>
    public void SetVariable(string name, object? value) => _state.Environment[name] = FromJson(JsonSerializer.Serialize(value));

    public object? GetVariable(string name) => ScriptApi.FromJson(ToJson(_state.Environment[name]));

    public void Stop()
    {
        // The run's finally can dispose the source between the null check and Cancel; that case is
        // swallowed.
        try { _run?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => _run?.Dispose();

    /// <summary>
    /// Cancellation passes through unchanged, so a stopped run ends instead of turning into a
    /// script error.
    /// </summary>
    private static LuaFunction Fn(Func<LuaValue[], LuaValue> body) => new((context, _) =>
    {
        var args = new LuaValue[context.ArgumentCount];
        for (var i = 0; i < args.Length; i++) args[i] = context.GetArgument(i);
        try
        {
            return new(context.Return(body(args)));
        }
        catch (Exception ex) when (ex is not LuaRuntimeException and not OperationCanceledException)
        {
            // A Lua error carrying the host's message, as error(message) raises one.
            throw new LuaRuntimeException(context.State, ex.Message, 1);
        }
    });

    /// <summary>A Lua value as JSON: tables with only 1..n keys become arrays, other tables objects.</summary>
    private static string ToJson(LuaValue value) => (ToNode(value)?.ToJsonString()) ?? "null";

    /// <summary>
    /// Numbers are always read as doubles; nil, functions and other types become JSON null. An
    /// empty table has no array part, so it becomes {} rather than [].
    /// </summary>
    private static JsonNode? ToNode(LuaValue value)
    {
        switch (value.Type)
        {
            case LuaValueType.Boolean: return JsonValue.Create(value.Read<bool>());
            case LuaValueType.Number: return JsonValue.Create(value.Read<double>());
            case LuaValueType.String: return JsonValue.Create(value.Read<string>());
            case LuaValueType.Table:
                var table = value.Read<LuaTable>();
                if (table.HashMapCount == 0 && table.ArrayLength > 0)
                {
                    var array = new JsonArray();
                    for (var i = 1; i <= table.ArrayLength; i++) array.Add(ToNode(table[i]));
                    return array;
                }
                var obj = new JsonObject();
                foreach (var pair in table) obj[pair.Key.ToString()] = ToNode(pair.Value);
                return obj;
            default: return null;
        }
    }

    private static LuaValue FromJson(string json) => FromNode(JsonNode.Parse(json));

    /// <summary>
    /// JSON arrays become 1-based sequence tables, so [a,b] gives t[1]=a and t[2]=b. Null entries
    /// become nil, which leaves holes in the sequence.
    /// </summary>
    private static LuaValue FromNode(JsonNode? node)
    {
        switch (node)
        {
            case null: return LuaValue.Nil;
            case JsonObject obj:
                var table = new LuaTable();
                foreach (var (key, child) in obj) table[key] = FromNode(child);
                return table;
            case JsonArray array:
                var list = new LuaTable();
                for (var i = 0; i < array.Count; i++) list[i + 1] = FromNode(array[i]);
                return list;
            default:
                // A node parsed from text wraps a JsonElement; integers and fractions alike come
                // back as Lua doubles.
                var element = node.GetValue<JsonElement>();
                return element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString()!,
                    JsonValueKind.Number => element.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => LuaValue.Nil
                };
        }
    }
}

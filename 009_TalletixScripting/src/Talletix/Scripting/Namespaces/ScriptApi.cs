using System.ComponentModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// The g.* API the Lua and JavaScript engines share. Each namespace is a class whose public camelCase
/// instance methods are its functions, in Janet's argument order; ScriptApi itself holds the functions
/// called on g (log, wait). Values cross as JSON text, so each engine only converts its own values to
/// and from JSON.
/// </summary>
public sealed class ScriptApi
{
    /// <summary>Every g.* namespace by its path under g ("" for g itself) and the class serving it, in path order.</summary>
    public static IReadOnlyList<(string Path, Type Type)> Namespaces { get; } =
        LoadableTypes()
            .Select(type => (Path: type.GetCustomAttribute<ScriptNamespaceAttribute>()?.Path!, Type: type))
            .Where(n => n.Path != null)
            .Prepend((Path: "", Type: typeof(ScriptApi)))
            .OrderBy(n => n.Path, StringComparer.Ordinal)
            .ToList();

    /// <summary>The assembly's types that load: where no WPF runs, types built on WPF do not.</summary>
    private static IEnumerable<Type> LoadableTypes()
    {
        try { return typeof(ScriptApi).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ScriptContext _ctx;
    private readonly Dictionary<string, (object Target, MethodInfo Method)> _functions = new(StringComparer.Ordinal);

    public ScriptApi(ScriptContext ctx)
    {
        _ctx = ctx;
        var instances = new Dictionary<Type, object> { [typeof(ScriptApi)] = this };
        foreach (var (path, type) in Namespaces)
            foreach (var method in Functions(type))
                _functions[path.Length == 0 ? method.Name : path + "." + method.Name] = (Instance(type, instances), method);
    }

    /// <summary>A namespace's functions: its public instance methods named in camelCase.</summary>
    public static IEnumerable<MethodInfo> Functions(Type type) =>
        type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(method => !method.IsSpecialName && char.IsLower(method.Name[0]))
            .OrderBy(method => method.Name, StringComparer.Ordinal);

    /// <summary>One instance of each namespace per engine; constructors take the context, other namespaces or their defaults.</summary>
    private object Instance(Type type, Dictionary<Type, object> instances)
    {
        if (instances.TryGetValue(type, out var existing)) return existing;
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(ScriptContext) ? _ctx
            : Namespaces.Any(n => n.Type == p.ParameterType) ? Instance(p.ParameterType, instances)
            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        return instances[type] = constructor.Invoke(arguments);
    }

    /// <summary>The full names of every function ("log", "store.put", "workflow.items.get", ...) as a JSON array.</summary>
    public string FunctionNames() => JsonSerializer.Serialize(_functions.Keys);

    /// <summary>
    /// Calls a function with its arguments as a JSON array and returns its result as JSON. Arguments
    /// left off take their defaults; failures are thrown with the function's own message.
    /// </summary>
    public string Call(string name, string argumentsJson)
    {
        var (target, method) = _functions[name];
        var given = JsonDocument.Parse(argumentsJson).RootElement.EnumerateArray().ToArray();
        var parameters = method.GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (i < given.Length && given[i].ValueKind != JsonValueKind.Null) arguments[i] = FromJson(given[i], parameter.ParameterType);
            else if (parameter.HasDefaultValue) arguments[i] = parameter.DefaultValue;
            else
                throw new InvalidOperationException($"{name} requires {parameters.Count(p => !p.IsOptional)} argument(s): {string.Join(", ", parameters.Where(p => !p.IsOptional).Select(p => p.Name))}");
        }

        object? result;
        try
        {
            result = method.Invoke(target, arguments);
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
            }
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        return method.ReturnType == typeof(void) || result is null ? "null" : JsonSerializer.Serialize(result, Json);
    }

    private static object? FromJson(JsonElement value, Type type) =>
        type == typeof(object) || type == typeof(Dictionary<string, object?>) || type == typeof(List<object?>)
            ? FromElement(value)
            : value.Deserialize(type, Json);

    [Description("Writes a line to the console, tagged with the running task.")]
    public void log(string level, string? message = null)
    {
        if (_ctx.TaskId != null) _ctx.ScriptExecutor.LogToConsole(level, message ?? "", _ctx.TaskId);
        else _ctx.ScriptExecutor.LogToConsole(level, message ?? "");
    }

    /// <summary>Sleeps, waking early (with an error) when the run is stopped.</summary>
    [Description("Sleeps for the given milliseconds; wakes early with an error when the run is stopped.")]
    public void wait(int ms) => Task.Delay(ms, _ctx.CancellationToken).GetAwaiter().GetResult();

    /// <summary>A number option of a script's options object, truncated; absent or of another type is null.</summary>
    internal static int? Number(Dictionary<string, object?>? options, string name) =>
        options != null && options.TryGetValue(name, out var value) && value is double number ? (int)number : null;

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
}

/// <summary>Marks a class whose camelCase public methods are the g.* functions under Path ("store", "workflow.items").</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptNamespaceAttribute(string path, string description) : Attribute
{
    public string Path => path;
    public string Description => description;
}

using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Talletix.Mcp.Resources;
using Talletix.Scripting.Namespaces;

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
/// The g.* API that the JavaScript and Lua engines expose, read from the shared ScriptApi
/// namespaces (their camelCase methods and [Description]s), for completion, signature help and the
/// API browser.
/// </summary>
public static class ApiRegistry
{
    /// <summary>Functions called directly on g.</summary>
    public static IReadOnlyList<TsMethod> Methods { get; } = Describe(typeof(ScriptApi), null);

    public static IReadOnlyList<TsNamespace> Namespaces { get; } =
        ScriptApi.Namespaces.Where(n => n.Path.Length > 0)
            .Select(n => new TsNamespace(n.Path, n.Type.GetCustomAttribute<ScriptNamespaceAttribute>()!.Description, Describe(n.Type, n.Path)))
            .ToList();

    /// <summary>The option and result classes the functions take or return, by their properties.</summary>
    public static IReadOnlyList<TsInterface> Interfaces { get; } =
        ScriptApi.Namespaces.SelectMany(n => ScriptApi.Functions(n.Type))
            .SelectMany(m => m.GetParameters().Select(p => p.ParameterType).Append(m.ReturnType))
            .Select(Unwrap).Where(IsInterface).Distinct()
            .Select(type => new TsInterface(type.Name, type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new TsProperty(JsonNamingPolicy.CamelCase.ConvertName(p.Name), Ts(p.PropertyType), Nullable.GetUnderlyingType(p.PropertyType) != null || !p.PropertyType.IsValueType))
                .ToList()))
            .ToList();

    public static IEnumerable<TsMethod> GetAllMethods() => Methods.Concat(Namespaces.SelectMany(n => n.Methods));

    private static List<TsMethod> Describe(Type type, string? path) =>
        ScriptApi.Functions(type).Select(m => new TsMethod(m.Name, path,
            m.GetParameters().Select(p => new TsParameter(p.Name!, Ts(p.ParameterType), p.IsOptional)).ToList(),
            Ts(m.ReturnType), m.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "", typeof(Task).IsAssignableFrom(m.ReturnType))).ToList();

    private static Type Unwrap(Type type) =>
        Nullable.GetUnderlyingType(type) ?? (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>) ? type.GetGenericArguments()[0] : type);

    /// <summary>Classes of the project's own, described as interfaces; everything else is a TypeScript type.</summary>
    private static bool IsInterface(Type type) =>
        type.IsClass && type.Namespace?.StartsWith("Talletix", StringComparison.Ordinal) == true && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);

    private static TsType Ts(Type type)
    {
        type = Unwrap(type);
        return new(IsInterface(type) ? type.Name : TypeScriptGenerator.ToTypeScript(type));
    }
}

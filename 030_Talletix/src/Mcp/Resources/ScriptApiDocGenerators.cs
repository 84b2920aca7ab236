/*
 * Both generators walk the same reflected list from ScriptApiSurface.Read, so the TypeScript
 * declarations and the Lua and Janet guides show the same namespaces and functions in the same
 * order. TypeScriptGenerator maps CLR types to TypeScript recursively. ApiGuideGenerator shares
 * one layout and takes each language's call syntax as a lambda.
 */
using System.Reflection;
using System.Text;
using Talletix.Scripting.Namespaces;

namespace Talletix.Mcp.Resources;

/// <summary>
/// The g.* surface read by reflection from the script API classes: ScriptApi holds the top-level
/// g functions and each [ScriptNamespace] class the functions under its path.
/// </summary>
internal static class ScriptApiSurface
{
    /// <summary>
    /// The namespace with an empty path becomes "g" itself, and a path "a.b" becomes "g.a.b". Each
    /// method list is materialized so it can be read more than once.
    /// </summary>
    public static IReadOnlyList<(string Path, IReadOnlyList<MethodInfo> Methods)> Read() =>
        ScriptApi.Namespaces.Select(n => (n.Path.Length == 0 ? "g" : "g." + n.Path, (IReadOnlyList<MethodInfo>)ScriptApi.Functions(n.Type).ToArray())).ToList();
}

public static class TypeScriptGenerator
{
    /// <summary>
    /// TypeScript declarations for every g.* function with its parameters, optional parameters
    /// marked with "?", and return type.
    /// </summary>
    public static string GenerateWithFullDocs()
    {
        var text = new StringBuilder("// Talletix scripting API (g.*), generated from the script runtime.\n");
        foreach (var (path, methods) in ScriptApiSurface.Read())
        {
            text.Append("declare namespace ").Append(path).Append(" {\n");
            foreach (var method in methods)
            {
                var parameters = method.GetParameters().Select(parameter =>
                    $"{parameter.Name}{(parameter.IsOptional ? "?" : string.Empty)}: {ToTypeScript(parameter.ParameterType)}");
                text.Append("  function ").Append(method.Name).Append('(').Append(string.Join(", ", parameters)).Append("): ")
                    .Append(ToTypeScript(method.ReturnType)).Append(";\n");
            }

            text.Append("}\n\n");
        }

        return text.ToString();
    }

    public static string ToTypeScript(Type type)
    {
        // Nullable is unwrapped first, so int? and int both give "number".
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Task maps to void and Task<T> to a Promise, so Task<string[]> gives "Promise<string[]>".
        if (type == typeof(void) || type == typeof(Task)) return "void";
        if (type == typeof(string)) return "string";
        if (type == typeof(bool)) return "boolean";
        // IsPrimitive also covers char, which therefore maps to "number".
        if (type.IsPrimitive || type == typeof(decimal)) return "number";
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)) return "Promise<" + ToTypeScript(type.GetGenericArguments()[0]) + ">";
        if (type.IsArray) return ToTypeScript(type.GetElementType()!) + "[]";
        // The type itself is added to the candidates because an interface type's GetInterfaces
        // does not list itself. The key type is dropped, so every dictionary renders as
        // Record<string, V>. This check comes before the sequence check because dictionaries also
        // implement IEnumerable of pairs. An object value maps to "any", giving Record<string,
        // any>.
        var dictionary = type.GetInterfaces().Append(type).FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>));
        if (dictionary is not null) return "Record<string, " + ToTypeScript(dictionary.GetGenericArguments()[1]) + ">";
        var sequence = type.GetInterfaces().FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return sequence is not null ? ToTypeScript(sequence.GetGenericArguments()[0]) + "[]" : "any";
    }
}

public static class ApiGuideGenerator
{
    public static string GenerateLuaGuide() => Generate(
        "Lua",
        "Call functions with dot syntax, e.g. g.log(\"INFO\", \"hello\"). Optional arguments may be left off.",
        (path, method, parameters) => $"{path}.{method}({string.Join(", ", parameters)})");

    public static string GenerateJanetGuide() => Generate(
        "Janet",
        "Each function is bound under its full dotted name, e.g. (g.log \"INFO\" \"hello\"). Optional arguments may be left off.",
        (path, method, parameters) => $"({path}.{method}{string.Concat(parameters.Select(parameter => " " + parameter))})");

    private static string Generate(string language, string intro, Func<string, string, IEnumerable<string>, string> formatCall)
    {
        var text = new StringBuilder($"# Talletix {language} scripting API (g.*)\n\n{intro}\n");
        foreach (var (path, methods) in ScriptApiSurface.Read())
        {
            text.Append("\n## ").Append(path).Append("\n\n");
            foreach (var method in methods)
            {
                // Optional parameters are shown in brackets, for example [timeout].
                var parameters = method.GetParameters().Select(parameter => parameter.IsOptional ? $"[{parameter.Name}]" : parameter.Name!);
                // The return type is the CLR type's short Name, not the TypeScript mapping above.
                text.Append("- `").Append(formatCall(path, method.Name, parameters)).Append("` returns ")
                    .Append(method.ReturnType == typeof(void) ? "nothing" : method.ReturnType.Name).Append('\n');
            }
        }

        return text.ToString();
    }
}

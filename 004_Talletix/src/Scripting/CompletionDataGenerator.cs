/*
 * Turns the methods from ApiRegistry.GetAllMethods into editor help: JavaScript and Lua completion
 * items, hover text keyed by full method name, and a name-to-method lookup. Both completion
 * generators pass each method's FullName, signature and the same FormatDescription text, so the
 * two languages get identical entries. Nothing is cached here, so each call walks the registry
 * again and callers must keep the result if they want one copy.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Scripting;

/// <summary>
/// Generates completion data from the API registry instead of hardcoded definitions.
/// </summary>
public static class CompletionDataGenerator
{
    /// <summary>
    /// Generates JavaScript completion items from the API registry.
    /// </summary>
    public static List<JavaScriptCompletionData> GenerateCompletions()
    {
        var completions = new List<JavaScriptCompletionData>();

        foreach (var method in ApiRegistry.GetAllMethods())
        {
            completions.Add(new(
                method.FullName,
                method.ToSignatureString(),
                FormatDescription(method)));
        }

        return completions;
    }

    /// <summary>
    /// Builds the completion description in three parts: the method description, then a Parameters
    /// block only when there are parameters, then a Returns line unless the return type string is
    /// exactly void or Promise&lt;void&gt;. When a parameter's Description is not null, it is
    /// printed in place of its type string.
    /// </summary>
    private static string FormatDescription(TsMethod method)
    {
        var sb = new StringBuilder();
        sb.AppendLine(method.Description);

        if (method.Parameters.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Parameters:");
            foreach (var param in method.Parameters)
            {
                var optional = param.Optional ? " (optional)" : "";
                var typeName = param.Description ?? param.Type.ToTypeString();
                sb.AppendLine($"  {param.Name}: {typeName}{optional}");
            }
        }

        var returnType = method.ReturnType.ToTypeString();
        if (returnType != "void" && returnType != "Promise<void>")
        {
            sb.AppendLine();
            sb.AppendLine($"Returns: {returnType}");
        }

        // AppendLine leaves a newline after the last part, and TrimEnd strips it so the popup has
        // no blank tail.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Generates Lua completion items from the API registry.
    /// </summary>
    public static List<LuaCompletionData> GenerateLuaCompletions()
    {
        var completions = new List<LuaCompletionData>();

        foreach (var method in ApiRegistry.GetAllMethods())
        {
            completions.Add(new(
                method.FullName,
                method.ToSignatureString(),
                FormatDescription(method)));
        }

        return completions;
    }

    /// <summary>
    /// Generates hover documentation dictionary from the API registry.
    /// </summary>
    public static Dictionary<string, string> GenerateHoverDocs()
    {
        var docs = new Dictionary<string, string>();

        foreach (var method in ApiRegistry.GetAllMethods())
        {
            docs[method.FullName] = FormatHoverDoc(method);
        }

        // Add namespace-level docs
        docs["g"] = "Talletix API namespace. Type 'g.' to see available methods.";
        // These assignments run after the method loop and use the indexer, so they overwrite any
        // method entry with the same key instead of throwing.
        docs["g.layout"] = "Document layout API. Methods: single(), horizontal(), vertical(), quad(), grid(), etc.";
        docs["g.clipboard"] = "Clipboard API. Methods: copy(), paste(), copyElement()";
        docs["g.pane"] = "Panel control API. Methods: show(), hide(), toggle(), focus()";

        return docs;
    }

    /// <summary>
    /// Uses the same layout as FormatDescription, but puts the signature first and always prints
    /// each parameter's type string.
    /// </summary>
    private static string FormatHoverDoc(TsMethod method)
    {
        var sb = new StringBuilder();
        sb.AppendLine(method.ToSignatureString());
        sb.AppendLine();
        sb.AppendLine(method.Description);

        if (method.Parameters.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Parameters:");
            foreach (var param in method.Parameters)
            {
                var optional = param.Optional ? " (optional)" : "";
                sb.AppendLine($"  {param.Name}: {param.Type.ToTypeString()}{optional}");
            }
        }

        var returnType = method.ReturnType.ToTypeString();
        if (returnType != "void" && returnType != "Promise<void>")
        {
            sb.AppendLine();
            sb.AppendLine($"Returns: {returnType}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a lookup from full method name to TsMethod for signature help.
    /// </summary>
    public static Dictionary<string, TsMethod> BuildMethodLookup()
    {
        // ToDictionary throws ArgumentException if two methods share a FullName.
        // GenerateHoverDocs, by contrast, keeps the last one.
        return ApiRegistry.GetAllMethods().ToDictionary(m => m.FullName);
    }
}

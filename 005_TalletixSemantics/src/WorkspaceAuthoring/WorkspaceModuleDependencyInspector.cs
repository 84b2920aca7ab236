/*
 * Finds every module a script pulls in and turns each into an exact workspace path. Comments are
 * blanked out first. Specifiers are then gathered from static import/export forms and from
 * require/import() calls, and each call argument must be a single quoted literal. Every specifier
 * is resolved against the importing module's directory. Results are deduplicated by resolved path
 * and returned in ordinal path order. Any failure throws WorkspaceRevisionContractException with a
 * dependency failure code.
 */
using System.Text.RegularExpressions;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>
/// Finds the modules a script imports (static import/export-from, require and import() calls) and
/// resolves them inside the workspace. Only relative literal specifiers with an explicit extension
/// are accepted, so every dependency is exact.
/// </summary>
public static class WorkspaceModuleDependencyInspector
{
    public const int MaximumDependencies = 256;
    /// <summary>
    /// Block comments are matched lazily across lines, and line comments run to the newline. Each
    /// match becomes a space, so the tokens on either side cannot fuse.
    /// </summary>
    private static readonly Regex Comments = new(@"/\*.*?\*/|//[^\n]*", RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 2 is the specifier. The from clause is optional, so bare side-effect imports such as
    /// import "./x.js" are also caught. The backreference requires the same kind of quote to close
    /// the string.
    /// </summary>
    private static readonly Regex StaticForm = new(@"\b(?:import|export)\s*(?:[\w*{}\s,$]*?\s*from\s*)?(['""])([^'""\r\n]*)\1", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the raw argument text up to the first closing parenthesis so that Literal can
    /// decide whether it is a plain string.
    /// </summary>
    private static readonly Regex CallForm = new(@"\b(?:require|import)\s*\(\s*([^)]*?)\s*\)", RegexOptions.CultureInvariant);
    private static readonly Regex Literal = new(@"^(['""])([^'""\r\n]*)\1$", RegexOptions.CultureInvariant);

    public static IReadOnlyList<WorkspaceModuleDependency> Inspect(string modulePath, string text)
    {
        WorkspaceRevisionPortablePath.RequireCanonical(modulePath);
        if (text.Length > WorkspaceAuthoredFileIntakePolicy.MaximumTextFileBytes)
            throw Fail(WorkspaceModuleDependencyFailureCodes.SourceTooLarge);
        var code = Comments.Replace(text, " ");
        var specifiers = StaticForm.Matches(code).Select(match => match.Groups[2].Value).ToList();
        foreach (Match call in CallForm.Matches(code))
        {
            // The whole argument must be one quoted string. For example, require(name) or
            // import("./a" + b) fails as ComputedDependency.
            var literal = Literal.Match(call.Groups[1].Value);
            if (!literal.Success) throw Fail(WorkspaceModuleDependencyFailureCodes.ComputedDependency);
            specifiers.Add(literal.Groups[2].Value);
        }
        // Ordinal sorting gives the same output order on every run. TryAdd keeps the first
        // specifier seen for a path, so "./a.js" and "./b/../a.js" from module "m.js" yield one
        // entry, "a.js".
        var result = new SortedDictionary<string, WorkspaceModuleDependency>(StringComparer.Ordinal);
        foreach (var specifier in specifiers)
        {
            var path = Resolve(modulePath, specifier);
            result.TryAdd(path, new(path, specifier));
            // The check runs after the add, so the limit counts distinct paths: the 257th distinct
            // path throws.
            if (result.Count > MaximumDependencies) throw Fail(WorkspaceModuleDependencyFailureCodes.DependencyLimit);
        }
        return result.Values.ToArray();
    }

    private static string Resolve(string modulePath, string specifier)
    {
        // Bare package names such as "lodash" are rejected here, because they cannot be mapped to
        // a workspace file.
        if (!specifier.StartsWith("./", StringComparison.Ordinal) && !specifier.StartsWith("../", StringComparison.Ordinal))
            throw Fail(WorkspaceModuleDependencyFailureCodes.ExternalDependency);
        if (!(specifier.EndsWith(".js", StringComparison.Ordinal) || specifier.EndsWith(".json", StringComparison.Ordinal)))
            throw Fail(WorkspaceModuleDependencyFailureCodes.AmbiguousDependency);
        // Drops the module's own file name to get its directory. For "src/lib/main.js" that is
        // ["src","lib"]; "../util/x.js" then resolves to "src/util/x.js".
        var segments = modulePath.Split('/')[..^1].ToList();
        foreach (var segment in specifier.Split('/'))
        {
            if (segment == ".") continue;
            if (segment == "..")
            {
                // Climbing above the workspace root fails. For example, "../x.js" from a top-level
                // "main.js" starts with no segments and throws.
                if (segments.Count == 0) throw Fail(WorkspaceModuleDependencyFailureCodes.EscapedDependency);
                segments.RemoveAt(segments.Count - 1);
            }
            else segments.Add(segment);
        }
        // Any joined path that RequireCanonical rejects is reported as ambiguous rather than as a
        // raw contract error.
        try { return WorkspaceRevisionPortablePath.RequireCanonical(string.Join('/', segments)); }
        catch (WorkspaceRevisionContractException) { throw Fail(WorkspaceModuleDependencyFailureCodes.AmbiguousDependency); }
    }

    private static WorkspaceRevisionContractException Fail(string code) => new(code, "A module dependency cannot be proven exactly.");
}

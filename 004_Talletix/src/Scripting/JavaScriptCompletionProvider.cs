using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Windows.Media;

namespace Talletix.Scripting;

/// <summary>
/// Completion data item for JavaScript IntelliSense
/// </summary>
public class JavaScriptCompletionData : ICompletionData
{
    public JavaScriptCompletionData(string text, string signature, string descriptionText)
    {
        Text = text;
        Signature = signature;
        DescriptionText = descriptionText;
    }

    public string Text { get; }
    public string Signature { get; }
    public string DescriptionText { get; }

    public ImageSource? Image => null;

    public object? Content => Text;

    public object? Description => Signature + "\n\n" + DescriptionText;

    public double Priority => 1.0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        textArea.Document.Replace(completionSegment, Text);
    }
}

/// <summary>
/// Provides JavaScript autocomplete suggestions for the Talletix API.
/// Completions are generated from the shared API registry.
/// </summary>
public static class JavaScriptCompletionProvider
{
    /// <summary>
    /// Gets completion items for the 'g.' namespace prefix.
    /// Generated from the API registry with JavaScript language bindings.
    /// </summary>
    private static readonly Lazy<List<JavaScriptCompletionData>> _gCompletions = new(() =>
        CompletionDataGenerator.GenerateCompletions());

    /// <summary>
    /// The completion item for the 'g' namespace itself
    /// </summary>
    private static readonly List<JavaScriptCompletionData> _gNamespace = new()
    {
        new("g", "g", "Talletix API namespace. Type 'g.' to see available methods.")
    };

    /// <summary>
    /// JavaScript keywords and common snippets
    /// </summary>
    private static readonly List<JavaScriptCompletionData> _jsKeywords = new()
    {
        new("main", "async function main() { ... }",
            "REQUIRED: All JavaScript scripts must be wrapped in async function main(). This enables await and debugging support."),
        new("if", "if (condition) { ... }", "Conditional statement"),
        new("for", "for (let i = 0; i < n; i++) { ... }", "For loop"),
        new("while", "while (condition) { ... }", "While loop"),
        new("function", "function name(...) { ... }", "Function declaration"),
        new("const", "const name = value", "Constant declaration"),
        new("let", "let name = value", "Block-scoped variable declaration"),
        new("var", "var name = value", "Variable declaration"),
        new("async", "async function name() { ... }", "Async function declaration"),
        new("await", "await promise", "Await a promise"),
        new("return", "return value", "Return from function"),
        new("true", "true", "Boolean true"),
        new("false", "false", "Boolean false"),
        new("null", "null", "Null value"),
        new("undefined", "undefined", "Undefined value"),
        new("try", "try { ... } catch (e) { ... }", "Try-catch block"),
        new("catch", "catch (e) { ... }", "Catch block"),
        new("throw", "throw new Error(message)", "Throw an exception")
    };

    /// <summary>
    /// Gets completion items for a given prefix
    /// </summary>
    public static System.Collections.Generic.IList<ICompletionData> GetCompletions(string prefix)
    {
        var result = new List<ICompletionData>();

        // Check if user typed 'g.' - then return Talletix API methods
        if (prefix.StartsWith("g.", StringComparison.OrdinalIgnoreCase))
        {
            var searchText = prefix.Substring(2); // Text after "g."
            foreach (var item in _gCompletions.Value)
            {
                // Assumes every registry item's name begins with a two-character "g." prefix; a
                // shorter name would make Substring throw.
                var method = item.Text.Substring(2); // Remove "g." prefix for comparison
                // "g." with nothing after it lists every API method.
                if (string.IsNullOrEmpty(searchText) || method.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(item);
                }
            }
            // After "g." only API methods are offered; keywords never mix in.
            return result;
        }

        // Otherwise, complete general JavaScript keywords and 'g' first-character
        if (string.IsNullOrEmpty(prefix) || "g".StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // 'g' is itself a valid global identifier
            result.AddRange(_gNamespace);
        }
        // An empty prefix returns every keyword.
        foreach (var item in _jsKeywords)
        {
            if (string.IsNullOrEmpty(prefix) || item.Text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// Gets all available completions (for initial popup display)
    /// </summary>
    public static System.Collections.Generic.IList<ICompletionData> GetAllCompletions()
    {
        // Namespace, then API methods, then keywords; all items have equal priority, so this order
        // is what the popup keeps.
        var result = new List<ICompletionData>();
        result.AddRange(_gNamespace);
        result.AddRange(_gCompletions.Value);
        result.AddRange(_jsKeywords);
        return result;
    }

    /// <summary>
    /// Gets method names for signature help lookup.
    /// </summary>
    public static IEnumerable<string> GetMethodNames()
    {
        // Forces the lazy list to be built on first call.
        return _gCompletions.Value.Select(c => c.Text);
    }
}

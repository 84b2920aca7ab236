using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Windows.Media;

namespace Talletix.Scripting;

/// <summary>
/// Completion data item for Lua IntelliSense
/// </summary>
public class LuaCompletionData : ICompletionData
{
    public LuaCompletionData(string text, string signature, string descriptionText)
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
/// Provides Lua autocomplete suggestions for the Talletix API.
/// Completions are generated from the shared API registry.
/// </summary>
public static class LuaCompletionProvider
{
    /// <summary>
    /// Gets completion items for the 'g.' namespace prefix.
    /// Generated from the API registry with Lua language bindings.
    /// </summary>
    private static readonly Lazy<List<LuaCompletionData>> _gCompletions = new(() =>
        CompletionDataGenerator.GenerateLuaCompletions());

    /// <summary>
    /// The completion item for the 'g' namespace itself
    /// </summary>
    private static readonly List<LuaCompletionData> _gNamespace = new()
    {
        new("g", "g", "Talletix API namespace. Type 'g.' to see available methods.")
    };

    /// <summary>
    /// Lua keywords and common snippets
    /// </summary>
    private static readonly List<LuaCompletionData> _luaKeywords = new()
    {
        new("if", "if condition then ... end", "Conditional statement"),
        new("for", "for i = start, end do ... end", "Numeric for loop"),
        new("while", "while condition do ... end", "While loop"),
        new("function", "function name(...) ... end", "Function definition"),
        new("local", "local name = value", "Local variable declaration"),
        new("return", "return value", "Return from function"),
        new("true", "true", "Boolean true"),
        new("false", "false", "Boolean false"),
        new("nil", "nil", "Nil value"),
        new("and", "a and b", "Logical AND operator"),
        new("or", "a or b", "Logical OR operator"),
        new("not", "not a", "Logical NOT operator")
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
                // Assumes each registry name starts with "g."; a shorter name would make Substring
                // throw.
                var method = item.Text.Substring(2); // Remove "g." prefix for comparison
                if (string.IsNullOrEmpty(searchText) || method.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(item);
                }
            }
            // After "g." only API methods are offered, never keywords.
            return result;
        }

        // Otherwise, complete general Lua keywords and 'g' first-character
        if (string.IsNullOrEmpty(prefix) || "g".StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // 'g' is itself a valid global identifier
            result.AddRange(_gNamespace);
        }
        foreach (var item in _luaKeywords)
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
        // Same order as the JavaScript provider: namespace, API methods, keywords.
        var result = new List<ICompletionData>();
        result.AddRange(_gNamespace);
        result.AddRange(_gCompletions.Value);
        result.AddRange(_luaKeywords);
        return result;
    }
}

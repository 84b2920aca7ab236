namespace Talletix.Scripting;

/// <summary>
/// Provides hover documentation for JavaScript Talletix API methods.
/// Documentation is generated from the shared API registry.
/// </summary>
public static class JavaScriptHoverProvider
{
    /// <summary>
    /// Built once, on the first hover, and shared for the rest of the process.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> _documentation = new(() =>
        CompletionDataGenerator.GenerateHoverDocs());

    /// <summary>
    /// Gets documentation for a word if available.
    /// </summary>
    public static string? GetDocumentation(string word)
    {
        // Lookup is exact and case-sensitive; an unknown word returns null.
        _documentation.Value.TryGetValue(word, out var docs);
        return docs;
    }
}

/*
 * Looks up hover documentation for a word in a table built once, on first use; unknown words give
 * null.
 */
using System.Collections.Generic;

namespace Talletix.Scripting;

public static class LuaHoverProvider
{
    private static readonly Lazy<Dictionary<string, string>> _documentation =
        new(() => CompletionDataGenerator.GenerateHoverDocs());

    public static string? GetDocumentation(string word)
    {
        return _documentation.Value.TryGetValue(word, out var doc) ? doc : null;
    }
}

/*
 * Converts HTML to Markdown for scripts, and rethrows any conversion failure as an
 * InvalidOperationException.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.html: HTML conversion through the host's conversion service (HtmlConvert).</summary>
[ScriptNamespace("html", "HTML conversion.")]
public sealed class HtmlNamespace
{
    [Description("Converts HTML to Markdown.")]
    public string toMarkdown(string html)
    {
        try
        {
            return HtmlConvert.ToMarkdown(html);
        }
        catch (Exception ex)
        {
            // Only the message of the failure is kept; the original exception is not attached as
            // the inner exception.
            throw new InvalidOperationException($"HTML to Markdown conversion failed: {ex.Message}");
        }
    }
}

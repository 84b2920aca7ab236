/*
 * Gives scripts g.clipboard, which reads and writes text through the context's clipboard service
 * or, when the context has none, a shared null-object service.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.clipboard: text copy and paste; hosts without a system clipboard keep it in memory.</summary>
[ScriptNamespace("clipboard", "Text copy and paste.")]
public sealed class ClipboardNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Read from the context on every access rather than captured once at construction.
    /// </summary>
    private IClipboardService Clipboard => ctx.Clipboard ?? NullClipboardService.Instance;

    [Description("Puts the text on the clipboard; returns true.")]
    public bool copy(string text)
    {
        Clipboard.SetText(text);
        return true;
    }

    [Description("The clipboard's text, or null.")]
    public string? paste() => Clipboard.GetText();

    [Description("Copies the outer HTML of the first element matching the CSS selector; returns true.")]
    public bool copyElement(string selector)
    {
        ScriptClipboardHelpers.CopyElementHtml(Clipboard, ctx, selector);
        return true;
    }
}

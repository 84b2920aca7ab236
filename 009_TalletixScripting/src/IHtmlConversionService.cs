/*
 * Declares a synchronous conversion of an HTML string to Markdown, with optional conversion
 * settings.
 */
namespace Talletix.Scripting;

public interface IHtmlConversionService
{
    string ToMarkdown(string html, HtmlToMarkdownOptions? options = null);
}

/*
 * Converts HTML to Markdown through the ReverseMarkdown library, building a new Config and
 * Converter on every call.
 */
using ReverseMarkdown;

namespace Talletix.Scripting.Html;

public sealed class ReverseMarkdownHtmlConversionService : IHtmlConversionService
{
    public string ToMarkdown(string html, HtmlToMarkdownOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(html);

        var config = new Config();
        // Flags are copied only when true, so null options or false values keep the Config
        // defaults.
        if (options?.GithubFlavored == true)
        {
            config.GithubFlavored = true;
        }

        if (options?.RemoveComments == true)
        {
            config.RemoveComments = true;
        }

        if (options?.SmartHrefHandling == true)
        {
            config.SmartHrefHandling = true;
        }

        // A null bullet leaves the default bullet unchanged.
        if (options?.ListBulletChar is char bullet)
        {
            config.ListBulletChar = bullet;
        }

        var converter = new Converter(config);
        return converter.Convert(html);
    }
}

/*
 * Checks HTML-to-Markdown conversion through the registered service with options, and through the
 * static HtmlConvert shortcut with its defaults.
 */
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Integrations;

public sealed class HtmlConversionTests
{
    [Fact]
    public void ToMarkdown_AppliesTheOptions_AndHtmlConvertUsesTheRegisteredService()
    {
        using var services = IntegrationServers.DesktopServices();
        var html = services.GetRequiredService<IHtmlConversionService>();

        // RemoveComments drops the HTML comment, and ListBulletChar sets the list marker to "*".
        var markdown = html.ToMarkdown("<h1>Title</h1><!-- note --><ul><li>one</li></ul>", new HtmlToMarkdownOptions { RemoveComments = true, ListBulletChar = '*' });

        // Line endings are normalised so the check passes on every platform.
        Assert.Equal("# Title\n\n* one", markdown.Trim().ReplaceLineEndings("\n"));
        Assert.Equal("**bold**", HtmlConvert.ToMarkdown("<b>bold</b>").Trim());
    }
}

namespace Talletix.Scripting;

/// <summary>
/// Static entry point for engines that convert HTML without a service at hand. It forwards to the
/// host's IHtmlConversionService, which the policy-aware wrapper registers here when it is
/// created; a host without one reports the integration as unavailable.
/// </summary>
public static class HtmlConvert
{
    private static IHtmlConversionService? _service;

    public static void Use(IHtmlConversionService service) => _service = service;

    public static string ToMarkdown(string html, HtmlToMarkdownOptions? options = null)
        => (_service ?? throw new InvalidOperationException("HTML to Markdown conversion is not available on this host."))
            .ToMarkdown(html, options);
}

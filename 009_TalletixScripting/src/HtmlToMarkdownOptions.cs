namespace Talletix.Scripting;

/// <summary>
/// Optional HTML to Markdown settings; every flag off and no bullet leaves the converter's
/// defaults.
/// </summary>
public sealed class HtmlToMarkdownOptions
{
    public bool GithubFlavored { get; init; }
    public bool RemoveComments { get; init; }
    public bool SmartHrefHandling { get; init; }
    public char? ListBulletChar { get; init; }
}

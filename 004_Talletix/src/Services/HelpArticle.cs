/*
 * Plain data for one help article. Each string starts empty and both related-item arrays start
 * empty, so a new instance holds no nulls.
 */
namespace Talletix.Services;

public class HelpArticle
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string BaseResourceName { get; set; } = ""; // e.g. "ConceptGettingStarted"
    public string[] RelatedPanes { get; set; } = Array.Empty<string>();
    public string[] RelatedArticles { get; set; } = Array.Empty<string>();
}

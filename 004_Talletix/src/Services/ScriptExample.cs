/*
 * Plain data for one script example. Difficulty and EstimatedTime hold display text, and a new
 * instance starts with empty strings and an empty Prerequisites array rather than null.
 */
namespace Talletix.Services;

public class ScriptExample
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string Difficulty { get; set; } = ""; // Beginner, Intermediate, Advanced
    public string EstimatedTime { get; set; } = ""; // 2 minutes, 5 minutes
    public string BaseResourceName { get; set; } = ""; // e.g. "ExampleBasicNavigation"
    public string[] Prerequisites { get; set; } = Array.Empty<string>();
}

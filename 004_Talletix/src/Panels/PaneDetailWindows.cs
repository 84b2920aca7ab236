using System.Windows.Media.Imaging;

namespace Talletix.Panels;

/// <summary>Frame thumbnail for the preview strip.</summary>
public class FrameThumbnail
{
    public BitmapImage? Image { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>ViewModel for an extraction result item in the tabular grid.</summary>
public class ExtractionItemViewModel
{
    public int Index { get; set; }
    public Dictionary<string, object?> Fields { get; set; } = new();
    public string? RawOcrText { get; set; }
    /// <summary>
    /// Example: an Index of 3 shows as "#3".
    /// </summary>
    public string DisplayIndex => $"#{Index}";
    public bool HasFields => Fields.Count > 0;
    /// <summary>
    /// An empty string counts the same as null, so neither shows the raw OCR section.
    /// </summary>
    public bool HasRawOcr => !string.IsNullOrEmpty(RawOcrText);

    /// <summary>Fields formatted for display in the item card.</summary>
    public IEnumerable<KeyValuePair<string, string>> DisplayFields =>
        Fields.Select(f => new KeyValuePair<string, string>(
            FormatFieldName(f.Key),
            f.Value?.ToString() ?? ""));

    /// <summary>
    /// Example: "userID" becomes "user ID", then "user id", then "User Id". "order_id" becomes
    /// "Order Id". Lowercasing first is needed because ToTitleCase leaves all-caps words as they
    /// are.
    /// </summary>
    private static string FormatFieldName(string key)
    {
        // Convert camelCase/snake_case to Title Case
        var spaced = System.Text.RegularExpressions.Regex.Replace(key, "([a-z])([A-Z])", "$1 $2");
        spaced = spaced.Replace("_", " ");
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(spaced.ToLower());
    }
}

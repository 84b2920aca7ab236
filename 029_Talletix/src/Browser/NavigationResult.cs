namespace Talletix.Browser;

/// <summary>What PageNavigationService found on a page: its elements in document order and its forms.</summary>
public sealed class NavigationResult
{
    public List<DetectedElement> Elements { get; set; } = [];
    public List<DetectedForm> Forms { get; set; } = [];
}

/// <summary>A form and its fields. Name is the form's name, id or action, whichever is set first.</summary>
public sealed class DetectedForm
{
    public string Name { get; set; } = "";
    public List<DetectedFormField> Fields { get; set; } = [];
}

/// <summary>Label is the field's label text, aria-label, placeholder or name; Type its input type or tag.</summary>
public sealed class DetectedFormField
{
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
}

using System.ComponentModel;

namespace Talletix.Panels;

/// <summary>ViewModel for a single prompt editor section.</summary>
public class PromptEditorViewModel : INotifyPropertyChanged
{
    /// <summary>Setting key for this prompt (e.g. "prompt.extraction.system").</summary>
    public string Key { get; set; } = "";

    /// <summary>Display label for the section header.</summary>
    public string Label { get; set; } = "";

    /// <summary>Which model key this prompt belongs to (e.g. "llm", "embed").</summary>
    public string ModelKey { get; set; } = "";

    /// <summary>Display name for which model this prompt is for.</summary>
    public string ModelName { get; set; } = "";

    /// <summary>The editable prompt text.</summary>
    private string _promptText = "";
    /// <summary>
    /// This is the only property that notifies. Restoring defaults has to go through this setter
    /// with DefaultPrompt so the editor refreshes.
    /// </summary>
    public string PromptText
    {
        get => _promptText;
        // The event fires on every assignment, even when the text is unchanged.
        set { _promptText = value; PropertyChanged?.Invoke(this, new(nameof(PromptText))); }
    }

    /// <summary>Default prompt text for Restore Defaults.</summary>
    public string DefaultPrompt { get; set; } = "";

    /// <summary>
    /// Key, Label, ModelKey, ModelName and DefaultPrompt raise no change events.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}

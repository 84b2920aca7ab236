using System.ComponentModel;

namespace Talletix.Panels;

/// <summary>ViewModel for a single model selector row in the settings panel.</summary>
public class ModelSelectorViewModel : INotifyPropertyChanged
{
    /// <summary>Setting key (e.g. "ocr", "llm", "whisper").</summary>
    public string Key { get; set; } = "";

    /// <summary>Display label shown next to the combo box.</summary>
    public string Label { get; set; } = "";

    /// <summary>Named models available for this capability.</summary>
    public List<ModelInfo> AvailableModels { get; set; } = new();

    /// <summary>
    /// Stays null until something assigns a model; it is not defaulted to the first entry of
    /// AvailableModels.
    /// </summary>
    private ModelInfo? _selectedModel;
    /// <summary>Currently selected model.</summary>
    public ModelInfo? SelectedModel
    {
        get => _selectedModel;
        // The event fires on every set, even when the same model is assigned again.
        set { _selectedModel = value; PropertyChanged?.Invoke(this, new(nameof(SelectedModel))); }
    }

    /// <summary>
    /// Only SelectedModel raises change notifications, so later edits to Key, Label or
    /// AvailableModels are not seen by bindings.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A named model option.</summary>
public class ModelInfo
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Short description of the model.</summary>
    public string Description { get; set; } = "";

    /// <summary>Returns the display name.</summary>
    public override string ToString() => Name;
}

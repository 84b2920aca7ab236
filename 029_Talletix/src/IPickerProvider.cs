namespace Talletix;

/// <summary>
/// Provides element picker capabilities for the scripting system.
/// </summary>
public interface IPickerProvider
{
    /// <summary>
    /// This is raised for a selection made while picker mode is enabled.
    /// </summary>
    event EventHandler<global::PickerSelectionEventArgs>? PickerElementSelected;

    Task EnablePickerModeAsync();

    Task DisablePickerModeAsync();

    Task SelectParentAsync();
}

namespace Talletix.Services
{
    /// <summary>
    /// Provides programmatic control over tool-pane visibility.
    /// </summary>
    public interface IPaneManager
    {
        /// <summary>Bring a named pane into view.</summary>
        void ShowPane(string paneName);

        /// <summary>Hide a named pane.</summary>
        void HidePane(string paneName);

        /// <summary>Toggle visibility of a pane by name.</summary>
        void TogglePane(string paneName);

        /// <summary>Move focus to a named pane.</summary>
        void FocusPane(string paneName);
    }
}

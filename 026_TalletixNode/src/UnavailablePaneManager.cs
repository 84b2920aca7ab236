using System;
using Talletix.Services;

namespace Talletix.Node
{
    /// <summary>
    /// Headless Node does not own desktop shell panes. Surface pane-specific automation
    /// requests loudly instead of silently reporting a false success.
    /// </summary>
    public sealed class UnavailablePaneManager : IPaneManager
    {
        /// <summary>
        /// Every pane call throws, whatever the name, so pane actions fail instead of reporting
        /// success.
        /// </summary>
        public void ShowPane(string paneName) => ThrowUnavailable(paneName);
        public void HidePane(string paneName) => ThrowUnavailable(paneName);
        public void TogglePane(string paneName) => ThrowUnavailable(paneName);
        public void FocusPane(string paneName) => ThrowUnavailable(paneName);

        private static void ThrowUnavailable(string paneName)
        {
            // A blank name is shown as "<empty>" so the message still names what was asked.
            var requested = string.IsNullOrWhiteSpace(paneName) ? "<empty>" : paneName;
            throw new InvalidOperationException(
                $"Pane operations are not available in Talletix Node. Requested pane '{requested}' belongs to the Talletix Complete desktop shell; use Talletix Complete or talletix-observer for pane UI.");
        }
    }
}

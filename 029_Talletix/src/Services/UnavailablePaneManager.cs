namespace Talletix.Services;

/// <summary>
/// The pane manager of hosts without the desktop shell's panes: every pane call fails loudly
/// rather than reporting a success that did nothing. The desktop app registers its own after the
/// shared runtime registration.
/// </summary>
public sealed class UnavailablePaneManager : IPaneManager
{
    public void ShowPane(string paneName) => ThrowUnavailable(paneName);
    public void HidePane(string paneName) => ThrowUnavailable(paneName);
    public void TogglePane(string paneName) => ThrowUnavailable(paneName);
    public void FocusPane(string paneName) => ThrowUnavailable(paneName);

    private static void ThrowUnavailable(string paneName)
    {
        var requested = string.IsNullOrWhiteSpace(paneName) ? "<empty>" : paneName;
        throw new InvalidOperationException(
            $"Pane operations are not available in this host. Requested pane '{requested}' belongs to the Talletix desktop shell.");
    }
}

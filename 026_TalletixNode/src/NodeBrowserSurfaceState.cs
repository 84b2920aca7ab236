/*
 * Holds a visibility flag that starts as visible and raises VisibilityChanged only when SetVisible
 * actually changes it.
 */
using System;

namespace Talletix.Node;

public sealed class NodeBrowserSurfaceState
{
    private bool _visible = true;

    public bool IsVisible => _visible;

    public event Action<bool>? VisibilityChanged;

    public void SetVisible(bool visible)
    {
        if (_visible == visible)
        {
            return;
        }

        _visible = visible;
        VisibilityChanged?.Invoke(visible);
    }
}

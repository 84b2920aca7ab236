using System.Windows;
using System.Windows.Input;

namespace Talletix.Input;

/// <summary>
/// App-wide keyboard shortcuts: gestures registered here run in every window of the app once
/// Start has hooked the key events, before the focused control sees the key.
/// </summary>
public sealed class KeyboardManager
{
    private readonly Dictionary<(Key Key, ModifierKeys Modifiers), Action> _shortcuts = new();
    private bool _started;

    /// <summary>Registering the same gesture again replaces its action.</summary>
    public void Register(Key key, ModifierKeys modifiers, Action action) => _shortcuts[(key, modifiers)] = action;

    public bool Unregister(Key key, ModifierKeys modifiers) => _shortcuts.Remove((key, modifiers));

    public void Start()
    {
        if (_started) return;
        _started = true;
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        // With Alt held, WPF reports the key as System; the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (_shortcuts.TryGetValue((key, Keyboard.Modifiers), out var action))
        {
            action();
            e.Handled = true;
        }
    }
}

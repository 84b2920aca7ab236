using Talletix.Actions;

namespace Talletix.Input;

/// <summary>
/// Interface for the input service that performs native mouse and keyboard
/// operations via CDP browser coordinates.
/// </summary>
public interface IInputService
{
    /// <summary>
    /// Executes an action step via native input using browser coordinates.
    /// </summary>
    Task ExecuteStepAsync(ActionStep step);

    /// <summary>
    /// Performs a mouse click at the specified browser coordinates.
    /// </summary>
    Task ClickAsync(int x, int y, MouseButton button = MouseButton.Left, int clickCount = 1, InputClickMode mode = InputClickMode.Real);

    /// <summary>
    /// Double-clicks at the specified browser coordinates.
    /// </summary>
    Task DoubleClickAsync(int x, int y);

    /// <summary>
    /// Moves the mouse to the specified browser coordinates.
    /// </summary>
    Task MoveMouseAsync(int x, int y);

    /// <summary>
    /// Types text using keyboard input.
    /// </summary>
    Task TypeTextAsync(string text);

    /// <summary>
    /// Presses a key with optional modifiers.
    /// </summary>
    Task PressKeyAsync(string key, KeyModifiers modifiers = KeyModifiers.None);

    /// <summary>
    /// Presses a key without releasing.
    /// </summary>
    Task KeyDownAsync(string key, KeyModifiers modifiers = KeyModifiers.None);

    /// <summary>
    /// Releases a key.
    /// </summary>
    Task KeyUpAsync(string key, KeyModifiers modifiers = KeyModifiers.None);

    /// <summary>
    /// Performs a native scroll at the specified browser position.
    /// </summary>
    Task ScrollAsync(int x, int y, int deltaX, int deltaY);

    // ========== Hybrid Methods (JS coordinates + Native input) ==========

    /// <summary>
    /// Clicks an element by finding its coordinates via JS, then clicking natively.
    /// </summary>
    Task ClickElementAsync(string selector, string selectorType = "css", InputClickMode mode = InputClickMode.Real);

    /// <summary>
    /// Types text into an element by finding its coordinates via JS, clicking to focus,
    /// then typing with native keyboard input.
    /// </summary>
    Task TypeIntoElementAsync(string selector, string selectorType, string text);
}

/// <summary>
/// Mouse button to use for clicking.
/// </summary>
public enum MouseButton
{
    /// <summary>
    /// Left is the default button for ClickAsync.
    /// </summary>
    Left,
    Middle,
    Right
}

/// <summary>
/// Keyboard modifiers.
/// </summary>
[Flags]
public enum KeyModifiers
{
    /// <summary>
    /// The values are single bits, so modifiers combine with bitwise OR; for example Ctrl plus
    /// Shift is 2 | 8 = 10.
    /// </summary>
    None = 0,
    /// <summary>
    /// Shift is 8 and Alt is 1, so the numeric order differs from the declaration order. Keep these
    /// values as they are, because they form a bitmask.
    /// </summary>
    Shift = 8,
    Ctrl = 2,
    Alt = 1,
    Meta = 4
}

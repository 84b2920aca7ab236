namespace Talletix.Input;

/// <summary>
/// Default is zero, so an unset InputClickMode value means Default.
/// </summary>
public enum InputClickMode
{
    Default = 0,
    Human = 1
}

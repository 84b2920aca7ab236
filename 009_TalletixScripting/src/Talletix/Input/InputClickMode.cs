namespace Talletix.Input;

/// <summary>
/// Default is zero, so an unset InputClickMode value means Default.
/// </summary>
public enum InputClickMode
{
    Default = 0,
    Human = 1,
    // Older names for Default: a plain, direct click without human-like motion.
    Real = Default,
    Direct = Default,
    Standard = Default
}

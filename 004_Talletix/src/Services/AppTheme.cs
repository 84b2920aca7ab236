namespace Talletix.Services;

/// <summary>The UI themes; stored by name in the "Theme" app setting.</summary>
public enum AppTheme { Light, Dark }

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Talletix.Services;

/// <summary>
/// Tracks the current UI theme, resolves the theme ResourceDictionary location and updates the
/// native title bar to match.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public static class ThemeService
{
    /// <summary>
    /// Defaults to the first AppTheme member until SetCurrentTheme is called.
    /// </summary>
    public static AppTheme CurrentTheme { get; private set; }

    public static void SetCurrentTheme(AppTheme theme) => CurrentTheme = theme;

    public static bool IsDark => CurrentTheme == AppTheme.Dark;

    /// <summary>
    /// A relative URI, resolved against whatever loads the dictionary.
    /// </summary>
    public static Uri GetThemeDictionaryUri(AppTheme theme) =>
        new($"Themes/{(theme == AppTheme.Dark ? "DarkTheme.xaml" : "LightTheme.xaml")}", UriKind.Relative);

    // DWMWA_USE_IMMERSIVE_DARK_MODE = 20 on Windows 10 build 1809+.
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void ApplyTitleBarTheme(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Before the window is shown there is no handle, so the call is skipped; it must be
        // repeated after SourceInitialized or on each theme change.
        if (hwnd == IntPtr.Zero) return;
        int dark = IsDark ? 1 : 0;
        // The HRESULT is ignored, so older Windows builds that reject attribute 20 just leave the
        // title bar unchanged.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }
}

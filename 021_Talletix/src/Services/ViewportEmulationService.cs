using System.Globalization;

namespace Talletix.Services;

/// <summary>
/// Device-emulation helpers shared by the viewport runtime and the WebView emulation layer.
/// </summary>
public sealed partial class ViewportEmulationService
{
    /// <summary>Formats a device scale factor without trailing zeros, e.g. 2 → "2", 1.5 → "1.5".</summary>
    public static string FormatDeviceScaleFactor(double deviceScaleFactor)
        => deviceScaleFactor.ToString("0.##", CultureInfo.InvariantCulture);
}

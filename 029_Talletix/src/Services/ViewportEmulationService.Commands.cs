using System.Text.Json;
using Talletix.Data;

namespace Talletix.Services;

/// <summary>One DevTools protocol call of a viewport emulation plan.</summary>
public sealed record ViewportEmulationCommand(string Method, string ParametersJson);

public sealed partial class ViewportEmulationService
{
    /// <summary>
    /// The user agent sent while a mobile preset is emulated; an empty override restores the
    /// browser's own.
    /// </summary>
    public const string MobileUserAgent =
        "Mozilla/5.0 (Linux; Android 14; Pixel 8) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0.0.0 Mobile Safari/537.36";

    /// <summary>
    /// The CDP calls that put a tab into the preset's emulated device: device metrics (drawn at
    /// visualScale), touch and user agent. Presets that are not device emulation (native and
    /// desktop-fit, which scale by zoom instead) get the plan that clears all three.
    /// </summary>
    public IReadOnlyList<ViewportEmulationCommand> BuildCommandPlan(ViewportPreset preset, double visualScale)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (preset.IsNative || preset.Mode != ViewportMode.DeviceEmulation)
        {
            return
            [
                new("Emulation.clearDeviceMetricsOverride", "{}"),
                new("Emulation.setTouchEmulationEnabled", Json(new { enabled = false })),
                new("Emulation.setUserAgentOverride", Json(new { userAgent = "" }))
            ];
        }

        // A scale outside (0, 1] or not a number draws at full size.
        var scale = double.IsFinite(visualScale) && visualScale > 0 ? Math.Min(visualScale, 1.0) : 1.0;
        return
        [
            new("Emulation.setDeviceMetricsOverride", Json(new
            {
                width = preset.Width,
                height = preset.Height,
                deviceScaleFactor = preset.DeviceScaleFactor,
                mobile = preset.Mobile,
                scale = Math.Round(scale, 3, MidpointRounding.AwayFromZero)
            })),
            preset.Touch
                ? new("Emulation.setTouchEmulationEnabled", Json(new { enabled = true, maxTouchPoints = 5 }))
                : new("Emulation.setTouchEmulationEnabled", Json(new { enabled = false })),
            new("Emulation.setUserAgentOverride", Json(new { userAgent = preset.Mobile ? MobileUserAgent : "" }))
        ];
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);
}

/*
 * Describes named browser viewport sizes and how each is applied: the native size, a desktop fit,
 * or device emulation with a scale factor and mobile and touch flags. A shared Native instance and
 * a fixed preset list are built once. Two lookups search that list by width and height and return
 * the first match in list order, or null when nothing matches.
 */
namespace Talletix.Data;

public class ViewportPreset
{
    /// <summary>
    /// Builds a sized preset with IsNative always false. By default it uses DesktopFit at scale 1.0
    /// with no mobile or touch emulation, which is what the desktop entries in CommonPresets rely
    /// on.
    /// </summary>
    public ViewportPreset(string name, int width, int height, ViewportMode mode = ViewportMode.DesktopFit, double deviceScaleFactor = 1.0, bool mobile = false, bool touch = false)
    {
        Name = name;
        Width = width;
        Height = height;
        IsNative = false;
        Mode = mode;
        DeviceScaleFactor = deviceScaleFactor;
        Mobile = mobile;
        Touch = touch;
    }

    /// <summary>
    /// Builds the single Native instance with zero width and height, while Mobile and Touch keep
    /// their default of false.
    /// </summary>
    private ViewportPreset()
    {
        Name = "Native";
        Width = 0;
        Height = 0;
        IsNative = true;
        Mode = ViewportMode.Native;
        DeviceScaleFactor = 1.0;
    }

    public string Name { get; }
    public int Width { get; }
    public int Height { get; }
    public bool IsNative { get; }
    public ViewportMode Mode { get; }
    public double DeviceScaleFactor { get; }
    public bool Mobile { get; }
    public bool Touch { get; }

    /// <summary>
    /// For example, the Full HD entry shows as "Full HD (1920×1080)", while Native ignores its zero
    /// size and shows a fixed label.
    /// </summary>
    public string DisplayName => IsNative ? "Native (Auto)" : $"{Name} ({Width}×{Height})";

    /// <summary>
    /// This must stay declared above CommonPresets. Static initializers run in source order, so
    /// moving it below would put null at the head of the list.
    /// </summary>
    public static ViewportPreset Native { get; } = new();

    public static IReadOnlyList<ViewportPreset> CommonPresets { get; } = new List<ViewportPreset>
    {
        Native,
        new ViewportPreset("4K UHD", 3840, 2160),
        new ViewportPreset("QHD", 2560, 1440),
        new ViewportPreset("Full HD", 1920, 1080),
        new ViewportPreset("HD+", 1600, 900),
        new ViewportPreset("HD", 1366, 768),
        new ViewportPreset("WXGA+", 1440, 900),
        new ViewportPreset("WXGA", 1280, 800),
        new ViewportPreset("720p", 1280, 720),
        new ViewportPreset("SXGA", 1280, 1024),
        new ViewportPreset("XGA", 1024, 768),
        new ViewportPreset("SVGA", 800, 600),
        // Tablets
        new ViewportPreset("Tablet Landscape", 1024, 768, ViewportMode.DeviceEmulation, deviceScaleFactor: 2.0, mobile: true, touch: true),
        new ViewportPreset("Tablet Portrait", 768, 1024, ViewportMode.DeviceEmulation, deviceScaleFactor: 2.0, mobile: true, touch: true),
        // Phones
        new ViewportPreset("Mobile L", 425, 896, ViewportMode.DeviceEmulation, deviceScaleFactor: 3.0, mobile: true, touch: true),
        new ViewportPreset("Mobile M", 375, 812, ViewportMode.DeviceEmulation, deviceScaleFactor: 3.0, mobile: true, touch: true),
        new ViewportPreset("Mobile S", 320, 568, ViewportMode.DeviceEmulation, deviceScaleFactor: 2.0, mobile: true, touch: true),
    };

    public override string ToString() => DisplayName;

    /// <summary>
    /// Because the list is searched in order, 1024×768 yields XGA rather than Tablet Landscape,
    /// which appears later in the list.
    /// </summary>
    public static ViewportPreset? FindByDimensions(int width, int height)
    {
        if (width == 0 && height == 0)
            return Native;
        return CommonPresets.FirstOrDefault(p => p.Width == width && p.Height == height);
    }

    public static ViewportPreset? FindDesktopFitByDimensions(int width, int height)
    {
        if (width == 0 && height == 0)
            return Native;
        // Skipping emulated presets means 768×1024 finds nothing here, even though
        // FindByDimensions returns Tablet Portrait for it.
        return CommonPresets.FirstOrDefault(p => p.Mode == ViewportMode.DesktopFit && p.Width == width && p.Height == height);
    }
}

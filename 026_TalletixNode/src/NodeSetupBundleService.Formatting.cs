using System.Globalization;

namespace Talletix.Node;

public sealed partial class NodeSetupBundleService
{
    /// <summary>
    /// How a value reads in the preview's change list: numbers in the invariant culture, switches
    /// as on/off, and a blank text as "(empty)" so a cleared value stays visible.
    /// </summary>
    private static string FormatValue<T>(T value) => value switch
    {
        null => "(none)",
        string text => text.Length == 0 ? "(empty)" : text,
        bool flag => flag ? "on" : "off",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };
}

using System.Runtime.InteropServices;

namespace Talletix.Enterprise.Node.Launcher;

public sealed partial class BrowserDiscoveryShortcut
{
    /// <summary>The Windows shell's link object (CLSID_ShellLink); created through COM, it implements IShellLinkW and IPersistFile.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}

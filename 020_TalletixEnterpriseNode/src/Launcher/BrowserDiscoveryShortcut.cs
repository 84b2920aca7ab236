/*
 * Reads and writes Windows shell shortcut files through the shell's IShellLinkW COM interface,
 * loading and saving them via IPersistFile. Read copies a shortcut's target, arguments, working
 * directory, description and show command into an immutable object, while Write builds and saves a
 * new shortcut from strings. Each call creates its own COM object and releases it in a finally
 * block, so no COM object outlives the call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Talletix.Enterprise.Node.Launcher;

public sealed partial class BrowserDiscoveryShortcut
{
    public string Target { get; private set; }

    public string Arguments { get; private set; }

    public string Directory { get; private set; }

    public string Description { get; private set; }

    public int ShowCommand { get; private set; }

    private BrowserDiscoveryShortcut(IShellLinkW link)
    {
        // One 32,768-character buffer is reused for each string field and cleared between reads,
        // and Complete checks each result against the buffer's capacity.
        var buffer = new StringBuilder(32_768);
        link.GetPath(buffer, buffer.Capacity, IntPtr.Zero, 0x0004);
        Target = Complete(buffer);
        buffer.Clear();
        link.GetArguments(buffer, buffer.Capacity);
        Arguments = Complete(buffer);
        buffer.Clear();
        link.GetWorkingDirectory(buffer, buffer.Capacity);
        Directory = Complete(buffer);
        buffer.Clear();
        link.GetDescription(buffer, buffer.Capacity);
        Description = Complete(buffer);
        link.GetShowCmd(out var show);
        ShowCommand = show;
    }

    /// <summary>
    /// Treats a result that comes within one character of the capacity as possibly truncated and
    /// throws instead of returning it: with a capacity of 32,768, a 32,767-character value is
    /// rejected and 32,766 characters pass.
    /// </summary>
    private static string Complete(StringBuilder buffer)
    {
        if (buffer.Length >= buffer.Capacity - 1)
        {
            throw new InvalidOperationException(
                "The shortcut exceeds its bounded read capacity.");
        }
        return buffer.ToString();
    }

    public static BrowserDiscoveryShortcut Read(string path)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)link)
                .Load(path, 0);
            // The constructor copies every field into managed strings before the finally block
            // releases the COM object, so the returned object no longer needs it.
            return new BrowserDiscoveryShortcut(link);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    public static void Write(string path, string target, string arguments,
        string directory, string description)
    {
        // The combined size is checked before any COM object is created; a 20,000-character target
        // with 9,997 characters of arguments gives 30,001 and throws.
        if (target.Length + arguments.Length + 4 > 30_000)
        {
            throw new ArgumentException("The launch command exceeds its supported size.");
        }
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetArguments(arguments);
            link.SetWorkingDirectory(directory);
            link.SetDescription(description);
            link.SetShowCmd(7);
            // The shortcut's icon is taken from index 0 of the target itself.
            link.SetIconLocation(target, 0);
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)link)
                .Save(path, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// Method order must match the COM interface's vtable layout, so members this class never
    /// calls, such as the hotkey and ID-list methods, still have to stay in place.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
            int capacity, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description,
            int capacity);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory,
            int capacity);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments,
            int capacity);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
            int capacity, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}

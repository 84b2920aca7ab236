using Microsoft.Win32;

namespace Talletix.Node;

/// <summary>
/// Starts the node with Windows through the current user's Run key. Other systems have no such
/// key, so the entry reads as off there and cannot be turned on.
/// </summary>
public sealed class RegistryNodeStartupRegistration : INodeStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TalletixNode";

    /// <summary>
    /// The quoted path of this program, started minimized to the tray.
    /// </summary>
    public string StartupCommand => $"\"{Environment.ProcessPath}\" --start-minimized";

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        return key?.GetValue(ValueName) is string command && command.Length > 0;
    }

    public void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Starting Talletix Node at login needs Windows.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
        if (enabled)
        {
            key.SetValue(ValueName, StartupCommand);
        }
        else
        {
            key.DeleteValue(ValueName, false);
        }
    }
}

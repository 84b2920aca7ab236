namespace Talletix;

/// <summary>
/// Decides whether a navigation of a tab that has a registered policy may proceed.
/// </summary>
public interface IBrowserNavigationPolicy
{
    /// <summary>
    /// Returns true to permit the navigation, false to block it.
    /// </summary>
    bool IsNavigationAllowed(string url);
}

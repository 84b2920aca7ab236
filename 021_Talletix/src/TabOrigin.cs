namespace Talletix;

public enum TabOrigin
{
    /// <summary>
    /// Records who opened a tab, which defaults to User.
    /// </summary>
    User,
    Mcp,
    Script,
    /// <summary>Opened by a page's own navigation (window.open, target links); the domain policy applies.</summary>
    SiteNavigation,
    // The names the Janet engine (UserScript) and the enterprise node (Scripted) use for Script.
    UserScript = Script,
    Scripted = Script
}

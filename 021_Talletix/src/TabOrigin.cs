namespace Talletix;

public enum TabOrigin
{
    /// <summary>
    /// Records who opened a tab, which defaults to User.
    /// </summary>
    User,
    Mcp,
    Script,
    // The names the Janet engine (UserScript) and the enterprise node (Scripted) use for Script.
    UserScript = Script,
    Scripted = Script
}

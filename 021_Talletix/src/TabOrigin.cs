namespace Talletix;

public enum TabOrigin
{
    /// <summary>
    /// Records who opened a tab, which defaults to User.
    /// </summary>
    User,
    Mcp,
    Script
}

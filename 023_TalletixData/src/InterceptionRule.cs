/*
 * Holds one interception rule: a URL pattern with an optional method, an action, and the header,
 * mock and script settings that the action can use.
 */
namespace Talletix.Data;

public class InterceptionRule
{
    /// <summary>
    /// The default Id is the first eight hex digits of a new GUID, which makes it short but leaves
    /// collisions possible.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string UrlPattern { get; set; } = "*";
    public string? Method { get; set; }
    public InterceptionAction Action { get; set; }
    public Dictionary<string, string>? AddHeaders { get; set; }
    public List<string>? RemoveHeaders { get; set; }
    public Dictionary<string, string>? MockHeaders { get; set; }
    public string? MockBody { get; set; }
    public int MockStatusCode { get; set; } = 200;
    public string? ScriptPath { get; set; }
}

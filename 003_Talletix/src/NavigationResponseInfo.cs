using System.Collections.Generic;

namespace Talletix;

/// <summary>
/// Información extendida de la respuesta de navegación
/// </summary>
public class NavigationResponseInfo
{
    /// <summary>
    /// Starts empty; the default comparer makes header-name lookups case-sensitive.
    /// </summary>
    public Dictionary<string, string> ResponseHeaders { get; init; } = new();
    public int StatusCode { get; init; }
    public string? ReasonPhrase { get; init; }
    public string? RedirectUrl { get; init; }
}

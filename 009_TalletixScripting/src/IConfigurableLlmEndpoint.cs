namespace Talletix.Scripting;

/// <summary>
/// Optional surface for providers that support runtime endpoint reconfiguration.
/// </summary>
public interface IConfigurableLlmEndpoint
{
    /// <summary>
    /// Optional capability; callers must check whether a provider implements it.
    /// </summary>
    void SetBaseUrl(string baseUrl);
}

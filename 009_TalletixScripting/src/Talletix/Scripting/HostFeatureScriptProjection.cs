/*
 * Turns the host's metadata and one feature's availability into string-keyed dictionaries of plain
 * values, which a script engine can hand to scripts as ordinary objects.
 */
using Talletix.Services;

namespace Talletix.Scripting;

/// <summary>Host metadata and feature availability as the plain dictionaries g.host returns.</summary>
public static class HostFeatureScriptProjection
{
    /// <summary>
    /// The mode enum is given by name, and the start time is formatted with the round-trip "o"
    /// specifier, so scripts receive an ISO 8601 string.
    /// </summary>
    public static Dictionary<string, object?> HostInfoToDictionary(TalletixHostInfo info) => new()
    {
        ["mode"] = info.Mode.ToString(),
        ["applicationVersion"] = info.ApplicationVersion,
        ["startedAt"] = info.StartedAt.ToString("o"),
        ["capabilities"] = info.Capabilities.ToList()
    };

    public static Dictionary<string, object?> FeatureToDictionary(HostFeatureAvailability feature) => new()
    {
        ["id"] = feature.Id,
        ["domain"] = feature.Domain,
        ["description"] = feature.Description,
        ["available"] = feature.Available,
        ["unavailableReason"] = feature.UnavailableReason,
        ["supportedHostModes"] = feature.SupportedHostModes.ToList(),
        ["requiredHostCapabilities"] = feature.RequiredHostCapabilities.ToList()
    };
}

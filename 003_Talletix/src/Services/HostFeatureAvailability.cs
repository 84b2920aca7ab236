using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Describes whether a host feature is currently available and, when not, why.
/// </summary>
/// <param name="Id">Stable identifier of the host feature, for example <c>game.observe</c>.</param>
/// <param name="Domain">Matrix domain this feature belongs to, for example <c>game</c>.</param>
/// <param name="Description">
/// Human-readable description of the feature.
/// </param>
/// <param name="Available">True when the feature is active in the current host.</param>
/// <param name="UnavailableReason">
/// Human-readable reason when <see cref="Available"/> is false; null when the feature is available.
/// </param>
/// <param name="SupportedHostModes">
/// Host modes under which this feature is native per the descriptor.
/// </param>
/// <param name="RequiredHostCapabilities">
/// Capability names from the host Runtime's Capability Matrix that this feature requires.
/// </param>
public sealed record HostFeatureAvailability(
    string Id,
    string Domain,
    string Description,
    bool Available,
    string? UnavailableReason,
    IReadOnlyList<string> SupportedHostModes,
    IReadOnlyList<string> RequiredHostCapabilities);

using System.Collections.Generic;

namespace Talletix.Services;

/// <summary>
/// Describes one host feature domain reported by the Runtime's Host Capability Matrix.
/// Each descriptor pairs a stable identifier with the host modes and upstream capabilities it depends
/// on.
/// </summary>
/// <param name="Id">Stable identifier for the host feature, for example <c>game.observe</c>.</param>
/// <param name="Domain">Matrix domain this feature belongs to, for example <c>game</c>.</param>
/// <param name="Description">Human-readable description of the feature.</param>
/// <param name="SupportedHostModes">
/// Host modes under which this feature is available.
/// </param>
/// <param name="RequiredHostCapabilities">
/// Capability names from the host Runtime's Capability Matrix that must be present to enable this
/// feature.
/// </param>
public sealed record HostFeatureDescriptor(
    string Id,
    string Domain,
    string Description,
    IReadOnlyList<string> SupportedHostModes,
    IReadOnlyList<string> RequiredHostCapabilities);

/*
 * Gives scripts the host's metadata and its feature policy, turned into dictionaries by
 * HostFeatureScriptProjection. Each source is read from the context on each call and throws
 * InvalidOperationException when it is missing.
 */
using System.ComponentModel;
using Talletix.Services;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.host: which host runs the script and which features it offers.</summary>
[ScriptNamespace("host", "The host running the script: its metadata and feature availability.")]
public sealed class HostNamespace(ScriptContext ctx)
{
    private IHostFeaturePolicy Features => ctx.HostFeatures ?? throw new InvalidOperationException("Host feature policy is not available.");

    /// <summary>
    /// Only info needs HostInfo. The feature functions below need only the policy, so either can
    /// work without the other.
    /// </summary>
    [Description("The host's mode, applicationVersion, startedAt and capabilities.")]
    public Dictionary<string, object?> info() =>
        HostFeatureScriptProjection.HostInfoToDictionary(ctx.HostInfo ?? throw new InvalidOperationException("Host metadata is not available."));

    [Description("Every feature with whether it is available here and why not.")]
    public List<Dictionary<string, object?>> features() =>
        Features.GetFeatures().Select(HostFeatureScriptProjection.FeatureToDictionary).ToList();

    [Description("One feature by id, with whether it is available here and why not.")]
    public Dictionary<string, object?> feature(string name) => HostFeatureScriptProjection.FeatureToDictionary(Features.GetFeature(name));

    [Description("Whether the feature is available in this host.")]
    public bool isAvailable(string name) => Features.IsAvailable(name);

    [Description("Fails unless the feature is available in this host.")]
    public void require(string name) => Features.Require(name);
}

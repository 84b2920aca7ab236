namespace Talletix.Scripting;

/// <summary>
/// What one script integration (g.html, g.postgres, ...) is and whether this host offers it.
/// </summary>
public sealed record ScriptIntegrationCapability(
    string Id,
    string Namespace,
    string DisplayName,
    string ContractType,
    bool Available,
    string? UnavailableReason);

public sealed record ScriptIntegrationAvailability(bool Available, string? Reason);

/// <summary>
/// Decides per host which integrations scripts may use.
/// </summary>
public interface IScriptIntegrationAvailabilityPolicy
{
    ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability);
}

public interface IScriptIntegrationCapabilityProvider
{
    IReadOnlyList<ScriptIntegrationCapability> Capabilities { get; }

    /// <summary>
    /// Null when no integration has this id (ignoring case).
    /// </summary>
    ScriptIntegrationCapability? GetCapability(string id);
}

/// <summary>
/// Names one integration: its id, script namespace, display name, the contract scripts reach it
/// through and, where the host has one, the type backing it.
/// </summary>
public sealed record ScriptIntegrationDescriptor(
    string Id,
    string Namespace,
    string DisplayName,
    Type ContractType,
    Type? ImplementationType)
{
    public static ScriptIntegrationDescriptor Create(string id, string ns, string displayName, Type contractType, Type? implementationType = null)
        => new(id, ns, displayName, contractType, implementationType);
}

/// <summary>
/// The descriptors joined with the host's availability policy. Availability is asked once, when
/// the registry is built.
/// </summary>
public sealed class ScriptIntegrationRegistry : IScriptIntegrationCapabilityProvider
{
    public ScriptIntegrationRegistry(IEnumerable<ScriptIntegrationDescriptor> descriptors, IScriptIntegrationAvailabilityPolicy policy)
    {
        Descriptors = descriptors.ToList();
        Capabilities = Descriptors.Select(d =>
        {
            var capability = new ScriptIntegrationCapability(d.Id, d.Namespace, d.DisplayName, d.ContractType.Name, false, null);
            var availability = policy.GetAvailability(capability);
            return capability with
            {
                Available = availability.Available,
                UnavailableReason = availability.Available ? null : availability.Reason
            };
        }).ToList();
    }

    public IReadOnlyList<ScriptIntegrationDescriptor> Descriptors { get; }

    public IReadOnlyList<ScriptIntegrationCapability> Capabilities { get; }

    public ScriptIntegrationCapability? GetCapability(string id)
        => Capabilities.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The check every integration call makes before it runs.
/// </summary>
public static class ScriptIntegrationAvailabilityGuard
{
    /// <summary>
    /// Throws InvalidOperationException, with the policy's reason, when the integration is unknown
    /// or unavailable; a missing provider counts as unavailable.
    /// </summary>
    public static void EnsureAvailable(IScriptIntegrationCapabilityProvider? provider, string id)
    {
        var capability = provider?.GetCapability(id);
        if (capability is { Available: true })
            return;
        var name = capability?.Namespace ?? "g." + id;
        throw new InvalidOperationException(
            $"{name} is not available on this host: {capability?.UnavailableReason ?? "no integration is registered."}");
    }

    public static void EnsureAvailable(ScriptContext context, string id) => EnsureAvailable(context.ScriptIntegrations, id);
}

/*
 * Marks five script integrations as unavailable, matched by id regardless of case, and gives them
 * one fixed reason; any other id is reported available with no reason.
 */
using Talletix.Scripting;

namespace Talletix.Node;

public sealed class NodeLeanScriptIntegrationAvailabilityPolicy : IScriptIntegrationAvailabilityPolicy
{
    private const string LeanProfileReason = "Not included in the Talletix Node lean profile. Install or run a full-profile host to use this integration.";
    /// <summary>
    /// OrdinalIgnoreCase makes ids such as "S3" or "MongoDB" match as well as the lowercase
    /// entries.
    /// </summary>
    private static readonly HashSet<string> UnavailableIntegrationIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "html",
        "mongodb",
        "postgres",
        "elasticsearch",
        "s3",
    };

    public ScriptIntegrationAvailability GetAvailability(ScriptIntegrationCapability capability)
    {
        return UnavailableIntegrationIds.Contains(capability.Id)
            ? new ScriptIntegrationAvailability(false, LeanProfileReason)
            : new ScriptIntegrationAvailability(true, null);
    }
}

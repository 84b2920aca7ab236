namespace Talletix.Services;

/// <summary>
/// How remote tool calls are currently trusted: whether a trust entry is required, which
/// fingerprint algorithm and manifest are used and how many entries the manifest holds.
/// </summary>
public sealed record RemoteOpsToolTrustPosture(
    bool Required,
    string Algorithm,
    string ManifestPath,
    int TrustedEntryCount);

namespace Talletix.RemoteOps;

/// <summary>
/// Answer to system.compatibility.check; every problem found is listed, not only the first.
/// </summary>
public sealed record RemoteOpsCompatibilityResult(
    bool Compatible,
    string Severity,
    int ResultSchemaVersion,
    RemoteOpsCompatibilityNode Node,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> MissingMethods,
    IReadOnlyList<string> MissingSchemas,
    IReadOnlyList<string> MissingHostCapabilities,
    IReadOnlyList<int> UnsupportedSchemaVersions,
    IReadOnlyList<string> UnsupportedProtocolVersions,
    IReadOnlyList<RemoteOpsCompatibilityMethodProblem> PolicyDeniedRequiredMethods,
    IReadOnlyList<RemoteOpsCompatibilityMethodProblem> UnavailableRequiredMethods,
    IReadOnlyList<string> MissingEffects);

public sealed record RemoteOpsCompatibilityNode(
    string TalletixVersion,
    string Mode,
    int RemoteOpsSchemaVersion,
    string ProtocolVersion,
    IReadOnlyCollection<string> Capabilities);

public sealed record RemoteOpsCompatibilityMethodProblem(string Method, string Reason);

/// <summary>
/// How clients may authenticate to this node; the host itself checks no token.
/// </summary>
public sealed record RemoteOpsSecurityCapabilities(
    bool HasToken,
    bool EnvelopeTokenSupported,
    bool AuthTokenSupported);
